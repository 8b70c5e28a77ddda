using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Vector2 = System.Numerics.Vector2;

namespace VRisingVR;

// The V Rising HUD, rendered in VR as its own layer.
//
// A dedicated camera that culls nothing draws only the UI overlay into an offscreen target, and that
// target is shown on an overlay panel placed along the HUD anchor. For the overhead bars the overhead
// canvas can be moved to its own display for the draw: its bars are copied into an atlas handed to the
// game HUD and cut out of the target to transparency.
internal sealed class HudLayer
{
    /// <summary>
    /// Display index the overhead canvas is moved to while the HUD camera draws, so DrawUIOverlay
    /// on display 0 leaves it out; the overhead camera targets the same index.
    /// </summary>
    private const int OverheadDisplay = 7;
    /// <summary>
    /// The blank is smaller than the target, so cuts wider or taller than 1024x256 are tiled from
    /// it.
    /// </summary>
    private const int BlankWidth = 1024;
    private const int BlankHeight = 256;
    private const int AtlasWidth = 1024;
    private const int AtlasHeight = 1024;

    private readonly OverlayPanel _panel = new OverlayPanel("vrisingvr.hud", "V Rising HUD", opaque: false, sortOrder: 1);

    private GameObject _cameraObject;
    private Camera _camera;
    private HDAdditionalCameraData _cameraData;
    private CommandBuffer _commands;
    private Il2CppSystem.Action<ScriptableRenderContext, HDCamera> _callback;
    private RenderTexture _target;
    private IntPtr _targetNative;
    private bool _haveFrame;
    private bool _loggedFirstFrame;

    private Vector3 _smoothedDirection;
    private float _smoothedDistance;
    private bool _haveSmoothed;

    // Where the panel was last placed: the distance drives the width rescale, the origin tells a moved
    // anchor apart from one that merely changed direction or distance.
    private float _placedDistance;
    private Vector3 _placedOrigin;

    // Only the first render-callback failure is logged: the catch logs an Exception's string form,
    // which walks the managed stack trace and allocates -- per frame, on an error that never stops.
    private bool _callbackErrorLogged;

    private OverheadHudMode _overheadMode = OverheadHudMode.Keep;
    private GameHud _overheadSource;
    private bool _overheadFailed;
    private GameObject _overheadCameraObject;
    private Camera _overheadCamera;
    private RenderTexture _blank;
    private RenderTexture _atlas;
    private CommandBuffer _cutCommands;
    private readonly List<int> _packOrder = new List<int>();

    public bool Visible => _panel.Visible;

    public RenderTexture Target => _target;

    // How the overhead bars are handled from now on; after a failed attempt, or without a source HUD,
    // they stay in the VR HUD.
    public void SetOverhead(OverheadHudMode mode, GameHud source)
    {
        // A failure is sticky: once _overheadFailed is set, every later call forces Keep whatever
        // mode is asked for.
        _overheadMode = _overheadFailed || source == null ? OverheadHudMode.Keep : mode;
        _overheadSource = source;
        if (_overheadMode == OverheadHudMode.CutBars) EnsureOverheadResources();
    }

    public void RequestPlacement()
    {
        _panel.RequestPlacement();
        _haveSmoothed = false;
    }

