using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using Valve.VR;
using Rect = UnityEngine.Rect;

namespace VRisingVR;

/// <summary>
/// A flat coloured rectangle lying in the world below the eyes, drawn into both eye images. It is placed
/// relative to the recentered pose by the DeskWindow settings; moving it with the move key anchors it in
/// tracking space until the placement is forgotten.
/// </summary>
internal sealed class DeskWindow
{
    private const float NearClip = 0.02f;
    private const float FarClip = 10f;
    /// <summary>
    /// Example: with a look-down angle of 30 the window opens at 30 degrees down and closes only
    /// above 26, so it does not flicker near the limit.
    /// </summary>
    private const float Hysteresis = 4f; // close again once the head looks this much less far down
    /// <summary>
    /// A jump larger than this in either axis resets the reference position without moving the
    /// window.
    /// </summary>
    private const int MaxCursorStep = 300; // a larger jump of the cursor is taken for warping, not dragging
    private const int MaxSamples = 4096; // head pitch samples kept between two stats reports

    private Mesh _mesh;
    private Material _material;
    private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _vertices;
    private Matrix4x4 _identity;
    private CommandBuffer _commands;

    /// <summary>
    /// An enum value no setting can hold, so the first UpdateColor call always sets the material
    /// colour.
    /// </summary>
    private ChromaKeyColor _appliedColor = (ChromaKeyColor)(-1);

    private bool _latched;
    private DeskWindowMode _latchMode;
    private bool _anchored;
    private HmdMatrix34_t _anchor;
    private readonly List<float> _pitchHidden = new();
    private readonly List<float> _pitchShown = new();
    private float _boardPitch = float.NaN; // the last overhead bar board measured, degrees below level

    // DeskMoveKey while held: the Desk window nudges itself by mouse movement.
    private bool _moving;
    private float _moveForward;
    private float _moveRight;
    private float _moveYaw;
    private int _cursorX;
    private int _cursorY;
    private bool _lookingDown;
    private bool _visible;
    private bool _heldOpen;
    private bool _drawn;
    private bool _failed;

    public bool Visible => _visible;

    /// <summary>True while the window is shown because the key is held in Hold mode or the move key is down.</summary>
    public bool HeldOpen => _visible && _heldOpen;

    public static string KeyName => Hotkeys.DisplayName(Settings.DeskKey.Value);

    public static string MoveKeyName => Hotkeys.DisplayName(Settings.DeskMoveKey.Value);

    public static string Describe() =>
        $"Desk window: {Settings.DeskMode.Value} mode ({KeyName}; {MoveKeyName} and the mouse move it), " +
        $"{Settings.DeskColor.Value}, {Settings.DeskWidth.Value:0.00} x {Settings.DeskDepth.Value:0.00} m, " +
        $"{Settings.DeskForward.Value:0.00} m ahead, {Settings.DeskRight.Value:0.00} m right and " +
        $"{Settings.DeskBelowEyes.Value:0.00} m below the recentered eyes, turned {Settings.DeskYaw.Value:0} degrees.";

