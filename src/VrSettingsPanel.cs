using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRisingVR;

/// <summary>The headset's settings screen: a panel of sliders and key rows that can be opened at any time,
/// so the mod can be tuned without exiting the game or editing config files.
/// Changes are written to the config file after a short pause in editing and when the panel closes.
///
/// It is built entirely in code out of Unity UI parts on its own overlay canvas.
///
/// Every step is wrapped: a panel that breaks disables itself and says so once, and never stops the mod.</summary>
internal sealed class VrSettingsPanel
{
    /// <summary>One slider row: the setting it edits and how its value is shown.</summary>
    private sealed class Row
    {
        public ConfigEntry<float> Entry;
        public string Label;
        public string Format;
        public Slider Slider;
        public Text Text;
        public float Min;
        public float Max;
        /// <summary>The slider value the panel last confirmed — which is what the entry holds unless
        /// something else changed it meanwhile.</summary>
        public float Shown;
    }

    private GameObject _root;
    private Font _font;
    private readonly List<Row> _rows = new();
    private bool _visible;
    private bool _failed;

    /// <summary>Writing the settings file on every change would be slow while a slider is dragged, so
    /// SaveOnConfigSet is turned off while this panel is open. Instead the file is written once after
    /// a half-second pause in editing, and once more when the panel closes.</summary>
    private bool _saveHooked;
    /// <summary>
    /// Negative means no save is pending; any other value is the unscaled time at which the file is
    /// written.
    /// </summary>
    private float _saveAt = -1f;

    public bool Visible => _visible;

