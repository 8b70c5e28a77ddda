/*
 * Each frame this code finds the client world's HUD systems, reads the game's overhead HUD entries
 * and turns each entry's health bar, cast bar and label graphics into screen boxes. The boxes are
 * measured in a u/v frame given by _origin, _axisX and _axisY. They are merged by kind, grown by
 * margins that are split between neighbours, and laid out so that bar cores come first and labels
 * and bar glow are cut around them. The results are stored in Cuts as quadrilaterals. Per-entry
 * references are cached by native pointer in _refs. Refresh runs the read at most once per
 * Time.frameCount and reuses the result for later calls in the same frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.UI;
using TMPro;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using Vector2 = System.Numerics.Vector2;
using Vector3 = UnityEngine.Vector3;
using Matrix4x4 = UnityEngine.Matrix4x4;

namespace VRisingVR;

/// <summary>
/// Reads the game's own overhead HUD (health and cast bars and their labels) and works out which
/// parts of the flat HUD are cut out and drawn as 3D bars instead.
/// </summary>
internal sealed partial class GameHud
{
    public struct Bar
    {
        public System.Numerics.Vector3 Anchor;
        public float Health;
        public float Damage;
        public float Absorb;
        public float Cast;
        public Color HealthColor;
        public Color DamageColor;
        public Color FrameColor;
        public float Alpha;
        public float WidthScale;
        public bool ShowHealth;
        public Vector2 FrameCentre;
        public Vector2 FrameX;
        public Vector2 FrameY;
        public float FrameWidth;
        public float FrameHeight;
        public int FirstCut;
        public int CutCount;
    }

    /// <summary>
    /// A screen quadrilateral built by AddCut from a u/v box, with Q0 at (U0,V0), Q1 at (U0,V1), Q2
    /// at (U1,V1) and Q3 at (U1,V0); Min and Max are its axis-aligned bounds, which Intersects uses
    /// for a quick reject.
    /// </summary>
    public struct Cut
    {
        public Vector2 Q0, Q1, Q2, Q3;
        public Vector2 Min, Max;
        public int Owner;
        public bool IsBar;
        public bool IsCore;
        public bool InAtlas;
        public Vector2 UV0, UV1, UV2, UV3;
    }

    /// <summary>
    /// The area a bar's visible graphics cover, as fractions of the bar rectangle, where
    /// (0,0)..(1,1) is the rectangle itself; Known is set after the first measurement, so
    /// MeasureExtent runs once per entry.
    /// </summary>
    private struct Extent
    {
        public float X0;
        public float Y0;
        public float X1;
        public float Y1;
        public bool Known;
    }

    /// <summary>
    /// An axis-aligned box in u/v pixels. EU0..EV1 is the measured extent, which only AddBar fills
    /// in, for bars. Margin is the padding PadParts adds. Core is set only on the padded copies of
    /// bar parts.
    /// </summary>
    private struct Part
    {
        public float U0;
        public float V0;
        public float U1;
        public float V1;
        public float EU0;
        public float EV0;
        public float EU1;
        public float EV1;
        public float Margin;
        public bool Bar;
        public bool Core;
    }

    private struct RestFrame
    {
        public float ChainX;
        public float ChainY;
        public float CentreU;
        public float CentreV;
    }

    /// <summary>
    /// Caches a graphic's renderer and transforms. Text is non-null for TMP text, which
    /// AddShowingElement measures by its text bounds rather than its rect. Broken is set after the
    /// first exception so that the element is skipped from then on.
    /// </summary>
    private sealed class Element
    {
        public readonly Graphic Graphic;
        public readonly CanvasRenderer Renderer;
        public readonly RectTransform Rect;
        public readonly Transform Transform;
        public readonly TMP_Text Text;
        public bool Broken;

        public Element(Graphic graphic, TMP_Text text)
        {
            Graphic = graphic;
            Renderer = graphic.canvasRenderer;
            Rect = graphic.rectTransform;
            Transform = graphic.transform;
            Text = text;
        }
    }

    /// <summary>
    /// The label graphics under one child of the entry's content node. Container is null when that
    /// child is itself the only graphic, so AddLabels then relies on the element's own active
    /// check.
    /// </summary>
    private sealed class Group
    {
        public readonly GameObject Container;
        public readonly Element[] Elements;

        public Group(GameObject container, Element[] elements)
        {
            Container = container;
            Elements = elements;
        }
    }

    private sealed partial class EntryRefs
    {
        /// <summary>
        /// A shared placeholder for entries whose constructor threw. It has no fill, frame, cast
        /// bar or groups, and GetRefs caches it so that the entry is not retried until the cache is
        /// cleared.
        /// </summary>
        public static readonly EntryRefs Unusable = new EntryRefs();

        public readonly CharacterHUDEntry Entry;
        public readonly GameObject GameObject;
        public readonly Transform Root;
        public readonly Transform Content;
        public readonly int Type;
        public readonly Image Fill;
        public readonly Image Frame;
        public readonly Image Damage;
        public readonly CanvasRenderer FillRenderer;
        public readonly RectTransform FrameRect;
        public readonly Transform FrameNode;
        public readonly Transform CastNode;
        public readonly Element CastFill;
        public readonly string Partial;
        public Extent FrameExtent;
        public Extent CastExtent;
        public float LastCentreU;
        public float LastCentreV;
        /// <summary>
        /// Starts empty so that a throw before FindLabels still leaves a usable empty array.
        /// </summary>
        public readonly Group[] Groups = Array.Empty<Group>();
        public float LastChainX = -1f;

        private EntryRefs()
        {
        }

        public EntryRefs(CharacterHUDEntry entry)
        {
            Entry = entry;
            GameObject = entry.gameObject;
            Root = entry.transform;
            Type = (int)entry.EntryType;

            var health = entry.Health;
            if (health != null)
            {
                Fill = health.Image;
                Frame = health.FrameImage;
                Damage = health.RecentDamageTakenImage;
            }

            // A fill with no canvas renderer is dropped, so the FrameRect fallback below and the
            // FrameNode lookup do not use it.
            FillRenderer = Fill != null ? Fill.canvasRenderer : null;
            if (FillRenderer == null)
            {
                Fill = null;
            }

            // The frame image's rect is the bar's reference rectangle; without a frame image, the
            // fill rect is used instead.
            FrameRect = Frame != null ? Frame.rectTransform : Fill != null ? Fill.rectTransform : null;

            var rootGroup = entry.RootCanvasGroup;
            // Uses the root canvas group's transform; without one, it uses the root's single
            // child, or the root itself when there are several children or none.
            Content = rootGroup != null ? rootGroup.transform : Root.childCount == 1 ? Root.GetChild(0) : Root;

            // A throw from here on keeps whatever was found before it and stores the message in
            // Partial, which GetRefs reports once.
            try
            {
                var content = Content;
                if (FrameRect != null)
                {
                    FrameNode = BarNode(FrameRect, Fill != null ? Fill.transform : null, content);
                }

                var castBar = entry.CastBar;
                var castFill = castBar != null ? castBar.CastBarFill : null;
                if (castFill != null)
                {
                    CastFill = new Element(castFill, null);
                    CastNode = BarNode(castFill.transform, null, content);
                }

                Groups = FindLabels(content);
            }
            catch (Exception e)
            {
                Partial = e.Message;
            }
        }

        /// <summary>One group per child of the content node, holding its graphics outside the health and cast bars.</summary>
        private Group[] FindLabels(Transform content)
        {
            var groups = new List<Group>();
            for (int i = 0; i < content.childCount; i++)
            {
                var child = content.GetChild(i);
                var elements = new List<Element>();
                foreach (var graphic in child.GetComponentsInChildren<Graphic>(true))
                {
                    // TMP sub-meshes are skipped because the text that owns them is measured
                    // through its own bounds. Graphics that the Under checks place below FrameNode
                    // or CastNode are left to the bar handling.
                    if (graphic == null || graphic.TryCast<TMP_SubMeshUI>() != null
                        || Under(graphic.transform, FrameNode) || Under(graphic.transform, CastNode))
                    {
                        continue;
                    }

                    elements.Add(new Element(graphic, graphic.TryCast<TMP_Text>()));
                }

                if (elements.Count == 0)
                {
                    continue;
                }

                // When the child's only graphic is on the child itself, no container is kept,
                // because the element's isActiveAndEnabled check already covers it.
                bool alone = elements.Count == 1 && elements[0].Transform.Pointer == child.Pointer;
                groups.Add(new Group(alone ? null : child.gameObject, elements.ToArray()));
            }

            return groups.ToArray();
        }
    }

    public readonly List<Bar> Bars = new();

    public readonly List<Cut> Cuts = new();

    public RenderTexture Atlas;
    public int AtlasFrame = -1;
    public Canvas OverheadCanvas { get; private set; }
    public Canvas SctCanvas { get; private set; }

    /// <summary>
    /// True only when the atlas was stamped with the current frame number, so an atlas from an
    /// earlier frame counts as absent.
    /// </summary>
    public bool HaveAtlas => AtlasFrame == Time.frameCount && Atlas != null;

    private int _frame = -1;
    private World _world;
    private SetCharacterHUDSystem _set;
    private GetCharacterHUDSystem _get;
    private ComponentType _translation;
    private ComponentType _characterHud;
    /// <summary>
    /// The value size of CharacterHUDEntry.Data as read from IL2CPP. It stays zero until
    /// EnsureSystems first finds the systems, and that zero is what triggers the one-time component
    /// setup.
    /// </summary>
    private int _stride;
    /// <summary>
    /// The unscaled time before which EnsureSystems will not search the worlds again; it is set one
    /// second ahead on each search.
    /// </summary>
    private float _retryAt;
    private bool _disabled;
    private bool _errorLogged;
    private bool _displayWarned;
    private bool _loggedFirst;
    private bool _loggedLayout;
    private bool _elementWarned;
    private bool _attachLogged;
    private bool _unmatchedLogged;
    private int _attachedMatched;
    private bool _ok;
    /// <summary>
    /// Defines the u/v frame used by U, V and Point. U and V are dot products, so Point (origin +
    /// axisX·u + axisY·v) maps back exactly when the axes are perpendicular and of unit length.
    /// </summary>
    private Vector2 _origin, _axisX, _axisY;
    /// <summary>
    /// One four-corner buffer shared by every GetWorldCorners call in this class, so each result
    /// must be read before the next call overwrites it.
    /// </summary>
    private readonly Il2CppStructArray<Vector3> _corners = new(4);
    private readonly Dictionary<nint, EntryRefs> _refs = new();
    private readonly Dictionary<int, RestFrame> _restFrames = new();
    private readonly List<(int Frame, EntryRefs Entry)> _framed = new();
    private readonly List<(long Key, EntryRefs Entry)> _attached = new();
    /// <summary>
    /// _padded is built from _parts in the same order, and LayOut pairs them by index. _out holds
    /// the final boxes, while _ring, _work and _done are scratch lists for cutting.
    /// </summary>
    private readonly List<Part> _parts = new();
    private readonly List<Part> _padded = new();
    private readonly List<Part> _out = new();
    private readonly List<Part> _ring = new();
    private readonly List<Part> _work = new();
    private readonly List<Part> _done = new();

    private static readonly Color Black = new(0f, 0f, 0f, 1f);
    /// <summary>
    /// Padding in screen pixels around bars and non-text graphics; text uses TextMargin scaled by
    /// its transform instead.
    /// </summary>
    public const float CutMargin = 2f;
    private const float TextMargin = 4f;
    /// <summary>
    /// AddBox rejects any box wider or taller than this many pixels.
    /// </summary>
    private const float MaxPartPixels = 1000f;
    private const float NormalBarWidth = 300f;

    private long _statTicks;
    private int _statFrames;
    private int _statMaxEntries;

    /// <summary>
    /// Clears the world and systems, so the next EnsureSystems searches again (still limited by
    /// _retryAt). Setting _frame to -1 makes the next Refresh read again even within the same
    /// frame. _stride is kept, so the one-time setup is not repeated.
    /// </summary>
    public void Reset()
    {
        _world = null;
        _set = null;
        _get = null;
        OverheadCanvas = null;
        SctCanvas = null;
        Bars.Clear();
        Cuts.Clear();
        _refs.Clear();
        _framed.Clear();
        _attached.Clear();
        _frame = -1;
    }

    /// <returns>True if the HUD systems were queried this frame and the snapshot is usable.</returns>
    public bool Refresh()
    {
        int frame = Time.frameCount;
        if (frame != _frame)
        {
            _frame = frame;
            long before = Stopwatch.GetTimestamp();
            // The read is timed, and TakeStats later averages the time over the frames counted
            // here.
            _ok = RefreshNow();
            _statTicks += Stopwatch.GetTimestamp() - before;
            _statFrames++;
            // TakeStats reports Bars.Count as the number of entries read, keeping the largest
            // count seen since its last call.
            _statMaxEntries = Math.Max(_statMaxEntries, Bars.Count);
        }

        return _ok;
    }

    /// <summary>How long the HUD reads took since the last call; null when the HUD wasn't read.</summary>
    public string TakeStats()
    {
        // Returns null when no frame was read, which avoids dividing by a zero frame count.
        if (_statFrames == 0)
        {
            return null;
        }

        // Ticks are converted to milliseconds and averaged. For example, 3 frames totalling ticks
        // worth 6 ms gives "2.00ms/frame". The counters are then cleared, so each call covers only
        // the frames since the previous call.
        double ms = _statTicks * 1000.0 / Stopwatch.Frequency / _statFrames;
        string text = $"overhead read {ms:F2}ms/frame, up to {_statMaxEntries} entries";
        _statTicks = 0;
        _statFrames = 0;
        _statMaxEntries = 0;
        return text;
    }

    /// <summary>Moves the overhead and SCT canvases back to the desktop display if they were left on another one.</summary>
    public void EnsureOverheadOnDesktop()
    {
        // The non-short-circuit | makes both canvases get restored even when the first one already
        // moved.
        bool moved = RestoreDisplay(OverheadCanvas) | RestoreDisplay(SctCanvas);
        if (moved && !_displayWarned)
        {
            _displayWarned = true;
            Plugin.Logger.LogWarning("3D health bars: a game canvas was left off the desktop display; restored.");
        }
    }

    /// <summary>
    /// Returns true only when it actually changed the canvas's targetDisplay back to 0.
    /// </summary>
    private static bool RestoreDisplay(Canvas canvas)
    {
        if (canvas == null || canvas.targetDisplay == 0)
        {
            return false;
        }

        canvas.targetDisplay = 0;
        return true;
    }

    /// <summary>Whether two cuts overlap, tested on the edge directions of both quadrilaterals.</summary>
    public static bool Intersects(in Cut a, in Cut b)
    {
        if (a.Min.X >= b.Max.X || b.Min.X >= a.Max.X || a.Min.Y >= b.Max.Y || b.Min.Y >= a.Max.Y)
        {
            return false;
        }

        return !Separates(a.Q3 - a.Q0, a, b) && !Separates(a.Q1 - a.Q0, a, b)
            && !Separates(b.Q3 - b.Q0, a, b) && !Separates(b.Q1 - b.Q0, a, b);
    }

    private static bool Separates(Vector2 axis, in Cut a, in Cut b)
    {
        Project(axis, a, out float minA, out float maxA);
        Project(axis, b, out float minB, out float maxB);
        // Projections that meet at a single value count as separated, which matches the strict
        // bounds test in Intersects.
        return maxA <= minB || maxB <= minA;
    }

    private static void Project(Vector2 axis, in Cut cut, out float min, out float max)
    {
        float p0 = Vector2.Dot(cut.Q0, axis);
        float p1 = Vector2.Dot(cut.Q1, axis);
        float p2 = Vector2.Dot(cut.Q2, axis);
        float p3 = Vector2.Dot(cut.Q3, axis);
        min = Math.Min(Math.Min(p0, p1), Math.Min(p2, p3));
        max = Math.Max(Math.Max(p0, p1), Math.Max(p2, p3));
    }

    /// <summary>
    /// Packs Index into the high 32 bits and Version into the low 32. The uint cast stops a
    /// negative Version from sign-extending over the Index bits; for example, Index 5 and Version 2
    /// give 0x0000000500000002.
    /// </summary>
    private static long Key(Entity e) => ((long)e.Index << 32) | (uint)e.Version;

    /// <summary>
    /// Looks up the entry by its native pointer. On a miss, it builds and caches new references.
    /// Once 256 entries are cached, the whole cache is emptied rather than trimmed. Entries that
    /// fail to build are cached as Unusable, so they are not rebuilt on every frame.
    /// </summary>
    private EntryRefs GetRefs(CharacterHUDEntry entry)
    {
        nint key = entry.Pointer;
        if (_refs.TryGetValue(key, out var refs))
        {
            return refs;
        }

        if (_refs.Count >= 256)
        {
            _refs.Clear();
        }

        try
        {
            refs = new EntryRefs(entry);
            if (refs.Partial != null)
            {
                WarnOnce($"some of an overhead entry's labels can't be read ({refs.Partial}); they stay on the flat HUD");
            }
        }
        catch (Exception e)
        {
            refs = EntryRefs.Unusable;
            WarnOnce($"an overhead entry can't be read ({e.Message}); it stays on the flat HUD");
        }

        _refs[key] = refs;
        return refs;
    }

    /// <summary>
    /// A single flag covers every message, so only the first warning of any kind is logged.
    /// </summary>
    private void WarnOnce(string message)
    {
        if (_elementWarned)
        {
            return;
        }

        _elementWarned = true;
        Plugin.Logger.LogWarning($"3D health bars: {message}.");
    }

    private bool AddCastBar(EntryRefs refs)
    {
        var element = refs.CastFill;
        if (element == null || element.Broken)
        {
            return false;
        }

        try
        {
            // The bar is skipped when it is inactive or nearly transparent; visibility is the
            // inherited renderer alpha times the colour alpha, below 0.01.
            if (!element.Graphic.isActiveAndEnabled || element.Renderer.GetInheritedAlpha() * element.Graphic.m_Color.a < 0.01f)
            {
                return false;
            }

            if (!refs.CastExtent.Known)
            {
                refs.CastExtent = MeasureExtent(refs.CastNode, element.Rect);
            }

            element.Rect.GetWorldCorners(_corners);
            var c = _corners.AsSpan();
            // GetWorldCorners fills the corners as bottom-left, top-left, top-right, bottom-right,
            // which is the argument order AddBar expects.
            return AddBar(V2(c[0]), V2(c[1]), V2(c[2]), V2(c[3]), in refs.CastExtent);
        }
        catch (Exception e)
        {
            element.Broken = true;
            WarnOnce($"the cast bar can't be read ({e.Message}); it stays on the flat HUD");
            return false;
        }
    }

    /// <summary>Adds the bar's screen rectangle as a part and records the bar's measured extent around it.</summary>
    private bool AddBar(Vector2 bl, Vector2 tl, Vector2 tr, Vector2 br, in Extent extent)
    {
        if (!AddBox(bl, tl, tr, br, bar: true, CutMargin))
        {
            return false;
        }

        Vector2 hx = br - bl;
        Vector2 hy = tl - bl;
        // The extent fractions are mapped onto the bar's own edges. For example, a bar with
        // bl=(100,200), hx=(300,0) and X0=-0.1 starts its extent at x=70.
        Box(bl + hx * extent.X0 + hy * extent.Y0, bl + hx * extent.X0 + hy * extent.Y1,
            bl + hx * extent.X1 + hy * extent.Y1, bl + hx * extent.X1 + hy * extent.Y0,
            out float u0, out float v0, out float u1, out float v1);
        var part = _parts[_parts.Count - 1];
        // Taking the min and max with the core means the extent always contains the bar itself,
        // even when it was measured smaller.
        part.EU0 = Math.Min(part.U0, u0);
        part.EV0 = Math.Min(part.V0, v0);
        part.EU1 = Math.Max(part.U1, u1);
        part.EV1 = Math.Max(part.V1, v1);
        _parts[_parts.Count - 1] = part;
        return true;
    }

    /// <summary>The area the visible graphics under a bar's node cover, as fractions of the reference
    /// rectangle, clamped to a sane range.</summary>
    private Extent MeasureExtent(Transform node, RectTransform reference)
    {
        var extent = new Extent { X0 = 0, Y0 = 0, X1 = 1, Y1 = 1, Known = true };
        if (node == null || reference == null)
        {
            return extent;
        }

        try
        {
            reference.GetWorldCorners(_corners);
            var c = _corners.AsSpan();
            var origin = V2(c[0]);
            var axisX = V2(c[3]) - origin;
            var axisY = V2(c[1]) - origin;
            float det = Cross(axisX, axisY);
            // det is the signed area of the reference in square pixels. A rectangle smaller than 1
            // px², or a NaN determinant, which fails this comparison, keeps the unit extent.
            if (!(MathF.Abs(det) >= 1f))
            {
                return extent;
            }

            foreach (var graphic in node.GetComponentsInChildren<Graphic>(false))
            {
                if (graphic == null || !graphic.isActiveAndEnabled || graphic.m_Color.a < 0.01f
                    || graphic.TryCast<TMP_SubMeshUI>() != null)
                {
                    continue;
                }

                graphic.rectTransform.GetWorldCorners(_corners);
                c = _corners.AsSpan();
                for (int i = 0; i < 4; i++)
                {
                    Vector2 p = V2(c[i]) - origin;
                    // Solves p = x·axisX + y·axisY by Cramer's rule. For example, with
                    // axisX=(300,0), axisY=(0,10) and p=(330,25), det is 3000, x = 3300/3000 = 1.1
                    // and y = 7500/3000 = 2.5.
                    float x = Cross(p, axisY) / det;
                    float y = Cross(axisX, p) / det;
                    extent.X0 = Math.Min(extent.X0, x);
                    extent.Y0 = Math.Min(extent.Y0, y);
                    extent.X1 = Math.Max(extent.X1, x);
                    extent.Y1 = Math.Max(extent.Y1, y);
                }
            }

            // Clamps the extent to -0.25..1.25 of the width and -3..4 of the height, so one stray
            // graphic cannot stretch it without limit.
            extent.X0 = Math.Max(extent.X0, -0.25f);
            extent.X1 = Math.Min(extent.X1, 1.25f);
            extent.Y0 = Math.Max(extent.Y0, -3f);
            extent.Y1 = Math.Min(extent.Y1, 4f);
        }
        catch (Exception e)
        {
            WarnOnce($"measuring a bar's container failed ({e.Message}); the bar image alone is used");
        }

        return extent;
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    private void AddLabels(EntryRefs refs)
    {
        foreach (var group in refs.Groups)
        {
            // A group with a container is only used while that container is active in the
            // hierarchy; lone elements are always passed on to AddElement.
            if (group.Container == null || group.Container.activeInHierarchy)
            {
                foreach (var element in group.Elements)
                {
                    AddElement(element);
                }
            }
        }
    }

    private bool AddElement(Element element)
    {
        if (element.Broken)
        {
            return false;
        }

        try
        {
            // Any exception marks the element Broken, so it is never read again and stays on the
            // flat HUD.
            return AddShowingElement(element);
        }
        catch (Exception e)
        {
            element.Broken = true;
            WarnOnce($"an overhead element can't be read ({e.Message}); it stays on the flat HUD");
            return false;
        }
    }

    private bool AddShowingElement(Element element)
    {
        if (!element.Graphic.isActiveAndEnabled)
        {
            return false;
        }

        var text = element.Text;
        float alpha = element.Renderer.GetInheritedAlpha()
                    * (text != null ? text.m_fontColor.a : element.Graphic.m_Color.a);
        if (alpha < 0.01f)
        {
            return false;
        }

        if (text == null)
        {
            element.Rect.GetWorldCorners(_corners);
            var q = _corners.AsSpan();
            // Non-text graphics use their whole rect, in the bottom-left, top-left, top-right,
            // bottom-right corner order.
            return AddBox(V2(q[0]), V2(q[1]), V2(q[2]), V2(q[3]), bar: false, CutMargin); // game art: the whole rect
        }

        var bounds = text.textBounds;
        var center = bounds.m_Center;
        var extent = bounds.m_Extents;
        // Empty text has zero extents, and NaN extents also fail these tests, so neither produces
        // a box.
        if (!(extent.x > 0f) || !(extent.y > 0f))
        {
            return false;
        }

        var m = element.Transform.localToWorldMatrix;
        float lx = center.x - extent.x;
        float rx = center.x + extent.x;
        float by = center.y - extent.y;
        float ty = center.y + extent.y;

        // The scale is the length of the matrix's x column. The text margin becomes 4 × scale
        // clamped to 0.5..4, so a scale of 2 gives 8 px and a scale of 10 gives 16 px.
        float scale = MathF.Sqrt(m.m00 * m.m00 + m.m10 * m.m10);
        return AddBox(ToScreen(m, lx, by), ToScreen(m, lx, ty), ToScreen(m, rx, ty), ToScreen(m, rx, by),
                      bar: false, TextMargin * Math.Clamp(scale, 0.5f, 4f));
    }

    /// <summary>
    /// Uses only the x/y rows of the matrix and drops local z and any perspective terms.
    /// </summary>
    private static Vector2 ToScreen(in Matrix4x4 m, float x, float y)
        => new(m.m00 * x + m.m01 * y + m.m03, m.m10 * x + m.m11 * y + m.m13);

    /// <summary>
    /// Projects the four corners onto the u/v axes and keeps the smallest and largest values,
    /// giving an axis-aligned box in u/v.
    /// </summary>
    private void Box(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out float u0, out float v0, out float u1, out float v1)
    {
        float au = U(a), bu = U(b), cu = U(c), du = U(d);
        float av = V(a), bv = V(b), cv = V(c), dv = V(d);
        u0 = Math.Min(Math.Min(au, bu), Math.Min(cu, du));
        u1 = Math.Max(Math.Max(au, bu), Math.Max(cu, du));
        v0 = Math.Min(Math.Min(av, bv), Math.Min(cv, dv));
        v1 = Math.Max(Math.Max(av, bv), Math.Max(cv, dv));
    }

    /// <returns>False when the box is too small or too large to use.</returns>
    private bool AddBox(Vector2 a, Vector2 b, Vector2 c, Vector2 d, bool bar, float margin)
    {
        Box(a, b, c, d, out float u0, out float v0, out float u1, out float v1);

        // A box must be at least 0.5 px and at most MaxPartPixels along both axes. NaN sizes fail
        // the first test and are rejected.
        if (!(u1 - u0 >= 0.5f && v1 - v0 >= 0.5f) || u1 - u0 > MaxPartPixels || v1 - v0 > MaxPartPixels)
        {
            return false;
        }

        _parts.Add(new Part { U0 = u0, V0 = v0, U1 = u1, V1 = v1, Margin = margin, Bar = bar });
        return true;
    }

    private float U(Vector2 point) => Vector2.Dot(point - _origin, _axisX);
    private float V(Vector2 point) => Vector2.Dot(point - _origin, _axisY);

    /// <summary>
    /// Strict comparisons, so boxes that only share an edge do not overlap.
    /// </summary>
    private static bool Overlap(in Part a, in Part b)
        => a.U0 < b.U1 && b.U0 < a.U1 && a.V0 < b.V1 && b.V0 < a.V1;

    /// <summary>Repeatedly merges overlapping parts of the same kind (bar with bar, label with label)
    /// into their union bounds.</summary>
    private void MergeParts()
    {
        bool merged;
        do
        {
            merged = false;
            for (int i = 0; i < _parts.Count && !merged; i++)
            {
                for (int j = i + 1; j < _parts.Count; j++)
                {
                    var a = _parts[i];
                    var b = _parts[j];
                    if (a.Bar == b.Bar && Overlap(a, b))
                    {
                        _parts[i] = new Part
                        {
                            U0 = Math.Min(a.U0, b.U0), V0 = Math.Min(a.V0, b.V0),
                            U1 = Math.Max(a.U1, b.U1), V1 = Math.Max(a.V1, b.V1),
                            EU0 = Math.Min(a.EU0, b.EU0), EV0 = Math.Min(a.EV0, b.EV0),
                            EU1 = Math.Max(a.EU1, b.EU1), EV1 = Math.Max(a.EV1, b.EV1),
                            Margin = Math.Max(a.Margin, b.Margin), Bar = a.Bar,
                        };
                        _parts.RemoveAt(j);
                        merged = true;
                        break;
                    }
                }
            }
        } while (merged);
    }

    /// <summary>
    /// The final boxes: the padded bar cores first, then the labels with the cores cut out of them,
    /// then each bar's measured extent (plus margin) around its core, cut against everything already laid out.
    /// </summary>
    private void LayOut()
    {
        _out.Clear();

        foreach (var p in _padded)
        {
            if (p.Bar)
            {
                _out.Add(p);
            }
        }

        int cores = _out.Count;

        foreach (var p in _padded)
        {
            if (!p.Bar)
            {
                SubtractAll(p, _out, 0, cores, false);
            }
        }

        for (int i = 0; i < _parts.Count; i++)
        {
            var bar = _parts[i];
            var core = _padded[i];
            if (!bar.Bar)
            {
                continue;
            }

            // The glow box is the measured extent plus the margin, widened if needed so that it
            // contains the padded core.
            var measured = new Part
            {
                U0 = Math.Min(bar.EU0 - bar.Margin, core.U0), V0 = Math.Min(bar.EV0 - bar.Margin, core.V0),
                U1 = Math.Max(bar.EU1 + bar.Margin, core.U1), V1 = Math.Max(bar.EV1 + bar.Margin, core.V1),
            };
            _ring.Clear();
            // Removing the core from the glow box leaves up to four ring pieces around it.
            CutOut(measured, core, _ring, true);
            foreach (var piece in _ring)
            {
                SubtractAll(piece, _out, 0, _out.Count, true);
            }
        }
    }

    /// <summary>
    /// Keeps a stack of pieces. A piece that overlaps any hole in holes[from..to) is split around
    /// the first such hole and its remaining pieces go back on the stack. Pieces clear of every
    /// hole are collected and appended to _out only at the end, so the holes list does not change
    /// during the loop.
    /// </summary>
    private void SubtractAll(in Part box, List<Part> holes, int from, int to, bool bar)
    {
        _work.Clear();
        _done.Clear();

        _work.Add(box);
        while (_work.Count > 0)
        {
            var piece = _work[_work.Count - 1];
            _work.RemoveAt(_work.Count - 1);

            bool hit = false;
            for (int i = from; i < to; i++)
            {
                var hole = holes[i];
                if (Overlap(piece, hole))
                {
                    CutOut(piece, hole, _work, bar);
                    hit = true;
                    break;
                }
            }

            if (!hit)
            {
                _done.Add(piece);
            }
        }

        _out.AddRange(_done);
    }

    /// <summary>
    /// Up to four pieces of the box around the hole: above it, below it, and left and right of it.
    /// </summary>
    private static void CutOut(in Part box, in Part hole, List<Part> pieces, bool bar)
    {
        float r0 = Math.Max(box.V0, hole.V0), r1 = Math.Min(box.V1, hole.V1);
        AddPiece(pieces, box.U0, hole.V1, box.U1, box.V1, bar);
        AddPiece(pieces, box.U0, box.V0, box.U1, hole.V0, bar);
        AddPiece(pieces, box.U0, r0, hole.U0, r1, bar);
        AddPiece(pieces, hole.U1, r0, box.U1, r1, bar);
    }

    private static void AddPiece(List<Part> pieces, float u0, float v0, float u1, float v1, bool bar)
    {
        // Pieces that are empty, inverted or thinner than 0.001 are dropped. This covers holes
        // that reach past the box's edge.
        if (u1 - u0 > 0.001f && v1 - v0 > 0.001f)
        {
            pieces.Add(new Part { U0 = u0, V0 = v0, U1 = u1, V1 = v1, Bar = bar });
        }
    }

    /// <summary>
    /// Each part grown by its margin; where two padded parts of the same kind overlap, the padding
    /// between them is split at the midpoint of the gap between their unpadded boxes.
    /// </summary>
    private void PadParts()
    {
        _padded.Clear();
        foreach (var p in _parts)
        {
            _padded.Add(new Part { U0 = p.U0 - p.Margin, V0 = p.V0 - p.Margin, U1 = p.U1 + p.Margin, V1 = p.V1 + p.Margin,
                                   Bar = p.Bar, Core = p.Bar });
        }

        for (int j = 0; j < _padded.Count; j++)
        {
            for (int k = j + 1; k < _padded.Count; k++)
            {
                var a = _padded[j];
                var b = _padded[k];
                if (a.Bar != b.Bar || !Overlap(a, b))
                {
                    continue;
                }

                var pa = _parts[j];
                var pb = _parts[k];
                // The larger gap between the unpadded boxes decides the axis along which they are
                // split. For example, with U ranges 0..10 and 14..20 and a margin of 4, the padded
                // edges 14 and 10 overlap, the horizontal gap is 4, and both edges are moved to
                // 12.
                float horizontal = Math.Max(pb.U0 - pa.U1, pa.U0 - pb.U1);
                float vertical = Math.Max(pb.V0 - pa.V1, pa.V0 - pb.V1);

                if (horizontal >= vertical)
                {
                    if (pa.U1 <= pb.U0) Split(ref a.U1, ref b.U0, 0.5f * (pa.U1 + pb.U0));
                    else Split(ref b.U1, ref a.U0, 0.5f * (pb.U1 + pa.U0));
                }
                else
                {
                    if (pa.V1 <= pb.V0) Split(ref a.V1, ref b.V0, 0.5f * (pa.V1 + pb.V0));
                    else Split(ref b.V1, ref a.V0, 0.5f * (pb.V1 + pa.V0));
                }

                // Pairs are handled in order and written back at once, so later pairs see the
                // edges that earlier splits moved.
                _padded[j] = a;
                _padded[k] = b;
            }
        }
    }

    /// <summary>Moves both facing edges to the same point: the middle, kept between the two edges.</summary>
    private static void Split(ref float lowerEnd, ref float upperStart, float middle)
    {
        // The split point is clamped to lie between upperStart and lowerEnd, so a padded edge can
        // only move inward, never beyond where it already was.
        float point = Math.Min(Math.Max(middle, upperStart), lowerEnd);
        lowerEnd = point;
        upperStart = point;
    }

    private void AddCut(in Part part, int owner)
    {
        // The owner is passed in by the caller. The corners follow the Cut layout, and Point maps
        // each u/v corner back to screen space.
        var cut = new Cut
        {
            Q0 = Point(part.U0, part.V0),
            Q1 = Point(part.U0, part.V1),
            Q2 = Point(part.U1, part.V1),
            Q3 = Point(part.U1, part.V0),
            Owner = owner, IsBar = part.Bar, IsCore = part.Core,
        };
        cut.Min = Vector2.Min(Vector2.Min(cut.Q0, cut.Q1), Vector2.Min(cut.Q2, cut.Q3));
        cut.Max = Vector2.Max(Vector2.Max(cut.Q0, cut.Q1), Vector2.Max(cut.Q2, cut.Q3));
        Cuts.Add(cut);
    }

    private Vector2 Point(float u, float v) => _origin + _axisX * u + _axisY * v;

    private static Vector2 V2(in Vector3 v) => new(v.x, v.y);

    /// <summary>
    /// Returns the unit vector, or the fallback when the squared length is 1e-6 or less, which
    /// avoids normalising a near-zero vector.
    /// </summary>
    private static Vector2 Direction(Vector2 v, Vector2 fallback)
        => v.LengthSquared() > 1e-6f ? Vector2.Normalize(v) : fallback;

    /// <summary>
    /// Logs the entry's cuts by kind (a core is "bar", other bar pieces are "glow", the rest are
    /// "label") with their screen bounds. It also logs the bar extent, the label group count and
    /// every visible graphic's rect. A failure is logged as a warning and is not rethrown.
    /// </summary>
    private void LogLayout(EntryRefs refs, int firstCut)
    {
        try
        {
            var text = new StringBuilder();
            text.Append($"3D health bars: the first entry with a label (type {refs.Type}) moves to 3D as {Cuts.Count - firstCut} cut(s):");
            for (int i = firstCut; i < Cuts.Count; i++)
            {
                var cut = Cuts[i];
                string kind = cut.IsCore ? "bar" : cut.IsBar ? "glow" : "label";
                text.Append($" [{kind} {cut.Min.X:F0},{cut.Min.Y:F0}..{cut.Max.X:F0},{cut.Max.Y:F0}]");
            }

            text.Append($"; bar extent {refs.FrameExtent.X0:F2},{refs.FrameExtent.Y0:F2}..{refs.FrameExtent.X1:F2},{refs.FrameExtent.Y1:F2} of the frame; {refs.Groups.Length} label group(s). Its visible graphics (screen px):");

            foreach (var graphic in refs.Entry.GetComponentsInChildren<Graphic>(false))
            {
                if (graphic == null || !graphic.isActiveAndEnabled)
                {
                    continue;
                }

                graphic.rectTransform.GetWorldCorners(_corners);
                var c = _corners.AsSpan();
                float x0 = Math.Min(Math.Min(c[0].x, c[1].x), Math.Min(c[2].x, c[3].x));
                float y0 = Math.Min(Math.Min(c[0].y, c[1].y), Math.Min(c[2].y, c[3].y));
                float x1 = Math.Max(Math.Max(c[0].x, c[1].x), Math.Max(c[2].x, c[3].x));
                float y1 = Math.Max(Math.Max(c[0].y, c[1].y), Math.Max(c[2].y, c[3].y));
                text.Append($"\n  {graphic.name} ({graphic.GetIl2CppType().Name}) alpha {graphic.canvasRenderer.GetInheritedAlpha():F2} rect {x0:F0},{y0:F0}..{x1:F0},{y1:F0}");
            }

            Plugin.Logger.LogInfo(text.ToString());
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"3D health bars: logging the entry layout failed: {e.Message}");
        }
    }

    // --- setup ------------------------------------------------------------------------------

    private void ResolveCanvas()
    {
        // _set must already be resolved, since this method reads its EntriesParent without a null
        // check.
        var parent = _set.EntriesParent;
        var canvas = parent != null ? parent.GetComponent<Canvas>() : null;
        // Only a root canvas in screen-space overlay mode is taken as the overhead canvas.
        if (canvas != null && canvas.isRootCanvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            OverheadCanvas = canvas;
        }

        var sctRoot = parent != null ? parent.parent : null;
        if (sctRoot == null)
        {
            return;
        }

        // Looks among the siblings of the entries parent for one whose name contains "SCT" and
        // whose root canvas is a screen-space overlay; the first match is used.
        for (int i = 0; i < sctRoot.childCount; i++)
        {
            var sctWindow = sctRoot.GetChild(i);
            if (sctWindow != null && sctWindow.name.Contains("SCT"))
            {
                var sct = sctWindow.GetComponent<Canvas>();
                if (sct != null && sct.isRootCanvas && sct.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    SctCanvas = sct;
                    return;
                }
            }
        }
    }

    private unsafe bool EnsureSystems()
    {
        // If the cached world has been disposed, everything is cleared before searching again.
        if (_world != null && !_world.IsCreated)
        {
            Reset();
        }

        if (_set != null && _get != null)
        {
            return true;
        }

        if (Time.unscaledTime < _retryAt)
        {
            return false;
        }

        // A failed search is not repeated for one second of unscaled time.
        _retryAt = Time.unscaledTime + 1f;

        for (int i = 0; i < World.All.Count; i++)
        {
            var world = World.All[i];
            if (world != null && world.IsCreated && world.Name == "Client_0")
            {
                _world = world;
                break;
            }
        }

        if (_world == null)
        {
            return false;
        }

        // Both systems are required; if either is missing, all three fields are cleared so that
        // the next attempt starts from scratch.
        _set = _world.GetExistingSystemManaged<SetCharacterHUDSystem>();
        _get = _set != null ? _set._CharacterHUDSystem : null;
        if (_set == null || _get == null)
        {
            _world = null;
            _set = null;
            _get = null;
            return false;
        }

        if (_stride == 0)
        {
            _translation = new ComponentType(Il2CppType.Of<Translation>(), ComponentType.AccessMode.ReadOnly);
            _characterHud = new ComponentType(Il2CppType.Of<CharacterHUD>(), ComponentType.AccessMode.ReadOnly);

            uint size = 0;
            // Asks IL2CPP for the native value size of CharacterHUDEntry.Data. The log line below
            // prints it next to the managed sizeof, so a difference between them shows in the log.
            _stride = IL2CPP.il2cpp_class_value_size(Il2CppClassPointerStore<CharacterHUDEntry.Data>.NativeClassPtr, ref size);

            Plugin.Logger.LogInfo($"3D health bars: HUD systems found; entry size {_stride} bytes (276 in 1.1.13), managed {sizeof(CharacterHUDEntry.Data)}.");
            // A native size below 273 bytes sets _disabled and clears the systems.
            if (_stride < 273)
            {
                Plugin.Logger.LogError("3D health bars: unexpected CharacterHUDEntry.Data layout; disabled until the interop is regenerated.");
                _disabled = true;
                Reset();
                return false;
            }
        }

        return true;
    }
}