    // Call once per frame, after the anchors have been updated. show=false hides the panel and stops the
    // offscreen rendering.
    public void Tick(bool show, HudAnchor anchor)
    {
        if (!show)
        {
            if (_panel.Visible) _panel.Hide();
            SetCameraEnabled(false);
            _haveFrame = false;
            _haveSmoothed = false;
            return;
        }

        if (!EnsureCamera()) return;
        if (!_panel.EnsureCreated(Settings.HudWidth.Value, true)) return;

        if (anchor.Valid)
        {
            // Snap when nothing has been placed yet or the anchor's origin has moved; otherwise glide the
            // direction and distance toward the anchor, never farther out than the anchor itself.
            if (_haveSmoothed && (_placedOrigin - anchor.Origin).sqrMagnitude > 1e-6f) _haveSmoothed = false;
            if (!_haveSmoothed)
            {
                _smoothedDirection = anchor.Direction;
                _smoothedDistance = anchor.Distance;
                _haveSmoothed = true;
            }
            else
            {
                // Frame-rate independent exponential smoothing: at 90 fps dt is about 0.011, so t
                // is about 0.065 of the gap per frame.
                float t = 1f - MathF.Exp(-6.0f * Time.unscaledDeltaTime);
                _smoothedDirection = (_smoothedDirection + (anchor.Direction - _smoothedDirection) * t).normalized;
                _smoothedDistance += (anchor.Distance - _smoothedDistance) * t;
                // The glided distance may lag outward but never sits beyond the anchor, so the
                // panel is never pushed behind what the anchor marks.
                _smoothedDistance = MathF.Min(_smoothedDistance, anchor.Distance);
            }
            _panel.PlaceAlong(anchor.Origin, _smoothedDirection, _smoothedDistance);
            _placedDistance = _smoothedDistance;
            _placedOrigin = anchor.Origin;
        }

        // Nothing placed yet: stay hidden.
        if (!_panel.Placed) return;

        // Keep the HUD apparently the same size whatever distance it is placed at.
        _panel.SetWidth(Settings.HudWidth.Value * _placedDistance / MathF.Max(Settings.HudDistance.Value, 0.05f));
        if (!_panel.Visible) _panel.Show();

        EnsureTarget();
        SetCameraEnabled(true);

        // _haveFrame is set by the render callback, so the texture is handed to the panel only
        // after a frame was actually drawn into the current target.
        if (_haveFrame)
        {
            _panel.SetTexture(_targetNative);
            _haveFrame = false;
            if (!_loggedFirstFrame)
            {
                _loggedFirstFrame = true;
                Plugin.Logger.LogInfo($"HUD layer receiving frames ({_target.width}x{_target.height}).");
            }
        }
    }

    public void Destroy()
    {
        _panel.Destroy();
        // The camera object is DontDestroyOnLoad, so its render hook is unsubscribed before it goes.
        if (_cameraData != null && _callback != null) _cameraData.customRender -= _callback;
        if (_cameraObject != null) UnityEngine.Object.Destroy(_cameraObject);
        if (_target != null)
        {
            _target.Release();
            UnityEngine.Object.Destroy(_target);
        }
        _commands?.Release();
        if (_overheadCameraObject != null) UnityEngine.Object.Destroy(_overheadCameraObject);
        if (_blank != null)
        {
            _blank.Release();
            UnityEngine.Object.Destroy(_blank);
        }
        if (_atlas != null)
        {
            _atlas.Release();
            UnityEngine.Object.Destroy(_atlas);
        }
        _cutCommands?.Release();
        _overheadCameraObject = null;
        _overheadCamera = null;
        _blank = null;
        _atlas = null;
        _cutCommands = null;
        _cameraObject = null;
        _camera = null;
        _cameraData = null;
        _callback = null;
        _commands = null;
        _target = null;
        _targetNative = IntPtr.Zero;
        _haveFrame = false;
        _loggedFirstFrame = false;
        _haveSmoothed = false;
    }

    private bool EnsureCamera()
    {
        if (_camera != null) return true;

        _cameraObject = new GameObject("VRisingVR_HudCamera");
        UnityEngine.Object.DontDestroyOnLoad(_cameraObject);
        _camera = _cameraObject.AddComponent<Camera>();
        _camera.enabled = false;
        // Culls every layer and draws no scene; the only content comes from the explicit UI
        // overlay draw in the custom render callback.
        _camera.cullingMask = 0;
        // No clear here: the callback clears the target itself to transparent.
        _camera.clearFlags = CameraClearFlags.Nothing;
        _camera.depth = -100f;
        _camera.eventMask = 0;
        _camera.targetDisplay = 0;

        _cameraData = _cameraObject.GetComponent<HDAdditionalCameraData>();
        if (_cameraData == null) _cameraData = _cameraObject.AddComponent<HDAdditionalCameraData>();
        _cameraData.volumeLayerMask = 0;
        _cameraData.hasPersistentHistory = true;
        _cameraData.antialiasing = HDAdditionalCameraData.AntialiasingMode.None;

        var settings = _cameraData.m_RenderingPathCustomFrameSettings;
        var mask = new FrameSettingsOverrideMask();
        FrameSettingsField[] off =
        {
            FrameSettingsField.Volumetrics,
            FrameSettingsField.ReprojectionForVolumetrics,
            FrameSettingsField.SSR,
            FrameSettingsField.SSGI,
            FrameSettingsField.Refraction,
            FrameSettingsField.Distortion,
            FrameSettingsField.Water,
            FrameSettingsField.MotionVectors,
            FrameSettingsField.Postprocess,
        };
        // Scene effects are switched off on this camera, which draws only UI and would otherwise
        // pay for or tint them.
        foreach (var field in off) VRRig.SetFrameSetting(ref settings, ref mask, field, false);
        _cameraData.m_RenderingPathCustomFrameSettings = settings;
        _cameraData.renderingPathCustomFrameSettingsOverrideMask = mask;
        _cameraData.customRenderingSettings = true;

        _commands = new CommandBuffer { name = "VRisingVR HUD" };
        // The delegate is kept in a field so the same instance can be removed from customRender in
        // Destroy.
        _callback = (Action<ScriptableRenderContext, HDCamera>)OnCustomRender;
        _cameraData.customRender += _callback;

        Plugin.Logger.LogInfo("HUD layer camera created.");
        return true;
    }