    /// <summary>
    /// Opens or closes the panel. Once the panel has failed this does nothing, so a broken panel
    /// stays closed.
    /// </summary>
    public void Toggle()
    {
        if (_failed) return;
        try
        {
            if (_visible) Hide();
            else Show();
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>Keeps sliders, settings and readings in step, and saves after a pause in editing.
    /// Called every frame while the panel is open, and writes nothing while a drag is moving every frame.</summary>
    public void Tick()
    {
        if (!_visible || _failed) return;
        try
        {
            foreach (var row in _rows)
            {
                var fromSlider = row.Slider.value;
                // The tolerance keeps tiny float differences between slider and entry from
                // counting as an edit and starting a save every frame.
                if (Mathf.Abs(fromSlider - row.Shown) > 0.0001f)
                {
                    // The slider was moved: record the new value. The file is written after the pause below.
                    row.Entry.Value = fromSlider;
                    row.Shown = fromSlider;
                }
                else if (Mathf.Abs(row.Entry.Value - row.Shown) > 0.0001f)
                {
                    // The value was changed elsewhere: follow it here.
                    ShowValue(row);
                }

                // The reading comes from the entry, not the slider, so it shows the stored value
                // even when that lies outside the slider's usual range.
                if (row.Text != null) row.Text.text = $"{row.Label}: {row.Entry.Value.ToString(row.Format)}";
            }

            TickKeyRows();

            // Unscaled time keeps the pause running while the game is paused or slowed.
            if (_saveAt >= 0f && Time.unscaledTime >= _saveAt)
            {
                // Cleared before saving so that a save which throws is not retried every frame
                // before Fail runs.
                _saveAt = -1f;
                Settings.File.Save();
            }
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    private void Show()
    {
        EnsureCreated();
        foreach (var row in _rows) ShowValue(row);
        // The handler is added only once, however many times the panel opens, and it checks
        // _visible, so changes made while the panel is closed never set a pending save.
        if (!_saveHooked)
        {
            _saveHooked = true;
            // Each change sets the deadline half a second ahead, so the file is written 0.5 s
            // after the last edit.
            Settings.File.SettingChanged += (_, _) => { if (_visible) _saveAt = Time.unscaledTime + 0.5f; };
        }
        // Turned off only after the panel is built, so a failure in EnsureCreated leaves automatic
        // saving on.
        Settings.File.SaveOnConfigSet = false;
        _root.SetActive(true);
        _visible = true;
        Plugin.Logger.LogInfo($"VR settings panel opened ({Settings.SettingsKey.Value} closes it).");
    }

    private void Hide()
    {
        if (_root != null) _root.SetActive(false);
        _visible = false;
        // Dropping the capture stops a key press after closing from becoming a binding the next
        // time the panel opens.
        _capturing = null;
        _saveAt = -1f;
        // The save comes before automatic saving is turned back on, so pending edits are written
        // once here and not again per change.
        Settings.File.Save();
        Settings.File.SaveOnConfigSet = true;
        Plugin.Logger.LogInfo("VR settings panel closed; settings saved.");
    }

    private void Fail(Exception e)
    {
        // Marked failed first so Toggle and Tick stop at once, even if the cleanup below throws.
        _failed = true;
        Plugin.Logger.LogError($"VR settings panel disabled after an error: {e}");
        try
        {
            if (_root != null) _root.SetActive(false);
        }
        catch
        {
            // Nothing more can be done about a panel that cannot be hidden.
        }
        try
        {
            Settings.File.Save();
        }
        catch
        {
            // Nothing more can be done about a save that fails.
        }
        // Restored even when hiding or saving failed; otherwise later changes from elsewhere would
        // never reach the file.
        Settings.File.SaveOnConfigSet = true;
    }

    /// <summary>Writes any setting still waiting out the pause. Called when the whole mod shuts down.</summary>
    public void SaveIfOpen()
    {
        // While the panel is closed, automatic saving is on and nothing is waiting to be written.
        if (!_visible) return;
        try
        {
            Settings.File.Save();
        }
        catch
        {
            // Nothing to do at shutdown.
        }
    }

    private static void ShowValue(Row row)
    {
        var value = row.Entry.Value;
        // A value configured outside the slider's range (possible in the file) must still be displayed.
        row.Slider.minValue = Mathf.Min(row.Min, value);
        row.Slider.maxValue = Mathf.Max(row.Max, value);
        row.Slider.SetValueWithoutNotify(value);
        // Reads the value back from the slider, so Tick does not mistake a rounding difference for
        // an edit.
        row.Shown = row.Slider.value;
    }

    private void EnsureCreated()
    {
        // Built only once; later opens reuse the same objects and only reset their values.
        if (_root != null) return;
        _font = UiFont.Get();

        _root = new GameObject("VRisingVR_SettingsPanel");
        // Kept across scene loads, so the panel and its rows outlive the scene that was loaded
        // when it was first opened.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The highest sorting order on the overlay, one above the toast's 32765, so the panel
        // draws over everything.
        canvas.sortingOrder = 32766;
        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Matching height alone makes 1080 reference pixels always fill the screen height,
        // whatever the width.
        scaler.matchWidthOrHeight = 1f;
        _root.AddComponent<GraphicRaycaster>();

        var rows = new List<(ConfigEntry<float> entry, string description, float min, float max, string format)>
        {
            (Settings.HudDistance, "HUD distance (m)", 0.4f, 3f, "0.00"),
            (Settings.HudWidth, "HUD width (m)", 0.4f, 3f, "0.00"),
            (Settings.HudPitchOffset, "HUD tilt offset (degrees)", -40f, 40f, "0"),
            (Settings.HudGroundMargin, "HUD ground margin", 0.2f, 1f, "0.00"),
            (Settings.ReticleSize, "Ground cursor size (game m)", 0.1f, 1.5f, "0.00"),
            (Settings.BarWidthMeters, "Health bar width (m)", 0.02f, 0.3f, "0.00"),
            (Settings.WorldScale, "World scale", 1f, 30f, "0.0"),
            (Settings.NearClipMeters, "Near clip (real m)", 0.02f, 1.5f, "0.00"),
            (Settings.StereoStrength, "Stereo strength", 0f, 1.5f, "0.00"),
            (Settings.HeightOffset, "View height (game m)", -20f, 20f, "0.0"),
            (Settings.ScreenDistance, "Menu screen distance (m)", 1f, 5f, "0.0"),
            (Settings.DeskForward, "Desk window ahead (m)", 0.1f, 1.5f, "0.00"),
            (Settings.DeskRight, "Desk window right (m)", -1f, 1f, "0.00"),
            (Settings.DeskBelowEyes, "Desk below your eyes (m)", 0.1f, 1.2f, "0.00"),
            (Settings.DeskWidth, "Desk window width (m)", 0.2f, 2f, "0.00"),
            (Settings.DeskDepth, "Desk window depth (m)", 0.1f, 1f, "0.00"),
            (Settings.DeskYaw, "Desk window turn (degrees)", -180f, 180f, "0"),
            (Settings.DeskLookDownAngle, "Desk look-down (degrees)", 10f, 85f, "0"),
        };

        // The two key rows count as rows too. With 18 sliders that is 20 rows: min(64, 950/20) =
        // 47.5 px each and a panel 90 + 950 + 20 = 1060 px tall, which fits the 1080 reference
        // height.
        var rowCount = rows.Count + 2;
        var rowHeight = Mathf.Min(64f, 950f / rowCount);
        var panelHeight = 90f + rowCount * rowHeight + 20f;
        var panel = CreateRect("Panel", _root.transform, new Vector2(680f, panelHeight));
        panel.gameObject.AddComponent<Image>().color = new Color(0.05f, 0.05f, 0.08f, 0.9f);

        CreateText(panel, $"VR settings  ({Settings.SettingsKey.Value} closes)",
            new Vector2(0f, panelHeight / 2f - 40f), new Vector2(640f, 44f), 26);


        // The two key rows sit above the sliders; they take a mouse button as well as a key.
        var firstRow = panelHeight / 2f - 90f - rowHeight / 2f;
        AddKeyRow(panel, firstRow, 640f, rowHeight - 12f, Settings.DeskKey, "Show the desk window", "show key");
        AddKeyRow(panel, firstRow - rowHeight, 640f, rowHeight - 12f, Settings.DeskMoveKey,
            "Show and move it with the mouse", "move key");

        for (var i = 0; i < rows.Count; i++)
        {
            var (entry, description, min, max, format) = rows[i];
            // Sliders begin two rows down, below the two key rows.
            var y = firstRow - (i + 2) * rowHeight;
            var label = CreateText(panel, description, new Vector2(-160f, y), new Vector2(320f, rowHeight), 20);

            var sliderObject = DefaultControls.CreateSlider(new DefaultControls.Resources());
            sliderObject.transform.SetParent(panel, false);
            var rect = sliderObject.GetComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(170f, y);
            rect.sizeDelta = new Vector2(300f, 26f);
            var slider = sliderObject.GetComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;

            var row = new Row { Entry = entry, Label = description, Format = format, Slider = slider, Text = label, Min = min, Max = max };
            ShowValue(row);
            _rows.Add(row);
        }

        // Left hidden; Show activates it once the values are set.
        _root.SetActive(false);
    }

    /// <summary>A full-width button row. Returns false when its click handler could not be attached.</summary>
    private bool CreateButtonRow(RectTransform panel, float y, float width, float height, Action onClick,
        out Text label)
    {
        var buttonObject = DefaultControls.CreateButton(new DefaultControls.Resources());
        buttonObject.transform.SetParent(panel, false);
        var rect = buttonObject.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(width, height);
        buttonObject.GetComponent<Image>().color = new Color(0.2f, 0.22f, 0.3f, 1f);
        // The label is the Text that DefaultControls puts inside the button, and it is handed back
        // so the row can rewrite it.
        label = buttonObject.GetComponentInChildren<Text>();
        if (_font != null) label.font = _font;
        label.fontSize = 20;
        label.color = Color.white;
        try
        {
            // The click handler can fail to attach; the button is still kept so the row shows its
            // fallback message.
            buttonObject.GetComponent<Button>().onClick.AddListener(onClick);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"A VR settings panel button doesn't respond to clicks ({e.Message}).");
            return false;
        }
    }

    /// <summary>A settings row that takes a key or mouse button: the label is the button, clicking it
    /// asks for the new key, and the next key press or mouse click becomes the binding.</summary>
    private sealed class KeyRow
    {
        public ConfigEntry<string> Entry;
        public string Label;
        public string ShortName;
        public Text Text;
        public string Message;
        public float MessageUntil;
    }

    private readonly List<KeyRow> _keyRows = new();
    private KeyRow _capturing;

    private void AddKeyRow(RectTransform panel, float y, float width, float height,
        ConfigEntry<string> entry, string label, string shortName)
    {
        var row = new KeyRow { Entry = entry, Label = label, ShortName = shortName };
        if (!CreateButtonRow(panel, y, width, height, () => StartCapture(row), out row.Text))
        {
            // A row whose button can't be clicked shows, with no time limit, where to edit the key
            // by hand.
            row.Message = $"{label}: change it in the config file (DeskWindow.{entry.Definition.Key})";
            row.MessageUntil = float.MaxValue;
        }
        _keyRows.Add(row);
    }

    private void StartCapture(KeyRow row)
    {
        Hotkeys.BeginCapture();
        _capturing = row;
    }

    private void TickKeyRows()
    {
        if (_capturing != null)
        {
            // Esc cancels the capture and is never stored as a binding.
            if (Hotkeys.EscapePressed()) _capturing = null;
            else
            {
                var binding = Hotkeys.CapturePress();
                if (binding != null) SetKey(_capturing, binding);
            }
        }

        foreach (var row in _keyRows)
        {
            // A row with no Text is skipped.
            if (row.Text == null) continue;
            row.Text.text = row == _capturing
                ? "Press the new key or mouse button   (Esc cancels)"
                : (Time.unscaledTime < row.MessageUntil
                    ? row.Message
                    : $"{row.Label}: {Hotkeys.DisplayName(row.Entry.Value)}   (click to change)");
        }
    }

    private void SetKey(KeyRow row, string binding)
    {
        _capturing = null;
        var shown = Hotkeys.DisplayName(binding);
        // A clash with another of the mod's keys is refused, naming the key that already uses it.
        var clash = KeyUsing(row, binding);
        if (clash != null)
        {
            ShowMessage(row, $"{shown} is already the {clash}. Click to try another.");
            return;
        }
        // Setting the entry raises SettingChanged, so the new key is written after the same pause
        // as a slider change.
        row.Entry.Value = binding;
        ShowMessage(row, $"Set to {shown}. Check the game doesn't use it.");
        Plugin.Logger.LogInfo($"DeskWindow.{row.Entry.Definition.Key} set to {binding}.");
    }

    private static void ShowMessage(KeyRow row, string message)
    {
        row.Message = message;
        // The message stays for 4 s of unscaled time and then the row shows its normal label
        // again.
        row.MessageUntil = Time.unscaledTime + 4f;
    }

    /// <summary>Another of the mod's own keys using the same one, or null.</summary>
    private string KeyUsing(KeyRow row, string binding)
    {
        // Bindings are compared by virtual key, so two spellings of the same key still count as a
        // clash.
        var vk = Hotkeys.ToVirtualKey(binding);
        foreach (var other in _keyRows)
            if (other != row && Hotkeys.Uses(other.Entry.Value, vk)) return other.ShortName;
        var modKeys = new[]
        {
            (Settings.SettingsKey, "settings panel"),
            (Settings.ToggleKey, "VR on/off"),
            (Settings.RecenterKey, "recenter"),
            (Settings.ScreenToggleKey, "virtual screen"),
            (Settings.CaptureKey, "3D capture"),
            (Settings.IsolationKey, "diagnostics"),
            (Settings.ScaleDownKey, "world scale"),
            (Settings.ScaleUpKey, "world scale"),
        };
        // Both world scale keys share one name, so either clash gives the same message.
        foreach (var (entry, shortName) in modKeys)
            if (Hotkeys.ToVirtualKey(entry.Value) == vk) return $"mod's {shortName} key";
        return null;
    }

    private static RectTransform CreateRect(string name, Transform parent, Vector2 size)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        var rect = gameObject.AddComponent<RectTransform>();
        rect.sizeDelta = size;
        return rect;
    }

    private Text CreateText(Transform parent, string content, Vector2 position, Vector2 size, int fontSize)
    {
        var text = CreateRect("Text", parent, size).gameObject.AddComponent<Text>();
        if (_font != null) text.font = _font;
        text.fontSize = fontSize;
        text.color = Color.white;
        text.alignment = TextAnchor.MiddleLeft;
        // Labels don't catch raycasts, so clicks reach the buttons and sliders beneath them.
        text.raycastTarget = false;
        text.text = content;
        text.rectTransform.anchoredPosition = position;
        return text;
    }
}
