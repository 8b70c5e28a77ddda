using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using UnityEngine;
using UnityEngine.Rendering;

namespace VRisingVR;

/// A flat quad that carries the game's own cursor texture on the ground at the aim point.
/// Each corner is pulled a little toward the viewer, so the quad doesn't sink into the surface.
internal sealed class GroundReticle
{
    // How far each corner is pulled toward the viewer, capped at half the distance to them.
    private const float PullTowardViewer = 0.35f;

    // Raises the quad slightly above the aim point.
    private const float Lift = 0.03f;

    private Mesh? _mesh;
    private Material? _material;
    private Material? _hidden;
    private Il2CppStructArray<Vector3>? _vertices;

    private Matrix4x4 _identity;
    private Texture2D? _fallback;
    private Texture2D? _source;
    private float _rescanAt;

    private float _hiddenAlpha = -1f;
    public bool Visible { get; private set; }

    /// Places the quad at the aim point, facing flat toward the viewer. A false return means
    /// nothing is drawn this frame.
    public bool Prepare(bool show, Vector3 aim, Vector3 head)
    {
        Visible = false;
        if (!show)
        {
            return false;
        }

        EnsureResources();
        UpdateTexture();

        // Lift is applied before the pull toward the viewer, so every corner starts at the same
        // height above the aim point.
        var point = new System.Numerics.Vector3(aim.x, aim.y + Lift, aim.z);
        var view = new System.Numerics.Vector3(head.x, head.y, head.z);

        // `forward` is the flat direction from the viewer to the aim point.
        var awayFromViewer = point - view;
        var forward = new System.Numerics.Vector3(awayFromViewer.X, 0f, awayFromViewer.Z);
        var forwardSquared = forward.LengthSquared();
        // When the viewer stands almost straight above the aim point the flat direction has no
        // length, so the quad falls back to facing +Z instead of dividing by nearly zero.
        forward = forwardSquared > 1E-6f ? forward / MathF.Sqrt(forwardSquared) : new System.Numerics.Vector3(0f, 0f, 1f);

        // Along `aside`, the quad's width: half the reticle to either side of the aim.
        var aside = new System.Numerics.Vector3(forward.Z, 0f, -forward.X);
        var half = 0.5f * Settings.ReticleSize.Value;
        var corners = _vertices!.AsSpan();
        // Corner order must match the triangle indices (0,1,2 and 0,2,3) and the UVs set in
        // EnsureResources, or the texture flips or a triangle faces away.
        corners[0] = Pulled(point - aside * half - forward * half, view);  // near left
        corners[1] = Pulled(point - aside * half + forward * half, view);  // far left
        corners[2] = Pulled(point + aside * half + forward * half, view);  // far right
        corners[3] = Pulled(point + aside * half - forward * half, view);  // near right
        // The mesh is handed the array again after the spans are written; the writes alone don't
        // update the mesh.
        _mesh!.vertices = _vertices;
        Visible = true;
        return true;
    }

    /// Draws the prepared quad, then, when a hidden alpha is set, its faint copy behind walls.
    public void Draw(CommandBuffer commands)
    {
        if (!Visible)
        {
            return;
        }

        commands.DrawMesh(_mesh, _identity, _material, 0, 0, null);
        var alpha = Settings.ReticleHiddenAlpha.Value;
        if (alpha <= 0f)
        {
            return;
        }

        // The hidden material's colour is only rewritten when the setting actually changes, not
        // every frame.
        if (MathF.Abs(alpha - _hiddenAlpha) > 0.0001f)
        {
            _hidden!.color = new Color(1f, 1f, 1f, alpha);
            _hiddenAlpha = alpha;
        }

        // This draws the same mesh a second time with the depth test reversed, so only the parts
        // behind geometry show, at the faint alpha.
        commands.DrawMesh(_mesh, _identity, _hidden, 0, 0, null);
    }

    public void Destroy()
    {
        if (_mesh != null)
        {
            UnityEngine.Object.Destroy(_mesh);
        }

        if (_material != null)
        {
            UnityEngine.Object.Destroy(_material);
        }

        if (_hidden != null)
        {
            UnityEngine.Object.Destroy(_hidden);
        }

        if (_fallback != null)
        {
            UnityEngine.Object.Destroy(_fallback);
        }

        // Every field is reset, including the cached alpha and the rescan time, so a later Prepare
        // rebuilds everything from scratch.
        _mesh = null;
        _material = null;
        _hidden = null;
        _hiddenAlpha = -1f;
        _fallback = null;
        _vertices = null;
        _source = null;
        _rescanAt = 0f;
        Visible = false;
    }