    private void SetCameraEnabled(bool enabled)
    {
        if (_camera != null && _camera.enabled != enabled) _camera.enabled = enabled;
    }

    private void EnsureTarget()
    {
        int width = Screen.width;
        int height = Screen.height;
        // The target follows the screen size, since the UI overlay is laid out for the screen
        // resolution; a resize or lost texture rebuilds it.
        if (_target != null && _target.IsCreated() && _target.width == width && _target.height == height) return;

        if (_target != null)
        {
            _target.Release();
            UnityEngine.Object.Destroy(_target);
        }

        // The clear is fully transparent, so translucent pixels carry their own alpha.
        _target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "VRisingVR_HUD",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        _target.Create();
        // The native pointer changes with every new texture, and _haveFrame is reset so a frame
        // from the old target is never shown.
        _targetNative = _target.GetNativeTexturePtr();
        _camera.targetTexture = _target;
        _haveFrame = false;
    }

    // Draws the UI overlay onto the HUD target. Unless the bars are kept, the overhead canvas is moved to
    // its own display for the draw, so it stays off the target; in atlas mode it is drawn through its own
    // camera first, its bars copied into the atlas and their rects cut out of the target.
    private void DrawOverlayUI(ScriptableRenderContext context)
    {
        var mode = _overheadMode;
        var hud = _overheadSource;
        var overhead = mode != OverheadHudMode.Keep && hud != null && hud.Refresh() ? hud.OverheadCanvas : null;
        // A canvas already off display 0 is left alone, since restoring it to 0 afterwards would
        // change where it belongs.
        if (overhead == null || overhead.targetDisplay != 0)
        {
            context.DrawUIOverlay(_camera);
            return;
        }

        bool useAtlas = mode == OverheadHudMode.CutBars
            && _overheadCamera != null
            && _blank != null && _blank.IsCreated()
            && _atlas != null && _atlas.IsCreated()
            && _cutCommands != null;
        bool moved = false;
        try
        {
            // Set before the try's work so that the finally restores display 0 whenever the move
            // happened, even if a draw throws.
            overhead.targetDisplay = OverheadDisplay;
            moved = true;
            if (useAtlas)
            {
                context.DrawUIOverlay(_overheadCamera);
                // Must run after the overhead camera's draw and before the HUD draw, which lands
                // on the target the cuts then clear.
                RecordCuts(hud);
                context.ExecuteCommandBuffer(_cutCommands);
                _cutCommands.Clear();
            }
            context.DrawUIOverlay(_camera);
            context.Submit();
        }
        catch (Exception e)
        {
            // From now on the bars stay in the VR HUD.
            _overheadFailed = true;
            _overheadMode = OverheadHudMode.Keep;
            Plugin.Logger.LogError($"HUD layer: handling the 2D overhead bars failed, so the VR HUD shows them again: {e}");
            // Rethrown so OnCustomRender skips setting _haveFrame for this frame; the Keep
            // fallback applies from the next frame.
            throw;
        }
        finally
        {
            if (moved)
            {
                try { overhead.targetDisplay = 0; }
                catch (Exception e) { Plugin.Logger.LogError($"HUD layer: moving the overhead canvas back failed: {e.Message}"); }
            }
        }
    }

