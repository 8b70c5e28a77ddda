using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using UnityEngine.InputSystem;

namespace VRisingVR;

/// Reads hotkeys from the process's key state while V Rising has the focus, so they work
/// whether or not the game has grabbed the cursor.
internal static class Hotkeys
{
    private const int VkEscape = 0x1B;

    private static readonly Dictionary<int, bool> s_wasDown = new();
    private static readonly HashSet<string> s_warned = new();

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// True on the frame the key goes down while V Rising has the focus.
    public static bool Pressed(Key key)
    {
        // Unsupported keys log once and never fire.
        var vk = ToVirtualKey(key);
        if (vk == 0)
        {
            Warn(key.ToString());
            return false;
        }

        return Edge(vk);
    }

    public static bool IsDown(Key key) => IsDown(ToVirtualKey(key));

    public static bool Pressed(string? binding)
    {
        var any = false;
        foreach (var vk in ParseBinding(binding))
        {
            // Every key is still polled, without stopping at the first press, so each key's last
            // state stays current for its next edge.
            any |= Edge(vk);
        }

        return any;
    }

    public static bool IsDown(string? binding)
    {
        foreach (var vk in ParseBinding(binding))
        {
            if (IsDown(vk))
            {
                return true;
            }
        }

        return false;
    }

    public static bool EscapePressed() => Edge(VkEscape);