    /// <summary>
    /// Moves a point toward the head by 0.35, or by half the distance when closer. A point 0.5 away
    /// moves 0.25, so it never reaches or passes the viewer.
    /// </summary>
    private static Vector3 Pulled(System.Numerics.Vector3 p, System.Numerics.Vector3 head)
    {
        var toViewer = head - p;
        var distance = toViewer.Length();
        // At the head itself there is no direction to pull along, so the point is left where it
        // is.
        if (distance > 1E-3f)
        {
            p += toViewer * (MathF.Min(PullTowardViewer, 0.5f * distance) / distance);
        }

        return new Vector3(p.X, p.Y, p.Z);
    }

    private void EnsureResources()
    {
        // The mesh is created last, so its presence shows that every resource below already
        // exists.
        if (_mesh != null)
        {
            return;
        }

        _identity = Matrix4x4.identity;

        // Built on the default UI material; the second copy only draws where something is in front.
        _material = new Material(Canvas.GetDefaultCanvasMaterial()) { name = "VRisingVR_GroundCursor", hideFlags = HideFlags.HideAndDontSave };
        _material.SetColor("_TextureSampleAdd", default(Color));
        _material.SetFloat("_UIVertexColorAlwaysGammaSpace", 0f);
        _material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.LessEqual);
        _hidden = new Material(_material) { name = "VRisingVR_GroundCursorHidden", hideFlags = HideFlags.HideAndDontSave };
        _hidden.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Greater);

        _vertices = new Il2CppStructArray<Vector3>(4);
        var uvs = new Il2CppStructArray<Vector2>(4);
        var uv = uvs.AsSpan();
        // UVs run 0,0 / 0,1 / 1,1 / 1,0, matching near-left, far-left, far-right and near-right,
        // so the texture's top points away from the viewer.
        uv[1].y = 1f;
        uv[2].x = 1f;
        uv[2].y = 1f;
        uv[3].x = 1f;

        var colors = new Il2CppStructArray<Color32>(4);
        var vertexColors = colors.AsSpan();
        for (var vertex = 0; vertex < 4; vertex++)
        {
            vertexColors[vertex] = new Color32(255, 255, 255, 255);
        }

        var triangles = new Il2CppStructArray<int>(6);
        var indices = triangles.AsSpan();
        indices[0] = 0;
        indices[1] = 1;
        indices[2] = 2;
        indices[3] = 0;
        indices[4] = 2;
        indices[5] = 3;

        _mesh = new Mesh { name = "VRisingVR_GroundCursor", hideFlags = HideFlags.HideAndDontSave };
        _mesh.MarkDynamic();
        _mesh.vertices = _vertices;
        _mesh.uv = uvs;
        _mesh.colors32 = colors;
        _mesh.triangles = triangles;
    }

    private void UpdateTexture()
    {
        // The game's cursor data is looked up at most twice a second; while only the fallback is
        // shown, _source is still set, so it waits the same way.
        if (_source != null && Time.unscaledTime < _rescanAt)
        {
            return;
        }

        _rescanAt = Time.unscaledTime + 0.5f;
        var texture = FindGameCursorTexture() ?? Fallback();
        // Both materials are only touched when the texture actually changes.
        if (_source != null && texture == _source)
        {
            return;
        }

        _material!.mainTexture = texture;
        _hidden!.mainTexture = texture;
        _source = texture;
    }

    /// A drawn ring with a centre dot, used until the game's own cursor texture is found.
    private Texture2D Fallback()
    {
        if (_fallback != null)
        {
            return _fallback;
        }

        var pixels = new Color32[64 * 64];
        // 31.5 is the centre of a 64-pixel grid, so the ring and dot are symmetric about the
        // middle of the pixels.
        var middle = (64 - 1) / 2f;
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                var distance = MathF.Sqrt((x - middle) * (x - middle) + (y - middle) * (y - middle));
                var ring = distance is > 22f and < 29f;
                var dot = distance < 4f;
                pixels[y * 64 + x] = ring || dot
                    ? new Color32(255, 255, 255, 230)
                    : new Color32(0, 0, 0, 0);
            }
        }

        _fallback = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        _fallback.SetPixels32(pixels);
        _fallback.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return _fallback;
    }

    /// The game's default cursor texture, or null while it isn't available.
    private static Texture2D? FindGameCursorTexture()
    {
        // Reading game data can throw while it isn't loaded; any failure counts as no texture, and
        // the fallback is used.
        try
        {
            var datas = CursorController._CursorDatas;
            if (datas == null)
            {
                return null;
            }

            for (var i = 0; i < datas.Length; i++)
            {
                var data = datas[i];
                if (data != null && data.CursorType == CursorType.Default && data.Texture != null)
                {
                    return data.Texture;
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
