// Stand-in for Unity's RectTransform: a Transform laid out in its parent's rectangle by anchors, pivot,
// size delta and anchored position. A root screen-space canvas's rectangle is the screen divided by the
// canvas's scale factor, scaled back up and placed with its bottom-left corner at (0, 0), so world
// space under an overlay canvas is screen pixels (origin bottom left).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class RectTransform : Transform
{
    private Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f), _pivot = new(0.5f, 0.5f);
    private Vector2 _sizeDelta = new(100f, 100f), _anchoredPosition;
    // The localPosition last worked out from the layout; a different value means someone moved it.
    private Vector3? _written;

    public Vector2 anchorMin { get => _anchorMin; set { Pull(); _anchorMin = value; Push(); } }
    public Vector2 anchorMax { get => _anchorMax; set { Pull(); _anchorMax = value; Push(); } }
    public Vector2 pivot { get => _pivot; set { Pull(); _pivot = value; Push(); } }

    public Vector2 anchoredPosition
    {
        get { Pull(); return _anchoredPosition; }
        set { Pull(); _anchoredPosition = value; Push(); }
    }

    public Vector2 sizeDelta
    {
        get => ScreenCanvas(out _) ? Size() : _sizeDelta;
        set { Pull(); _sizeDelta = value; Push(); }
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Mul(_sizeDelta, _pivot);
        set
        {
            var d = value - offsetMin;
            _sizeDelta -= d;
            _anchoredPosition += Mul(d, Vector2.one - _pivot);
            Push();
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Mul(_sizeDelta, Vector2.one - _pivot);
        set
        {
            var d = value - offsetMax;
            _sizeDelta += d;
            _anchoredPosition += Mul(d, _pivot);
            Push();
        }
    }

    // The rectangle in local space, the pivot at the origin.
    public Rect rect
    {
        get
        {
            var size = Size();
            return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
        }
    }

    public override Matrix4x4 localMatrix
    {
        get
        {
            Pull();
            Push();
            return base.localMatrix;
        }
    }

    // Bottom left, top left, top right, bottom right.
    public void GetWorldCorners(Vector3[] corners)
    {
        var r = rect;
        var m = localToWorldMatrix;
        corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
        corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
        corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
        corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
    }

    public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
    {
        var c = new Vector3[4];
        GetWorldCorners(c);
        for (var i = 0; i < 4; i++) corners[i] = c[i];
    }

    // Whether a screen or world point (z ignored) falls inside the rectangle, edges included.
    internal bool Contains(float x, float y)
    {
        var p = worldToLocalMatrix.MultiplyPoint3x4(new Vector3(x, y, 0f));
        var r = rect;
        return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
    }

    internal static RectTransform Require(GameObject go) =>
        go.transform as RectTransform ?? go.AddComponent<RectTransform>();

    internal override void TakeOver(Transform old)
    {
        base.TakeOver(old);
        _written = null;
        Pull();
    }

    private bool ScreenCanvas(out float scale)
    {
        var canvas = gameObject?.GetComponent<Canvas>();
        var yes = canvas != null && canvas.renderMode != RenderMode.WorldSpace && canvas.isRootCanvas;
        scale = yes ? canvas.scaleFactor : 1f;
        return yes;
    }

    private Vector2 Size()
    {
        if (ScreenCanvas(out var scale)) return new Vector2(Screen.width / scale, Screen.height / scale);
        var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
        return Mul(parentSize, _anchorMax - _anchorMin) + _sizeDelta;
    }

    // The point the anchored position is measured from, in the parent's local space.
    private Vector2 AnchorReference()
    {
        if (parent is not RectTransform p) return Vector2.zero;
        var r = p.rect;
        return new Vector2(r.x + r.width * Lerp(_anchorMin.x, _anchorMax.x, _pivot.x),
                           r.y + r.height * Lerp(_anchorMin.y, _anchorMax.y, _pivot.y));
    }

    // Takes up a localPosition set from outside (directly or by SetParent keeping the world position).
    private void Pull()
    {
        var lp = localPosition;
        if (ScreenCanvas(out _) || _written is Vector3 w && lp.Equals(w)) return;
        _anchoredPosition = new Vector2(lp.x, lp.y) - AnchorReference();
        _written = lp;
    }

    // Works the localPosition (and a screen canvas's scale) out from the layout.
    private void Push()
    {
        var lp = localPosition;
        if (ScreenCanvas(out var scale))
        {
            lp = new Vector3(Screen.width * _pivot.x, Screen.height * _pivot.y, 0f);
            localScale = new Vector3(scale, scale, scale);
        }
        else
        {
            var xy = AnchorReference() + _anchoredPosition;
            lp = new Vector3(xy.x, xy.y, lp.z);
        }
        localPosition = lp;
        _written = lp;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    private static Vector2 Mul(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
}
