// Stand-in for Unity's Camera: its settings, the view and projection matrices worked out from the
// transform and the lens unless set by hand, the pixel size of its target, Camera.main, and the plain
// render (a clear of its target) the host's render loop asks of it. Also CameraClearFlags,
// StereoTargetEyeMask and LayerMask.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

public struct LayerMask
{
    public int value { get; set; }

    public static implicit operator LayerMask(int mask) => new() { value = mask };
    public static implicit operator int(LayerMask mask) => mask.value;
    public override string ToString() => value.ToString();
}

public sealed class Camera : Behaviour
{
    private float? _aspect;
    private Matrix4x4? _projection, _worldToCamera;

    public int cullingMask { get; set; } = -1;
    public int eventMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new(0.19215687f, 0.3019608f, 0.4745098f, 0f);
    public float depth { get; set; }
    public int targetDisplay { get; set; }
    public RenderTexture targetTexture { get; set; }
    public Rect rect { get; set; } = new(0f, 0f, 1f, 1f);
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public float fieldOfView { get; set; } = 60f;
    public bool useOcclusionCulling { get; set; } = true;
    public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
    public bool allowDynamicResolution { get; set; }

    // The target's size (the screen when there is no target texture) times the viewport rect.
    public int pixelWidth => Mathf.RoundToInt((targetTexture != null ? targetTexture.width : Screen.width) * rect.width);
    public int pixelHeight => Mathf.RoundToInt((targetTexture != null ? targetTexture.height : Screen.height) * rect.height);

    public float aspect
    {
        get => _aspect ?? (float)pixelWidth / Mathf.Max(pixelHeight, 1);
        set => _aspect = value;
    }

    public Matrix4x4 projectionMatrix
    {
        get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        set => _projection = value;
    }

    // Unity's view space looks down -Z: the inverse of the unscaled pose with the Z row negated.
    public Matrix4x4 worldToCameraMatrix
    {
        get
        {
            if (_worldToCamera.HasValue) return _worldToCamera.Value;
            var m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
            return m;
        }
        set => _worldToCamera = value;
    }

    public void ResetWorldToCameraMatrix() => _worldToCamera = null;

    // No culling matrix is kept: nothing is culled.
    public void ResetCullingMatrix() { }

    // The first enabled camera on an active object tagged "MainCamera".
    public static Camera main
    {
        get
        {
            foreach (var go in GameObject.All)
            {
                if (go.tag != "MainCamera" || !go.activeInHierarchy) continue;
                var cam = go.GetComponent<Camera>();
                if (cam != null && cam.enabled) return cam;
            }
            return null;
        }
    }

    // Every setting, the target and the pose, as Unity's CopyFrom (the enabled state stays).
    public void CopyFrom(Camera other)
    {
        cullingMask = other.cullingMask;
        eventMask = other.eventMask;
        clearFlags = other.clearFlags;
        backgroundColor = other.backgroundColor;
        depth = other.depth;
        targetDisplay = other.targetDisplay;
        targetTexture = other.targetTexture;
        rect = other.rect;
        nearClipPlane = other.nearClipPlane;
        farClipPlane = other.farClipPlane;
        fieldOfView = other.fieldOfView;
        useOcclusionCulling = other.useOcclusionCulling;
        stereoTargetEye = other.stereoTargetEye;
        allowDynamicResolution = other.allowDynamicResolution;
        _aspect = other._aspect;
        _projection = other._projection;
        _worldToCamera = other._worldToCamera;
        gameObject.layer = other.gameObject.layer;
        transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
    }

    // Where the camera draws: its texture, else the window (only display 0 is shown; others draw nowhere).
    internal RenderTexture Target => targetTexture != null ? targetTexture : targetDisplay == 0 ? RenderTexture.GetScreenBuffer() : null;

    // The cameras the frame renders, by depth (stable for equal depths).
    internal static List<Camera> Rendered()
    {
        var cams = new List<Camera>();
        foreach (var go in GameObject.All)
            foreach (var c in go.Components)
                if (c is Camera cam && cam != null && cam.isActiveAndEnabled && (cam.targetTexture != null || cam.targetDisplay == 0))
                    cams.Add(cam);
        return cams.OrderBy(c => c.depth).ToList();
    }

    // A render with no custom pass: the clear its flags ask for, over its viewport.
    internal void PlainRender()
    {
        var target = Target;
        Host.Engine.Record(new Host.DrawEntry { Kind = "render", Target = target.name, Camera = name, Detail = clearFlags.ToString() });
        if (clearFlags is CameraClearFlags.Skybox or CameraClearFlags.SolidColor)
        {
            var r = rect;
            Rendering.RenderOps.Fill(target, backgroundColor, Mathf.RoundToInt(r.x * target.width), Mathf.RoundToInt(r.y * target.height), pixelWidth, pixelHeight);
        }
    }
}