    /// The cursor's screen position, asked of Windows directly. False when the game has no
    /// focus or the position can't be read.
    public static bool TryGetCursor(out int x, out int y)
    {
        x = y = 0;
        if (!UnityEngine.Application.isFocused || !GetCursorPos(out var point))
        {
            return false;
        }

        x = point.X;
        y = point.Y;
        return true;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    private struct Point { public int X; public int Y; }

    private static bool s_wheelFailed;

    /// Wheel notches since the last frame. Zero while the game has no focus, or once the
    /// wheel couldn't be read.
    public static float WheelNotches()
    {
        if (s_wheelFailed || !UnityEngine.Application.isFocused)
        {
            return 0f;
        }

        try
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return 0f;
            }

            var y = mouse.scroll.ReadValue().y;
            // Large values are read as raw wheel deltas of 120 per notch; smaller ones are taken
            // as already counted in notches.
            return Math.Abs(y) >= 30f ? y / 120f : y;
        }
        catch (Exception e)
        {
            s_wheelFailed = true;
            // After one failure the wheel is never read again, so the warning appears only once.
            Plugin.Logger.LogWarning($"Can't read the mouse wheel ({e.Message}); the desk window can't be turned with it.");
            return 0f;
        }
    }

    /// True when a binding includes the given virtual key.
    public static bool Uses(string? binding, int vk) =>
        vk != 0 && Array.IndexOf(ParseBinding(binding), vk) >= 0;

    private static int[] ParseBinding(string? binding)
    {
        binding ??= "";
        // Results are cached by the exact binding text, including the empty binding, so splitting
        // and warnings happen once per string.
        if (s_parsed.TryGetValue(binding, out var cached))
        {
            return cached;
        }

        var codes = new List<int>();
        foreach (var name in binding.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var vk = ToVirtualKey(name);
            if (vk == 0)
            {
                Warn(name);
                continue;
            }

            // Duplicate keys in one binding are kept once, so a single press can't register twice.
            if (!codes.Contains(vk))
            {
                codes.Add(vk);
            }
        }

        return s_parsed[binding] = codes.ToArray();
    }

    /// A key name ("Slash"), or a mouse button's own - MouseMiddle, MouseBack, MouseForward.
    /// 0 for anything unusable.
    public static int ToVirtualKey(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return 0;
        }

        name = name.Trim();
        foreach (var (button, vk) in MouseButtons)
        {
            if (name.Equals(button, StringComparison.OrdinalIgnoreCase))
            {
                return vk;
            }
        }

        // A lone digit means the top-row digit key.
        if (name.Length == 1 && name[0] is >= '0' and <= '9')
        {
            // '1' to '9' are counted up from Digit1 and '0' is mapped separately, because Digit0
            // is not the entry before Digit1.
            return name[0] == '0' ? ToVirtualKey(Key.Digit0) : ToVirtualKey(Key.Digit1 + (name[0] - '1'));
        }

        // Other bare numbers and comma-joined text are rejected, so the enum parser can't take
        // them as raw enum values.
        return int.TryParse(name, out _) || name.Contains(',') ? 0 : TryEnum<Key>(name, out var key) ? ToVirtualKey(key) : 0;

        static bool TryEnum<T>(string name, out T value) where T : struct, System.Enum =>
            System.Enum.TryParse(name, true, out value);
    }

    /// A binding as shown to the player: "Digit0" becomes "0", "Backquote" becomes "`";
    /// "(none)" when nothing is bound.
    public static string DisplayName(string binding)
    {
        var names = (binding ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < names.Length; i++)
        {
            var name = names[i];
            // Only six-letter names such as "Digit7" are shortened; this matches Digit0 to Digit9.
            if (name.Length == 6 && name.StartsWith("Digit", StringComparison.OrdinalIgnoreCase))
            {
                names[i] = name.Substring(5);
            }
            else if (name.Equals("Backquote", StringComparison.OrdinalIgnoreCase))
            {
                names[i] = "`";
            }
        }

        return names.Length > 0 ? string.Join(" or ", names) : "(none)";
    }

    private static readonly (string Name, int VirtualKey)[] MouseButtons =
    {
        ("MouseMiddle", 0x04), ("MouseBack", 0x05), ("MouseForward", 0x06),
    };

    private static bool Edge(int vk)
    {
        var down = IsDown(vk);
        s_wasDown.TryGetValue(vk, out var was);
        s_wasDown[vk] = down;
        return down && !was;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is held now. An unfocused game reads every
    /// key as up.
    /// </summary>
    private static bool IsDown(int vk) => vk != 0 && UnityEngine.Application.isFocused && (GetAsyncKeyState(vk) & 0x8000) != 0;

    private static (string Name, int VirtualKey)[]? s_bindable;

    // Key states seen by the last capture poll, so only fresh presses are taken.
    private static readonly Dictionary<int, bool> s_captureDown = new();
    private static readonly Dictionary<string, int[]> s_parsed = new();

    private static readonly char[] Separators = { ',', ' ' };

    private static void Warn(string name)
    {
        if (s_warned.Add(name ?? ""))
        {
            Plugin.Logger.LogWarning($"Hotkey '{name}' is not supported. Use a letter, digit, F1-F12, numpad digit, arrow, navigation or punctuation key, CapsLock, or MouseMiddle, MouseBack or MouseForward.");
        }
    }

    private static (string Name, int VirtualKey)[] Bindable()
    {
        if (s_bindable != null)
        {
            return s_bindable;
        }

        var list = new List<(string Name, int VirtualKey)>();
        foreach (Key key in System.Enum.GetValues(typeof(Key)))
        {
            var vk = ToVirtualKey(key);
            // Different Key values with the same virtual key are listed once, under the first name
            // found.
            if (vk != 0 && !list.Exists(entry => entry.VirtualKey == vk))
            {
                list.Add((key.ToString(), vk));
            }
        }

        list.AddRange(MouseButtons);
        return s_bindable = list.ToArray();
    }

    /// The Windows virtual key for a supported key; 0 for anything else.
    public static int ToVirtualKey(Key key)
    {
        var i = (int)key;
        // These ranges rely on the numeric order of Key values: 94 to 105 go to virtual keys 112
        // to 123, so F5 (98) gives 116.
        if (i is >= 94 and <= 105)
        {
            return 112 + (i - 94);                 // F1-F12
        }

        if (i is >= 15 and <= 40)
        {
            return 0x41 + (i - 15);                // A-Z
        }

        if (i is >= 41 and <= 49)
        {
            return 0x31 + (i - 41);                // 1-9
        }

        if (i is >= 84 and <= 93)
        {
            return 0x60 + (i - 84);                // Numpad0-Numpad9
        }

        return key switch
        {
            Key.Digit0 => 0x30,
            Key.LeftArrow => 0x25,
            Key.UpArrow => 0x26,
            Key.RightArrow => 0x27,
            Key.DownArrow => 0x28,
            Key.PageUp => 0x21,
            Key.PageDown => 0x22,
            Key.End => 0x23,
            Key.Home => 0x24,
            Key.Insert => 0x2D,
            Key.Delete => 0x2E,
            Key.Backquote => 0xC0,
            Key.CapsLock => 0x14,
            Key.Semicolon => 0xBA,
            Key.Equals => 0xBB,
            Key.Comma => 0xBC,
            Key.Minus => 0xBD,
            Key.Period => 0xBE,
            Key.Slash => 0xBF,
            Key.LeftBracket => 0xDB,
            Key.Backslash => 0xDC,
            Key.RightBracket => 0xDD,
            Key.Quote => 0xDE,
            _ => 0,
        };
    }

    /// Starts waiting for a bindable key or button to be pressed, recording which are
    /// already held.
    public static void BeginCapture()
    {
        s_captureDown.Clear();
        foreach (var (_, vk) in Bindable())
        {
            // Keys already held at the start count as down, so holding one doesn't bind it
            // immediately.
            s_captureDown[vk] = IsDown(vk);
        }
    }

    /// The name of a bindable key or button pressed since the last call, or null. When two
    /// go down together the first is taken.
    public static string? CapturePress()
    {
        string? pressed = null;
        foreach (var (name, vk) in Bindable())
        {
            var now = IsDown(vk);
            s_captureDown.TryGetValue(vk, out var was);
            s_captureDown[vk] = now;
            // State is updated for every key even after one is found, so a key passed over now
            // isn't reported as fresh on the next call.
            if (now && !was && pressed == null)
            {
                pressed = name;
            }
        }

        return pressed;
    }
}