    /// <summary>
    /// Decides whether the window is shown this frame from the mode, the keys, the head's pitch and the
    /// panel, applies mouse moves, samples the head pitch while in the world and updates the mesh.
    /// </summary>
    public void Update(bool havePose, HmdMatrix34_t head, HmdMatrix34_t recenter,
        bool keyHeld, bool moveHeld, bool panelOpen, bool inWorld)
    {
        _visible = false;
        _heldOpen = false;
        if (_failed || !havePose) return;

        try
        {
            var mode = Settings.DeskMode.Value;
            // Switching modes clears the latch, so a key press latched in one mode does not carry
            // into the next.
            if (mode != _latchMode)
            {
                _latched = false;
                _latchMode = mode;
            }
            if (mode == DeskWindowMode.Off) return;

            var pitch = PitchDown(head);
            var limit = Settings.DeskLookDownAngle.Value;
            // The open threshold moves down by the hysteresis amount once the head is already
            // looking down.
            _lookingDown = pitch >= (_lookingDown ? limit - Hysteresis : limit);

            var wanted = mode switch
            {
                DeskWindowMode.Hold => keyHeld,
                DeskWindowMode.Toggle => _latched,
                DeskWindowMode.LookDown => !_latched && _lookingDown,
                DeskWindowMode.Always => !_latched,
                _ => false
            };
            _heldOpen = moveHeld || (mode == DeskWindowMode.Hold && keyHeld);
            // Holding the move key or having the panel open shows the window in every mode except
            // Off.
            wanted |= moveHeld || panelOpen;

            // The move key changes the placement while held; releasing it saves the placement.
            Move(moveHeld, recenter);

            // Pitch is sampled every frame in the world, shown or not, so the stats compare both
            // cases; each list stops growing at MaxSamples.
            if (inWorld) Sample(wanted ? _pitchShown : _pitchHidden, pitch);
            if (!wanted) return;

            EnsureResources();
            UpdateColor();
            // While the move key is held the live values are used, so the window follows the mouse
            // before the settings are saved on release.
            UpdateCorners(_anchored ? _anchor : recenter,
                _moving ? _moveForward : Settings.DeskForward.Value,
                _moving ? _moveRight : Settings.DeskRight.Value,
                _moving ? _moveYaw : Settings.DeskYaw.Value);
            _visible = true;
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>Toggles the latch (Toggle and LookDown modes); Always inverts it until pressed again, Hold ignores the key. The message goes to the popup.</summary>
    public string OnKeyPressed()
    {
        var mode = Settings.DeskMode.Value;
        if (mode == DeskWindowMode.Hold) return null;
        if (mode == DeskWindowMode.Off) return "Desk window is off (DeskWindow.Mode in the settings)";
        _latched = !_latched;
        // Toggle shows the window when latched; LookDown and Always show it when not latched.
        var shown = mode == DeskWindowMode.Toggle ? _latched : !_latched;
        return !shown ? "Desk window off" :
            mode == DeskWindowMode.LookDown ? "Desk window on (look down)" : "Desk window on";
    }

    /// <summary>
    /// Follows the mouse while the move key is held, against a snapshot of the placement and the mouse,
    /// and saves what it was moved to when the key comes up.
    /// </summary>
    private void Move(bool moveHeld, HmdMatrix34_t recenter)
    {
        if (!moveHeld)
        {
            if (_moving)
            {
                _moving = false;
                Settings.DeskForward.Value = _moveForward;
                Settings.DeskRight.Value = _moveRight;
                Settings.DeskYaw.Value = _moveYaw;
                Plugin.Logger.LogInfo(
                    $"Desk window moved to {Settings.DeskForward.Value:0.00} m ahead, {Settings.DeskRight.Value:0.00} m right, " +
                    $"turned {Settings.DeskYaw.Value:0} degrees.");
            }
            return;
        }
        // Without a cursor position nothing is updated this frame, and a move that has not begun
        // yet does not start.
        if (!Hotkeys.TryGetCursor(out var x, out var y)) return;

        if (!_moving)
        {
            // The first move pins the window to the current recentered pose; later recenters leave
            // it in place until ForgetPlacement is called.
            if (!_anchored) { _anchor = recenter; _anchored = true; }
            _moveForward = Settings.DeskForward.Value;
            _moveRight = Settings.DeskRight.Value;
            _moveYaw = Settings.DeskYaw.Value;
            _cursorX = x;
            _cursorY = y;
            _moving = true;
        }
        var dx = x - _cursorX;
        var dy = y - _cursorY;
        _cursorX = x;
        _cursorY = y;
        if (Math.Abs(dx) <= MaxCursorStep && Math.Abs(dy) <= MaxCursorStep)
        {
            var metersPerPixel = Settings.DeskMoveSpeed.Value / 1000f;
            _moveRight = Clamp(Settings.DeskRight, _moveRight + dx * metersPerPixel);
            // The screen y grows downward, so dragging the mouse up moves the window farther
            // ahead.
            _moveForward = Clamp(Settings.DeskForward, _moveForward - dy * metersPerPixel);
        }
        var notches = Hotkeys.WheelNotches();
        if (notches != 0f)
        {
            var yaw = _moveYaw + notches * Settings.DeskRotateStep.Value;
            // Wraps the yaw into [-180, 180). Example: 170 plus a 30 step gives 200, which becomes
            // -160.
            _moveYaw = yaw - 360f * MathF.Floor((yaw + 180f) / 360f);
        }
    }

    /// <summary>Keeps a moved placement within the entry's acceptable range, if it has one.</summary>
    private static float Clamp(ConfigEntry<float> entry, float value)
    {
        if (entry.Description.AcceptableValues is not { } range) return value;
        return (float)range.Clamp(value);
    }

    /// <summary>Drops the anchor; the window follows the recentered pose again until it is moved.</summary>
    public void ForgetPlacement() => _anchored = false;

    /// <summary>Adds the window to both eye images while it is shown.</summary>
    public void Render(ScriptableRenderContext context, bool haveContext,
        RenderTexture[] eyes, CVRSystem hmd, HmdMatrix34_t head)
    {
        // This relies on eyes holding at least two entries.
        if (!_visible || _failed || hmd is null || eyes[0] == null || eyes[1] == null) return;
        try
        {
            _commands ??= new CommandBuffer { name = "VRisingVR desk window" };
            _commands.Clear();
            for (var index = 0; index < 2; index++)
            {
                var eye = index == 0 ? EVREye.Eye_Left : EVREye.Eye_Right;
                _commands.SetRenderTarget(new RenderTargetIdentifier(eyes[index]));
                _commands.SetViewProjectionMatrices(VRMath.TrackingView(head, hmd.GetEyeToHeadTransform(eye)),
                    VRMath.Projection(hmd, eye, NearClip, FarClip));
                _commands.DrawMesh(_mesh, _identity, _material, 0, 0, null);
            }
            if (haveContext)
            {
                // Inside a render context the buffer is executed and submitted there; otherwise it
                // runs at once through Graphics.
                context.ExecuteCommandBuffer(_commands);
                context.Submit();
            }
            else
            {
                Graphics.ExecuteCommandBuffer(_commands);
            }
            _commands.Clear();
            _drawn = true;
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Reports whether the window was drawn since the last call and clears the flag, so each draw
    /// is counted only once.
    /// </summary>
    public bool TakeDrawn()
    {
        var drawn = _drawn;
        _drawn = false;
        return drawn;
    }

    /// <summary>Remembers the pitch of the overhead bars' board while the HUD is anchored toward the character's feet.</summary>
    public void NoteBoard(HudAnchor anchor)
    {
        if (anchor.Valid && Settings.HudAnchorMode.Value == HudAnchorMode.Feet)
        {
            // The pitch below level is taken from the downward part of the board direction, plus
            // the configured HUD pitch offset.
            _boardPitch = MathF.Asin(Math.Clamp(-anchor.Direction.y, -1f, 1f)) * Mathf.Rad2Deg + Settings.HudPitchOffset.Value;
        }
    }

    public string CaptureInfo()
    {
        var info = $"desk window: visible {_visible}, anchored {_anchored} (moved with MoveKey), moving {_moving}, failed {_failed}. {Describe()}";
        if (_vertices is not null)
        {
            var corners = _vertices.AsSpan();
            info += "\ndesk window corners (tracking m, near left / far left / far right / near right):";
            for (var i = 0; i < 4; i++)
            {
                info += $" ({corners[i].x:F3}, {corners[i].y:F3}, {corners[i].z:F3})";
            }
        }
        return info;
    }

    /// <summary>For the log: how often the window was shown and which pitches the head was holding, as percentiles; clears the samples.</summary>
    public string TakeStats()
    {
        // Percentiles sorts the lists in place; that is allowed because both are cleared at the
        // end of this method.
        var total = _pitchHidden.Count + _pitchShown.Count;
        if (total == 0) return null;
        var summary = $"desk window shown {100f * _pitchShown.Count / total:F0}%, head pitch hidden {Percentiles(_pitchHidden)}";
        if (_pitchShown.Count > 0) summary += $", shown {Percentiles(_pitchShown)}";
        if (!float.IsNaN(_boardPitch)) summary += $", board {_boardPitch:F0} deg down";
        _pitchHidden.Clear();
        _pitchShown.Clear();
        return summary;
    }

    public void Destroy()
    {
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _commands?.Release();
        _mesh = null;
        _material = null;
        _commands = null;
        _vertices = null;
        _appliedColor = (ChromaKeyColor)(-1);
        _latched = false;
        _anchored = false;
        _failed = false;
        _moving = false;
        _lookingDown = false;
        _visible = false;
        _drawn = false;
        _pitchHidden.Clear();
        _pitchShown.Clear();
        _boardPitch = float.NaN;
    }

    private void Fail(Exception e)
    {
        _failed = true;
        _visible = false;
        Plugin.Logger.LogError($"Desk window disabled after an error: {e}");
    }

    /// <summary>
    /// Degrees below level: the sine of the pitch is read from the pose matrix, clamped so asin
    /// never gets NaN from rounding.
    /// </summary>
    private static float PitchDown(HmdMatrix34_t pose) =>
        MathF.Asin(Math.Clamp(pose.m6, -1f, 1f)) * Mathf.Rad2Deg;

    /// <summary>The view's heading on the floor as a unit vector; straight down lacks one and falls back to (0, -1).</summary>
    private static void Heading(HmdMatrix34_t pose, out float fx, out float fz)
    {
        // The view looks along the negative third column; y is dropped to keep only the heading on
        // the floor.
        fx = -pose.m2;
        fz = -pose.m10;
        var length = MathF.Sqrt(fx * fx + fz * fz);
        if (length < 0.001f)
        {
            fx = 0f;
            fz = -1f;
            return;
        }
        fx /= length;
        fz /= length;
    }

    private void UpdateCorners(HmdMatrix34_t anchor, float forward, float right, float yawDegrees)
    {
        Heading(anchor, out var fx, out var fz);
        // Turns the forward direction a quarter turn on the floor. Example: forward (0, -1) gives
        // right (1, 0).
        var rx = -fz; // the view's right, matching Forward and Right
        var rz = fx;

        // Forward and Right move the centre along the heading before yaw is applied, so yaw spins
        // the panel about its own centre.
        var cx = anchor.m3 + fx * forward + rx * right;
        var cy = anchor.m7 - Settings.DeskBelowEyes.Value;
        var cz = anchor.m11 + fz * forward + rz * right;

        // Yaw turns the default facing about the vertical axis.
        var radians = yawDegrees * Mathf.Deg2Rad;
        var cosY = MathF.Cos(radians);
        var sinY = MathF.Sin(radians);
        var turnedForwardX = fx * cosY + rx * sinY;
        var turnedForwardZ = fz * cosY + rz * sinY;
        fx = turnedForwardX;
        fz = turnedForwardZ;
        // The right vector is derived again from the turned forward, so the two stay at right
        // angles.
        rx = -fz;
        rz = fx;

        var halfWidth = 0.5f * Settings.DeskWidth.Value;
        var halfDepth = 0.5f * Settings.DeskDepth.Value;
        var corners = _vertices.AsSpan();
        // The corner order is near left, far left, far right, near right, which the index list in
        // EnsureResources and the capture text both rely on.
        Set(ref corners[0], cx - rx * halfWidth - fx * halfDepth, cy, cz - rz * halfWidth - fz * halfDepth);
        Set(ref corners[1], cx - rx * halfWidth + fx * halfDepth, cy, cz - rz * halfWidth + fz * halfDepth);
        Set(ref corners[2], cx + rx * halfWidth + fx * halfDepth, cy, cz + rz * halfWidth + fz * halfDepth);
        Set(ref corners[3], cx + rx * halfWidth - fx * halfDepth, cy, cz + rz * halfWidth - fz * halfDepth);
        _mesh.vertices = _vertices;
    }

    private static void Set(ref Vector3 v, float x, float y, float z)
    {
        v.x = x;
        v.y = y;
        v.z = z;
    }

    private void UpdateColor()
    {
        var color = Settings.DeskColor.Value;
        if (color == _appliedColor) return;
        _material.color = new Color(
            color is ChromaKeyColor.Red or ChromaKeyColor.Magenta ? 1f : 0f,
            color is ChromaKeyColor.Green or ChromaKeyColor.Cyan ? 1f : 0f,
            color is ChromaKeyColor.Blue or ChromaKeyColor.Magenta or ChromaKeyColor.Cyan ? 1f : 0f,
            1f);
        _appliedColor = color;
    }

    private static void Sample(List<float> samples, float value)
    {
        if (samples.Count < MaxSamples) samples.Add(value);
    }

    private static string Percentiles(List<float> samples)
    {
        if (samples.Count == 0) return "-";
        samples.Sort();
        // Nearest-rank lookup. Example: with 11 samples, p90 reads index 9.
        float At(float p) => samples[(int)MathF.Round(p * (samples.Count - 1))];
        return $"p10 {At(0.1f):F0} p50 {At(0.5f):F0} p90 {At(0.9f):F0} deg";
    }

    private void EnsureResources()
    {
        // The mesh acts as the marker that all resources exist; they are built only once until
        // Destroy sets it to null.
        if (_mesh != null) return;
        _identity = Matrix4x4.identity;
        _material = new Material(Canvas.GetDefaultCanvasMaterial()) { name = "VRisingVR_DeskWindow", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _material.mainTexture = Texture2D.whiteTexture;
        _material.SetColor("_TextureSampleAdd", new Color(0f, 0f, 0f, 0f));
        _material.SetFloat("_UIVertexColorAlwaysGammaSpace", 0f);
        // This makes the panel draw over the eye images without any depth test.
        _material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always); // drawn regardless of depth
        _appliedColor = (ChromaKeyColor)(-1);

        // Vertex positions are filled in by UpdateCorners each frame; the mesh is marked dynamic
        // for that.
        _vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4L);
        var uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(4L);
        uv.AsSpan()[1].y = 1f;
        uv.AsSpan()[2].x = 1f;
        uv.AsSpan()[2].y = 1f;
        uv.AsSpan()[3].x = 1f;
        var vertexColors = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(4L);
        var opaque = vertexColors.AsSpan();
        for (var i = 0; i < 4; i++) opaque[i] = new Color32(255, 255, 255, 255);
        var triangles = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(6L);
        var indices = triangles.AsSpan();
        // Two triangles, 0-1-2 and 0-2-3, cover the quad in the corner order UpdateCorners writes.
        indices[0] = 0; indices[1] = 1; indices[2] = 2; indices[3] = 0; indices[4] = 2; indices[5] = 3;
        _mesh = new Mesh { name = "VRisingVR_DeskWindow", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _mesh.MarkDynamic();
        _mesh.vertices = _vertices;
        _mesh.uv = uv;
        _mesh.colors32 = vertexColors;
        _mesh.triangles = triangles;
    }
}
