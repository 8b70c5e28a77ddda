using Il2CppInterop.Runtime;
using UnityEngine;

namespace VRisingVR;

/// <summary>The mod's own text needs a font, and a canvas built in code has none — a Text with no font
/// draws nothing. Unity's built-in fonts are looked up by name, once.</summary>
internal static class UiFont
{
    private static Font _font;
    private static bool _tried;

    public static Font Get()
    {
        // Only one search is made. If it found no font, null is returned every time after that and
        // the warning is not repeated.
        if (_tried) return _font;
        _tried = true;
        // Unity's built-in fonts, tried by name in turn.
        foreach (var name in new[] { "LegacyRuntime.ttf", "Arial.ttf" })
        {
            try
            {
                // Il2CppType.Of is used because the built-in resource lookup takes an Il2Cpp type,
                // and the result then has to be cast back to Font.
                var found = Resources.GetBuiltinResource(Il2CppType.Of<Font>(), name);
                if (found != null)
                    return _font = found.Cast<Font>();
            }
            catch
            {
                // Try the next name.
            }
        }

        Plugin.Logger.LogWarning("No built-in font found; mod UI text will not be shown.");
        return null;
    }
}
