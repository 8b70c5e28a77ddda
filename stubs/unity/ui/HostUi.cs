// Host side of the Unity UI stand-in: plays the player's mouse on the overlay canvases (a click at a
// screen pixel reaches the top-most raycast target and clicks its Button or moves its Slider) and lists
// the on-screen buttons, sliders, texts and raw images for the start's `ui` command.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host;

public static class Ui
{
    // A left click at a screen pixel (Unity's screen space, origin bottom left); says what it reached.
    public static string Click(float x, float y)
    {
        var hit = Target(x, y);
        if (hit == null) return "nothing";
        foreach (var t in Canvas.Parents(hit.transform))
        {
            if (t.gameObject.GetComponent<Selectable>() is { } control && control.isActiveAndEnabled)
            {
                if (!control.IsInteractable()) return $"{Kind(control)} {Path(t)} (not interactable)";
                if (control is Button button)
                {
                    button.onClick.Invoke();
                    return $"button {Path(t)}";
                }
                if (control is Slider slider)
                {
                    slider.normalizedValue = SliderPosition(slider, x, y);
                    return $"slider {Path(t)} = {Num(slider.value)}";
                }
            }
            if (t.gameObject.GetComponent<Canvas>() is { isRootCanvas: true }) break;
        }
        return $"{hit.GetType().Name} {Path(hit.transform)}";
    }

    // One line per on-screen Button, Slider, text and RawImage: kind, object path, screen rectangle, value,
    // text or texture name.
    public static IEnumerable<string> List()
    {
        foreach (var canvas in Canvas.OverlayCanvases(0))
        foreach (var c in canvas.GetComponentsInChildren<Behaviour>())
        {
            if (!c.isActiveAndEnabled || c.transform is not RectTransform rect) continue;
            var extra = c switch
            {
                Button => "",
                Slider s => $" value {Num(s.value)} ({Num(s.minValue)}..{Num(s.maxValue)})",
                Text t => $" \"{Escape(t.text)}\"",
                TMP_Text t => $" \"{Escape(t.text)}\"",
                RawImage i => $" texture {i.texture?.name ?? "none"}",
                _ => null,
            };
            if (extra == null) continue;
            var (x0, y0, x1, y1) = ScreenRect(rect);
            if (x1 < 0f || y1 < 0f || x0 > Screen.width || y0 > Screen.height) continue;
            yield return $"{c.GetType().Name} {Path(rect)} {Num(x0)},{Num(y0)}..{Num(x1)},{Num(y1)}{extra}";
        }
    }

    // The top-most raycast target under the point: canvases with a GraphicRaycaster, the highest
    // sorting order first; within a canvas, later in the hierarchy first (drawn on top).
    private static Graphic Target(float x, float y)
    {
        foreach (var canvas in Canvas.OverlayCanvases(0).Reverse())
        {
            if (canvas.GetComponent<GraphicRaycaster>() is not { enabled: true }) continue;
            foreach (var g in canvas.GetComponentsInChildren<Graphic>().Reverse())
                if (g.raycastTarget && g.isActiveAndEnabled && g.rectTransform.Contains(x, y)
                    && CanvasGroup.Above(g.transform).All(group => group.blocksRaycasts))
                    return g;
        }
        return null;
    }

    // Where the pointer falls along the slider's handle area (its fill area, else itself), 0..1.
    private static float SliderPosition(Slider slider, float x, float y)
    {
        var area = slider.handleRect?.parent as RectTransform ?? slider.fillRect?.parent as RectTransform
                   ?? (RectTransform)slider.transform;
        var p = area.worldToLocalMatrix.MultiplyPoint3x4(new Vector3(x, y, 0f));
        var r = area.rect;
        var t = slider.Axis == 0 ? (p.x - r.xMin) / r.width : (p.y - r.yMin) / r.height;
        t = Mathf.Clamp01(t);
        return slider.Reversed ? 1f - t : t;
    }

    private static (float, float, float, float) ScreenRect(RectTransform rect)
    {
        var c = new Vector3[4];
        rect.GetWorldCorners(c);
        return (c.Min(p => p.x), c.Min(p => p.y), c.Max(p => p.x), c.Max(p => p.y));
    }

    private static string Kind(Component c) => c.GetType().Name.ToLowerInvariant();
    private static string Path(Transform t) => t.parent == null ? t.name : $"{Path(t.parent)}/{t.name}";
    private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Escape(string s) => (s ?? "").Replace("\n", "\\n");
}
