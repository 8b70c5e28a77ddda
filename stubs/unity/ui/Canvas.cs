// Stand-in for Unity's canvas module: Canvas (render mode, sorting, target display, root canvas, scale
// factor from its CanvasScaler), CanvasGroup, CanvasRenderer (inherited alpha), plus Bounds and TextAnchor.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum RenderMode
{
    ScreenSpaceOverlay = 0,
    ScreenSpaceCamera = 1,
    WorldSpace = 2,
}

public enum TextAnchor
{
    UpperLeft, UpperCenter, UpperRight,
    MiddleLeft, MiddleCenter, MiddleRight,
    LowerLeft, LowerCenter, LowerRight,
}

public sealed class Canvas : Behaviour
{
    private static int s_created;
    private static Material s_defaultMaterial;
    private int _order;
    private float _scaleFactor = 1f;

    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public int targetDisplay { get; set; }

    public bool isRootCanvas => Parents(transform.parent).All(t => t.gameObject.GetComponent<Canvas>() == null);

    // A CanvasScaler on the canvas decides its scale, as the scaler drives it every frame in Unity.
    public float scaleFactor
    {
        get
        {
            var scaler = gameObject.GetComponent<UI.CanvasScaler>();
            return scaler != null && scaler.enabled ? scaler.ComputeScaleFactor() : _scaleFactor;
        }
        set => _scaleFactor = value;
    }

    public static Material GetDefaultCanvasMaterial()
    {
        if (s_defaultMaterial == null)
            s_defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        return s_defaultMaterial;
    }

    internal override void OnAttached()
    {
        _order = ++s_created;
        RectTransform.Require(gameObject);
    }

    internal static IEnumerable<Transform> Parents(Transform from)
    {
        for (var t = from; t != null; t = t.parent) yield return t;
    }

    // The active, enabled root overlay canvases on a display, in drawing order (sorting order, then creation).
    internal static IEnumerable<Canvas> OverlayCanvases(int display) =>
        GameObject.All.ToArray()
            .SelectMany(go => go.GetComponents<Canvas>())
            .Where(c => c.isActiveAndEnabled && c.renderMode == RenderMode.ScreenSpaceOverlay
                        && c.targetDisplay == display && c.isRootCanvas)
            .OrderBy(c => c.sortingOrder).ThenBy(c => c._order)
            .ToList();
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;

    // The enabled groups on an object and its parents, up to and including the root canvas's object.
    internal static IEnumerable<CanvasGroup> Above(Transform from)
    {
        foreach (var t in Canvas.Parents(from))
        {
            foreach (var group in t.gameObject.GetComponents<CanvasGroup>())
                if (group.enabled) yield return group;
            var canvas = t.gameObject.GetComponent<Canvas>();
            if (canvas != null && canvas.isRootCanvas) yield break;
        }
    }
}

public sealed class CanvasRenderer : Component
{
    public float GetInheritedAlpha()
    {
        var alpha = 1f;
        foreach (var group in CanvasGroup.Above(transform)) alpha *= group.alpha;
        return alpha;
    }
}

public struct Bounds
{
    public Vector3 m_Center;
    public Vector3 m_Extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_Center = center;
        m_Extents = size * 0.5f;
    }
}