    // Records into _cutCommands: the bars that lie fully on the target are shelf-packed into the atlas
    // (tallest first), skipping core bars that overlap another owner's core bar, with their atlas UVs
    // written back; then every bar and every atlas entry is cut out of the target by copying the blank
    // (transparent) texture over its rect.
    private void RecordCuts(GameHud hud)
    {
        var cuts = hud.Cuts;
        _cutCommands.Clear();
        var blank = new RenderTargetIdentifier(_blank);
        var atlasId = new RenderTargetIdentifier(_atlas);
        var targetId = new RenderTargetIdentifier(_target);
        _cutCommands.SetRenderTarget(blank);
        _cutCommands.ClearRenderTarget(true, true, Color.clear);
        _cutCommands.SetRenderTarget(atlasId);
        // The atlas keeps no depth; only its colour is cleared, so entries not rewritten this
        // frame read as transparent.
        _cutCommands.ClearRenderTarget(false, true, Color.clear);

        int w = _target.width;
        int h = _target.height;

        // Tallest first, so the shelf rows waste less space.
        _packOrder.Clear();
        for (int n = 0; n < cuts.Count; n++)
        {
            float height = cuts[n].Max.Y - cuts[n].Min.Y;
            int at = _packOrder.Count;
            while (at > 0 && cuts[_packOrder[at - 1]].Max.Y - cuts[_packOrder[at - 1]].Min.Y < height) at--;
            _packOrder.Insert(at, n);
        }

        int x = 0;
        int y = 0;
        int rowHeight = 0;
        foreach (int n in _packOrder)
        {
            var cut = cuts[n];
            cut.InAtlas = false;
            // Only cuts wholly inside the target go to the atlas; partly offscreen ones are still
            // clipped and cut below if they are bars.
            bool onTarget = cut.Min.X >= 0 && cut.Min.Y >= 0 && cut.Max.X <= w && cut.Max.Y <= h;
            int x0, y0, x1, y1;
            Bounds(cut, w, h, out x0, out y0, out x1, out y1);
            int cutWidth = x1 - x0;
            int cutHeight = y1 - y0;

            if (onTarget
                && !(cut.IsCore && OverlapsOtherCore(cuts, n))
                && cutWidth > 0 && cutHeight > 0 && cutWidth <= AtlasWidth)
            {
                // A new shelf starts below the tallest entry of the current row; the 2-pixel gap
                // keeps sampling from bleeding between entries.
                if (x + cutWidth > AtlasWidth) { x = 0; y += rowHeight + 2; rowHeight = 0; }
                // Entries that no longer fit vertically are skipped with InAtlas left false, so
                // the HUD does not show them from the atlas.
                if (y + cutHeight <= AtlasHeight)
                {
                    _cutCommands.CopyTexture(targetId, 0, 0, x0, y0, cutWidth, cutHeight, atlasId, 0, 0, x, y);
                    // UVs map the cut's corners from target pixels to atlas pixels by the copy
                    // offset, then to 0..1. A corner at (300, 40) copied from x0,y0 = (290, 30) to
                    // (0, 0) gives (10, 10) / 1024.
                    var offset = new Vector2(x - x0, y - y0);
                    var size = new Vector2(AtlasWidth, AtlasHeight);
                    cut.UV0 = (cut.Q0 + offset) / size;
                    cut.UV1 = (cut.Q1 + offset) / size;
                    cut.UV2 = (cut.Q2 + offset) / size;
                    cut.UV3 = (cut.Q3 + offset) / size;
                    cut.InAtlas = true;
                    x += cutWidth + 2;
                    rowHeight = Math.Max(rowHeight, cutHeight);
                }
            }
            // Cut is a value type, so the edited copy is written back.
            cuts[n] = cut;
        }
        hud.Atlas = _atlas;
        hud.AtlasFrame = Time.frameCount;

        foreach (var c in cuts)
        {
            // Non-bar cuts are cleared only when the atlas holds them, so they are not lost from
            // both views.
            if (!c.IsBar && !c.InAtlas) continue;
            int x0, y0, x1, y1;
            Bounds(c, w, h, out x0, out y0, out x1, out y1);
            // The blank covers at most 1024x256 per copy; a 1500x300 rect takes four copies, the
            // last ones trimmed to the rest.
            for (int sy = y0; sy < y1; sy += BlankHeight)
                for (int sx = x0; sx < x1; sx += BlankWidth)
                {
                    int cw = Math.Min(BlankWidth, x1 - sx);
                    int ch = Math.Min(BlankHeight, y1 - sy);
                    _cutCommands.CopyTexture(blank, 0, 0, 0, 0, cw, ch, targetId, 0, 0, sx, sy);
                }
        }
        // Leaves the target bound for the HUD overlay draw that follows.
        _cutCommands.SetRenderTarget(targetId);
    }

