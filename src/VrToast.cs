using System;
using UnityEngine;
using UnityEngine.UI;

namespace VRisingVR;

/// <summary>Short on-screen messages from the mod, shown near the top of the screen for a set time.
/// Built in code on its own canvas, one text given a fixed time to stay. Everything is wrapped, and a
/// message that cannot be drawn is logged once and messages are ignored afterwards — a toast must never
/// stop the mod.</summary>
internal sealed class VrToast
{
    private GameObject _root;
    private Text _text;
    private float _remaining;
    private bool _failed;

    public void Show(string message, float seconds = 3f)
    {
        if (_failed) return;
        try
        {
            EnsureCreated();
            _text.text = message;
            _root.SetActive(true);
            // A new message replaces the one on screen and restarts the timer, so only the latest
            // is shown.
            _remaining = seconds;
        }
        catch (Exception e)
        {
            // After this every later Show returns at once, so the error is logged only once.
            _failed = true;
            Plugin.Logger.LogError($"VR messages disabled after an error: {e}");
        }
    }

    public void Tick()
    {
        // Does nothing until something has been shown and while no time is left, so an idle toast
        // costs no work.
        if (_root == null || _remaining <= 0f) return;
        // Unscaled time keeps the countdown running while the game is paused.
        _remaining -= Time.unscaledDeltaTime;
        if (_remaining <= 0f) _root.SetActive(false);
    }

    private void EnsureCreated()
    {
        if (_root != null) return;
        _root = new GameObject("VRisingVR_Toast");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // One below the settings panel, so the panel covers a toast when the two overlap.
        canvas.sortingOrder = 32765;

        var panel = new GameObject("Panel");
        panel.transform.SetParent(_root.transform, false);
        var rect = panel.AddComponent<RectTransform>();
        // Anchored to the top centre and placed 140 px below the top edge, which keeps it clear of
        // the edge.
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -140f);
        rect.sizeDelta = new Vector2(1000f, 64f);
        var image = panel.AddComponent<Image>();
        image.color = new Color(0f, 0f, 0f, 0.7f);
        image.raycastTarget = false;

        var textObject = new GameObject("Text");
        textObject.transform.SetParent(rect, false);
        var textRect = textObject.AddComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // A 16 px inset on each side keeps text off the panel's edges.
        textRect.offsetMin = new Vector2(16f, 0f);
        textRect.offsetMax = new Vector2(-16f, 0f);
        _text = textObject.AddComponent<Text>();
        var font = UiFont.Get();
        if (font != null) _text.font = font;
        _text.fontSize = 28;
        _text.color = Color.white;
        _text.alignment = TextAnchor.MiddleCenter;
        _text.raycastTarget = false;

        _root.SetActive(false);
    }
}
