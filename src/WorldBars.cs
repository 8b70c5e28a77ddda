/*
 * Each frame Prepare rebuilds two world-space quad meshes from the HUD's bar list, and Draw
 * records whichever of them holds quads into a command buffer, so it submits what the last Prepare
 * uploaded. Bars become upright billboards facing the head, sized between angular limits and added
 * far to near. Cuts found in the atlas go to the textured mesh and fallback fills go to the plain
 * mesh. Both meshes keep fixed-capacity buffers overwritten in place, and Destroy frees meshes and
 * materials, which are made again on next use.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;
using Vec4 = System.Numerics.Vector4;

namespace VRisingVR;

// Bars for the units around the player, drawn as quads floating over each unit and facing the viewer.
// Textured quads copy the game's own bar cuts from the atlas; where those are missing the bar is built from plain quads.
internal sealed class WorldBars
{
    /// <summary>
    /// The plain mesh holds 64 × 5 = 320 quads, enough for a fallback bar's four health fills plus
    /// one cast or absorb strip; the textured mesh holds 64 × 12 = 768 cuts.
    /// </summary>
    private const int MaxBars = 64;
    private const int QuadsPerBar = 5;
    private const int CutsPerBar = 12;

    private static readonly Color32 Opaque = new Color32(255, 255, 255, 255);

    private readonly QuadMesh _plain = new QuadMesh("VRisingVR_WorldBars", MaxBars * QuadsPerBar);
    private readonly QuadMesh _textured = new QuadMesh("VRisingVR_WorldBarsTextured", MaxBars * CutsPerBar);
    /// <summary>
    /// Reused each frame for (squared distance, bar index) pairs, so sorting needs no new list.
    /// </summary>
    private readonly List<(float DistanceSq, int Index)> _order = new List<(float DistanceSq, int Index)>();

    private Material _plainMaterial;
    private Material _texturedMaterial;
    /// <summary>
    /// Vertices are written in world space, so both meshes are drawn with an identity matrix.
    /// </summary>
    private Matrix4x4 _identity;

    /// <summary>
    /// Returns true when either mesh received at least one quad; the head-to-rightEye vector
    /// supplies the fallback right axis.
    /// </summary>
    public bool Prepare(GameHud hud, Vector3 head, Vector3 rightEye)
    {
        List<GameHud.Bar> bars = hud.Bars;
        // Begin runs even with no bars, so Count drops to zero and Draw submits nothing; the old
        // vertex data stays until a later End collapses it.
        _plain.Begin();
        _textured.Begin();
        if (bars.Count == 0)
        {
            return false;
        }

        EnsureResources();

        var eye = new Vec3(head.x, head.y, head.z);
        var side = new Vec3(rightEye.x - head.x, rightEye.y - head.y, rightEye.z - head.z);
        // Fallback right axis for a bar straight above or below the eye; if the two eye points
        // coincide, world X is used.
        side = side.LengthSquared() > 1e-12f ? Vec3.Normalize(side) : Vec3.UnitX;

        bool haveAtlas = hud.HaveAtlas;
        // The atlas is assigned only when it changed; until one exists the white placeholder
        // stays.
        if (haveAtlas && _texturedMaterial.mainTexture != hud.Atlas)
        {
            _texturedMaterial.mainTexture = hud.Atlas;
        }

        float scale = Settings.WorldScale.Value;
        // A bar at distance d spanning angle a is 2·d·tan(a/2) wide. Taking the larger angle for
        // maxTan keeps Clamp's lower bound at or below its upper bound, since Math.Clamp throws
        // otherwise.
        float minTan = MathF.Tan(0.5f * Settings.BarMinAngle.Value * Mathf.Deg2Rad);
        float maxTan = MathF.Tan(0.5f * MathF.Max(Settings.BarMaxAngle.Value, Settings.BarMinAngle.Value) * Mathf.Deg2Rad);
        float insetTan = MathF.Tan(0.0013089969f);

        // Farthest bars first, so nearer ones are drawn over them.
        _order.Clear();
        // Only bars with cuts are kept, and the cap keeps the first 64 in list order, not the
        // nearest 64.
        for (int i = 0; i < bars.Count && _order.Count < MaxBars; i++)
        {
            if (bars[i].CutCount > 0)
            {
                _order.Add((Vec3.DistanceSquared(bars[i].Anchor, eye), i));
            }
        }
        _order.Sort((a, b) => b.DistanceSq.CompareTo(a.DistanceSq));

        foreach (var entry in _order)
        {
            GameHud.Bar bar = bars[entry.Index];
            Vec3 toBar = bar.Anchor - eye;
            float distance = toBar.Length();
            // A bar at the eye has no direction to face, so it is skipped rather than dividing by
            // zero.
            if (distance < 0.001f)
            {
                continue;
            }

            Vec3 forward = toBar / distance;
            // Right is horizontal, so bars turn only about the vertical axis and stay upright
            // while facing the eye.
            Vec3 right = Vec3.Cross(Vec3.UnitY, forward);
            right = right.LengthSquared() > 0.0001f ? Vec3.Normalize(right) : side;
            Vec3 up = Vec3.Cross(forward, right);

            float widthScale = bar.WidthScale;
            // The configured width is clamped so the angular size stays between BarMinAngle and
            // BarMaxAngle. Example: at 10 m with a 2° minimum, the floor is 2 × 10 × tan(1°) ≈
            // 0.35 m, so a 0.2 m setting grows to 0.35 m, times WidthScale.
            float width = Math.Clamp(Settings.BarWidthMeters.Value * scale * widthScale,
                2f * distance * minTan * widthScale, 2f * distance * maxTan * widthScale);
            // unit turns the game's frame units into metres; FrameWidth is floored at 1 to avoid
            // dividing by zero, and height keeps the frame's aspect ratio.
            float unit = width / MathF.Max(bar.FrameWidth, 1f);
            float height = bar.FrameHeight * unit;
            // Lifting by half the height puts the bar's lower edge BarLiftMeters, scaled, above
            // the anchor.
            Vec3 centre = bar.Anchor + Vec3.UnitY * (Settings.BarLiftMeters.Value * scale + 0.5f * height);

            // If any core cut is missing from the atlas the bar falls back to plain quads, though
            // its non-bar atlas cuts are still textured.
            bool copied = haveAtlas && CoresCopied(hud, in bar);

            if (haveAtlas)
            {
                for (int i = bar.FirstCut, end = Math.Min(bar.FirstCut + bar.CutCount, hud.Cuts.Count); i < end; i++)
                {
                    GameHud.Cut cut = hud.Cuts[i];
                    if (!cut.InAtlas)
                    {
                        continue;
                    }
                    // Bar cuts are drawn only when every core was copied, so textured bar parts
                    // never overlap the plain fallback.
                    if (!cut.IsBar || copied)
                    {
                        // The cut's centre is the midpoint of opposite corners Q1 and Q3; its
                        // offset from the frame centre is projected onto the frame axes and scaled
                        // to metres. Width comes from edge Q0–Q3 and height from Q0–Q1, matching
                        // QuadMesh's vertex order.
                        Vec2 offset = 0.5f * (cut.Q1 + cut.Q3) - bar.FrameCentre;
                        float x = Vec2.Dot(offset, bar.FrameX);
                        float y = Vec2.Dot(offset, bar.FrameY);
                        _textured.Add(centre + right * (x * unit) + up * (y * unit), right, up,
                            (cut.Q3 - cut.Q0).Length() * unit, (cut.Q1 - cut.Q0).Length() * unit, cut, Opaque);
                    }
                }
            }

            if (!copied)
            {
                // Two frame units of border are trimmed from each side, but the outer box never
                // shrinks below half the full size.
                float border = 2f * unit;
                float outerWidth = MathF.Max(width - 2f * border, 0.5f * width);
                float outerHeight = MathF.Max(height - 2f * border, 0.5f * height);
                // Inset is 15% of the outer height or the angular minimum, whichever is larger,
                // capped at 30%: an outer height of 0.04 m gives 0.006 m unless the angular term
                // is larger, and never more than 0.012 m.
                float inset = Math.Min(MathF.Max(0.15f * outerHeight, 2f * distance * insetTan), 0.3f * outerHeight);
                float innerWidth = outerWidth - 2f * inset;
                float innerHeight = outerHeight - 2f * inset;
                // The fade applies only when health is shown; a cast-only bar stays fully opaque.
                float alpha = bar.ShowHealth ? bar.Alpha : 1f;

                // Layers go frame, dark backdrop, damage, health; with depth testing off, later
                // quads cover earlier ones, so health shows over the damage trail.
                if (bar.ShowHealth)
                {
                    _plain.AddFill(centre, right, up, outerWidth, outerHeight, 1f, Raw(bar.FrameColor, alpha));
                    _plain.AddFill(centre, right, up, innerWidth, innerHeight, 1f, Raw(0f, 0f, 0f, 0.65f, alpha));
                    _plain.AddFill(centre, right, up, innerWidth, innerHeight, Math.Clamp(bar.Damage, 0f, 1f), Raw(bar.DamageColor, alpha));
                    _plain.AddFill(centre, right, up, innerWidth, innerHeight, Math.Clamp(bar.Health, 0f, 1f), Raw(bar.HealthColor, alpha));
                }

                // A negative Cast means no cast. The strip's centre sits half the bar height plus
                // 0.3 outerHeight down; with height 0.4 outerHeight its top edge lies 0.1
                // outerHeight below the bar.
                if (bar.Cast >= 0f)
                {
                    _plain.AddFill(centre - up * (0.5f * height + 0.3f * outerHeight), right, up, outerWidth, 0.4f * outerHeight,
                        Math.Clamp(bar.Cast, 0f, 1f), Raw(1f, 1f, 1f, 1f, alpha));
                }
                else if (bar.ShowHealth && bar.Absorb > 0f)
                {
                    // Absorb is shown only without a cast strip; it spans 0.05 to 0.45 of the
                    // inner height above centre, inside the inner box's upper half.
                    _plain.AddFill(centre + up * (0.25f * innerHeight), right, up, innerWidth, 0.4f * innerHeight,
                        Math.Clamp(bar.Absorb, 0f, 1f), Raw(1f, 1f, 1f, 0.85f, alpha));
                }
            }
        }

        // The non-short-circuit | runs both End calls, so each mesh uploads and collapses stale
        // quads even when the other is empty.
        return _plain.End() | _textured.End();
    }

    public void Draw(CommandBuffer commands)
    {
        // Counts stay zero until Prepare has added quads, which also means the materials exist
        // whenever a mesh is drawn.
        if (_plain.Count > 0)
        {
            commands.DrawMesh(_plain.Mesh, _identity, _plainMaterial, 0, 0, null);
        }
        if (_textured.Count > 0)
        {
            commands.DrawMesh(_textured.Mesh, _identity, _texturedMaterial, 0, 0, null);
        }
    }

    public void Destroy()
    {
        _plain.Destroy();
        _textured.Destroy();
        if (_plainMaterial != null)
        {
            UnityEngine.Object.Destroy(_plainMaterial);
        }
        if (_texturedMaterial != null)
        {
            UnityEngine.Object.Destroy(_texturedMaterial);
        }
        _plainMaterial = null;
        _texturedMaterial = null;
    }

    // True when every core cut of the bar could be copied from the atlas.
    private static bool CoresCopied(GameHud hud, in GameHud.Bar bar)
    {
        for (int i = bar.FirstCut, end = Math.Min(bar.FirstCut + bar.CutCount, hud.Cuts.Count); i < end; i++)
        {
            GameHud.Cut cut = hud.Cuts[i];
            if (cut.IsCore && !cut.InAtlas)
            {
                return false;
            }
        }
        // With no core cuts in range, the bar counts as copied.
        return true;
    }

    private void EnsureResources()
    {
        // _plainMaterial stands in for all three resources, since they are always set together
        // here.
        if (_plainMaterial != null)
        {
            return;
        }
        _identity = Matrix4x4.identity;
        _plainMaterial = NewMaterial("VRisingVR_WorldBars", Texture2D.whiteTexture);
        _texturedMaterial = NewMaterial("VRisingVR_WorldBarsTextured", Texture2D.whiteTexture);
    }

    private static Material NewMaterial(string name, Texture texture)
    {
        // Based on Unity's default UI material so vertex colours tint the texture as on canvas
        // graphics. _TextureSampleAdd is zeroed so samples are not brightened, and ZTest Always
        // draws bars over scene geometry whatever the depth.
        var material = new Material(Canvas.GetDefaultCanvasMaterial());
        material.name = name;
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        material.mainTexture = texture;
        material.SetColor("_TextureSampleAdd", default(Color));
        material.SetFloat("_UIVertexColorAlwaysGammaSpace", 0f);
        material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always);
        return material;
    }

    private static Color32 Raw(Color c, float alpha)
    {
        return Raw(c.r, c.g, c.b, c.a, alpha);
    }

    private static Color32 Raw(float r, float g, float b, float a, float alpha)
    {
        // The fade multiplies the colour's own alpha: a 0.65 backdrop at fade 0.5 gives 0.325,
        // stored as 83.
        return new Color32(To8(r), To8(g), To8(b), To8(a * alpha));
    }

    private static byte To8(float v)
    {
        // Clamps, scales and rounds half up: 0.5 becomes 127.5 + 0.5 = 128.
        return (byte)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
    }

    /// <summary>
    /// Arrays are allocated once and overwritten each frame; unused quads are kept at zero area so
    /// the index buffer never changes.
    /// </summary>
    private sealed class QuadMesh
    {
        private readonly string _name;
        private readonly int _capacity;
        private Il2CppStructArray<Vector3> _vertices;
        private Il2CppStructArray<Vector2> _uvs;
        private Il2CppStructArray<Color32> _colors;
        /// <summary>
        /// _previous is how many quads the last upload may still hold, so End knows which to
        /// collapse.
        /// </summary>
        private int _used;
        private int _previous;

        public QuadMesh(string name, int capacity)
        {
            _name = name;
            _capacity = capacity;
        }

        public Mesh Mesh { get; private set; }

        public int Count => _used;

        public void Begin()
        {
            // Taking the max keeps older quads marked for collapse even when Begin runs twice
            // without an End between.
            _previous = Math.Max(_previous, _used);
            _used = 0;
        }

        // A quad filled from the left edge up to the given fraction of its width.
        public void AddFill(Vec3 c, Vec3 right, Vec3 up, float w, float h, float fill, Color32 colour)
        {
            // The right edge lands at fill of the width from the left edge: w = 1 and fill 0.25
            // put it 0.25 left of centre. A fill above 1 would pass the right edge, so callers
            // clamp.
            if (fill <= 0f)
            {
                return;
            }
            Vec3 left = c - right * (0.5f * w);
            Vec3 end = c + right * (w * (fill - 0.5f));
            // A zero-size UV rect at the texture centre makes every corner sample one texel, so
            // the vertex colour decides the look.
            Add(left, end, up * (0.5f * h), new Vec4(0.5f, 0.5f, 0f, 0f), colour);
        }

        public void Add(Vec3 c, Vec3 right, Vec3 up, float w, float h, GameHud.Cut cut, Color32 colour)
        {
            Add(c - right * (0.5f * w), c + right * (0.5f * w), up * (0.5f * h), cut.UV0, cut.UV1, cut.UV2, cut.UV3, colour);
        }

        /// <summary>
        /// uv is (x, y, width, height); its corners follow the vertex order used below.
        /// </summary>
        private void Add(Vec3 left, Vec3 right, Vec3 halfUp, Vec4 uv, Color32 colour)
        {
            Add(left, right, halfUp,
                new Vec2(uv.X, uv.Y),
                new Vec2(uv.X, uv.Y + uv.W),
                new Vec2(uv.X + uv.Z, uv.Y + uv.W),
                new Vec2(uv.X + uv.Z, uv.Y),
                colour);
        }

        private void Add(Vec3 left, Vec3 right, Vec3 halfUp, Vec2 uv0, Vec2 uv1, Vec2 uv2, Vec2 uv3, Color32 colour)
        {
            // Quads beyond capacity are dropped silently; since bars arrive far to near, the
            // nearest are lost first.
            EnsureCreated();
            if (_used >= _capacity)
            {
                return;
            }

            int first = _used * 4;
            Span<Vector3> vertices = _vertices.AsSpan();
            Span<Vector2> uvs = _uvs.AsSpan();
            Span<Color32> colors = _colors.AsSpan();

            // Corners go bottom-left, top-left, top-right, bottom-right, which the triangles
            // (0,1,2) and (0,2,3) rely on.
            vertices[first] = ToUnity(left - halfUp);
            vertices[first + 1] = ToUnity(left + halfUp);
            vertices[first + 2] = ToUnity(right + halfUp);
            vertices[first + 3] = ToUnity(right - halfUp);

            uvs[first].x = uv0.X;
            uvs[first].y = uv0.Y;
            uvs[first + 1].x = uv1.X;
            uvs[first + 1].y = uv1.Y;
            uvs[first + 2].x = uv2.X;
            uvs[first + 2].y = uv2.Y;
            uvs[first + 3].x = uv3.X;
            uvs[first + 3].y = uv3.Y;

            for (int i = 0; i < 4; i++)
            {
                colors[first + i] = colour;
            }
            _used++;
        }

        public bool End()
        {
            // Nothing was added since creation or Destroy, so there is nothing to upload.
            if (Mesh == null)
            {
                return false;
            }

            // Collapse the quads that were used last time but not this time.
            Span<Vector3> vertices = _vertices.AsSpan();
            for (int i = _used * 4; i < _previous * 4; i++)
            {
                // All four corners at one point make a quad degenerate, so it renders nothing
                // while the index buffer stays complete.
                vertices[i] = default(Vector3);
            }
            _previous = _used;

            // The whole arrays are uploaded every time, up to full capacity.
            Mesh.vertices = _vertices;
            Mesh.uv = _uvs;
            Mesh.colors32 = _colors;
            return _used > 0;
        }

        public void Destroy()
        {
            if (Mesh != null)
            {
                UnityEngine.Object.Destroy(Mesh);
            }
            Mesh = null;
            _vertices = null;
            _uvs = null;
            _colors = null;
            _used = 0;
            _previous = 0;
        }

        private void EnsureCreated()
        {
            if (Mesh != null)
            {
                return;
            }

            // Fresh arrays are zeroed, so every quad starts collapsed.
            _vertices = new Il2CppStructArray<Vector3>(_capacity * 4L);
            _uvs = new Il2CppStructArray<Vector2>(_capacity * 4L);
            _colors = new Il2CppStructArray<Color32>(_capacity * 4L);

            var triangles = new Il2CppStructArray<int>(_capacity * 6L);
            Span<int> indices = triangles.AsSpan();
            // The index buffer is built once for the full capacity; only vertex data changes
            // afterwards.
            for (int quad = 0; quad < _capacity; quad++)
            {
                int vertex = quad * 4;
                int index = quad * 6;
                indices[index] = vertex;
                indices[index + 1] = vertex + 1;
                indices[index + 2] = vertex + 2;
                indices[index + 3] = vertex;
                indices[index + 4] = vertex + 2;
                indices[index + 5] = vertex + 3;
            }

            var mesh = new Mesh();
            mesh.name = _name;
            // DontUnloadUnusedAsset keeps unused-asset cleanup from freeing the mesh, and
            // MarkDynamic hints that its vertices are rewritten often.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Mesh = mesh;
            Mesh.MarkDynamic();
            Mesh.vertices = _vertices;
            Mesh.uv = _uvs;
            Mesh.colors32 = _colors;
            // Triangles are set after vertices, since Unity rejects indices past the current
            // vertex count.
            Mesh.triangles = triangles;
        }

        private static Vector3 ToUnity(Vec3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }
    }
}