    // A cut tile's clipped pixel range on the target.
    private static void Bounds(GameHud.Cut c, int w, int h, out int x0, out int y0, out int x1, out int y1)
    {
        // Floor and ceiling round outward so partly covered pixels are included, then clamp to the
        // target.
        x0 = Math.Max(0, (int)MathF.Floor(c.Min.X));
        y0 = Math.Max(0, (int)MathF.Floor(c.Min.Y));
        x1 = Math.Min(w, (int)MathF.Ceiling(c.Max.X));
        y1 = Math.Min(h, (int)MathF.Ceiling(c.Max.Y));
    }

    // Whether a core bar intersects a core bar of another owner.
    private static bool OverlapsOtherCore(List<GameHud.Cut> cuts, int index)
    {
        var c = cuts[index];
        for (int o = 0; o < cuts.Count; o++)
        {
            var other = cuts[o];
            if (o == index || !other.IsCore || other.Owner == c.Owner) continue;
            if (GameHud.Intersects(in c, in other)) return true;
        }
        return false;
    }

    // The overhead display's camera, the blank and atlas textures and the cut-out command buffer.
    private void EnsureOverheadResources()
    {
        if (_overheadCamera == null)
        {
            _overheadCameraObject = new GameObject("VRisingVR_OverheadHudCamera");
            UnityEngine.Object.DontDestroyOnLoad(_overheadCameraObject);
            _overheadCamera = _overheadCameraObject.AddComponent<Camera>();
            // Its display is the same one the overhead canvas is moved to, so its overlay draw
            // picks up only that canvas.
            _overheadCamera.enabled = false; // only drawn through DrawOverlayUI's explicit overlay call
            _overheadCamera.cullingMask = 0;
            _overheadCamera.eventMask = 0;
            _overheadCamera.targetDisplay = OverheadDisplay;
        }
        if (_blank == null || !_blank.IsCreated())
        {
            if (_blank != null) { _blank.Release(); UnityEngine.Object.Destroy(_blank); }
            _blank = new RenderTexture(BlankWidth, BlankHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "VRisingVR_HudBlank", hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            _blank.Create();
        }
        if (_atlas == null || !_atlas.IsCreated())
        {
            if (_atlas != null) { _atlas.Release(); UnityEngine.Object.Destroy(_atlas); }
            _atlas = new RenderTexture(AtlasWidth, AtlasHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "VRisingVR_BarAtlas", hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            _atlas.Create();
        }
        _cutCommands ??= new CommandBuffer { name = "VRisingVR HUD cut-outs" };
    }

    // HDRP custom-render callback: clear our target and draw the UI overlay into it. Exceptions are caught
    // here so none escapes into the engine; only the first is logged.
    private void OnCustomRender(ScriptableRenderContext context, HDCamera hdCamera)
    {
        try
        {
            if (_target == null || _camera == null) return;

            _commands.Clear();
            _commands.SetRenderTarget(new RenderTargetIdentifier(_target));
            _commands.ClearRenderTarget(true, true, Color.clear);
            context.ExecuteCommandBuffer(_commands);
            _commands.Clear();

            DrawOverlayUI(context);

            _haveFrame = true;
        }
        catch (Exception e)
        {
            if (!_callbackErrorLogged)
            {
                _callbackErrorLogged = true;
                // Only the first failure is logged, so a fault that repeats each frame does not
                // flood the log.
                Plugin.Logger.LogError($"HUD layer render failed: {e}");
            }
        }
    }
}
