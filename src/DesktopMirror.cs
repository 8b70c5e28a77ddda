using System;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Valve.VR;

namespace VRisingVR;

/// <summary>
/// The desktop window's picture while VR runs, drawn through the game camera's custom render: the left eye
/// letterboxed into the window, followed by the UI overlay. The overhead and floating text canvases are
/// moved to another display while the overlay draws, so they are left out of the desktop picture.
/// </summary>
internal sealed class DesktopMirror
{
    // The display the game's canvases are moved to while the UI overlay is drawn.
    private const int HiddenDisplay = 7;

    private HDAdditionalCameraData _attached;
    private Camera _camera;
    private Il2CppSystem.Action<ScriptableRenderContext, HDCamera> _callback;
    private CommandBuffer _commands;
    private RenderTexture _source;
    private GameHud _hud;
    private bool _failed;
    private bool _loggedFirst;
    private bool _errorLogged;

    public bool Active => _attached != null;

    /// <summary>Attaches to the game's camera while wanted and keeps the eye texture and HUD to draw; detaches otherwise.</summary>
    public void Tick(bool want, Camera game, RenderTexture eye, GameHud hud)
    {
        if (!want || _failed || game == null || eye == null)
        {
            Detach();
            return;
        }
        _source = eye;
        _hud = hud;
        // Already hooked into this same camera: only the source texture and HUD are refreshed and
        // nothing is attached again.
        if (_attached != null && _camera == game) return;
        Detach();

        try
        {
            var data = game.GetComponent<HDAdditionalCameraData>();
            if (data == null) return;
            // The command buffer and delegate are created once and reused across attaches, so the
            // same delegate instance can be removed from customRender later.
            _commands ??= new CommandBuffer { name = "VRisingVR desktop mirror" };
            _callback ??= new Action<ScriptableRenderContext, HDCamera>(OnCustomRender);
            data.customRender += _callback;
            _attached = data;
            _camera = game;
            Plugin.Logger.LogInfo("Desktop view: showing the left eye; the game's own desktop render is skipped while VR runs.");
        }
        catch (Exception e)
        {
            // After one failed attach the mirror stays off for good, because Tick detaches at once
            // while the flag is set and Destroy does not clear it.
            _failed = true;
            Plugin.Logger.LogError($"Desktop mirror disabled (the desktop renders normally): {e.Message}");
        }
    }

    public void Detach()
    {
        // Without an attachment there is nothing to remove, and the log line below is not
        // repeated.
        if (_attached == null) return;
        try
        {
            if (_attached != null && _callback != null) _attached.customRender -= _callback;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Removing the desktop mirror failed: {e.Message}");
        }
        _attached = null;
        _camera = null;
        Plugin.Logger.LogInfo("Desktop view: the game renders it again.");
    }

    public void Destroy()
    {
        Detach();
        _commands?.Release();
        _commands = null;
        _callback = null;
        _source = null;
        _hud = null;
    }

    /// <summary>
    /// Draws the UI overlay into the window, with the overhead and floating text canvases moved to the
    /// hidden display while it draws and put back afterwards.
    /// </summary>
    private void DrawUI(ScriptableRenderContext context, Camera camera)
    {
        // The overhead canvas is used only when Refresh reports success; the floating text canvas
        // is read without that check.
        var overhead = _hud != null && _hud.Refresh() ? _hud.OverheadCanvas : null;
        var sct = _hud?.SctCanvas;
        var movedOverhead = false;
        var movedSct = false;

        try
        {
            // A canvas is moved only when it sits on display 0, and only what was moved here is
            // put back, so a canvas already elsewhere keeps its display.
            if (overhead != null && overhead.targetDisplay == 0) { overhead.targetDisplay = HiddenDisplay; movedOverhead = true; }
            if (sct != null && sct.targetDisplay == 0) { sct.targetDisplay = HiddenDisplay; movedSct = true; }

            context.DrawUIOverlay(camera);

            // The overlay is submitted while the canvases are still moved; the finally block then
            // restores them to display 0 even when drawing throws.
            if (movedOverhead | movedSct) context.Submit();
        }
        finally
        {
            if (movedOverhead) overhead.targetDisplay = 0;
            if (movedSct) sct.targetDisplay = 0;
        }
    }

    private void OnCustomRender(ScriptableRenderContext context, HDCamera hdCamera)
    {
        try
        {
            var camera = hdCamera.camera;
            context.SetupCameraProperties(camera, false);
            _commands.Clear();
            var window = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
            _commands.SetRenderTarget(window);
            _commands.ClearRenderTarget(true, true, Color.black);
            if (_source != null && _source.IsCreated())
            {
                // Fits the eye image to the window's width and shrinks it vertically. Example: an
                // eye of 1 : 1 in a 16 : 9 window gives scale 0.5625, with bars of about 0.22 at
                // top and bottom.
                var windowAspect = (float)Mathf.Max(camera.pixelWidth, 1) / Mathf.Max(camera.pixelHeight, 1);
                var texAspect = (float)_source.width / Mathf.Max(_source.height, 1);
                // Clamp01 keeps the scale at 1 or below, so an eye image wider than the window
                // fills the full height and is never stretched past it.
                var scale = Mathf.Clamp01(texAspect / windowAspect);
                _commands.Blit(_source, window, new Vector2(1f, scale), new Vector2(0f, 0.5f * (1f - scale)));
            }
            context.ExecuteCommandBuffer(_commands);
            _commands.Clear();
            DrawUI(context, camera);
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.Logger.LogInfo($"Desktop mirror drawing ({camera.pixelWidth}x{camera.pixelHeight}).");
            }
        }
        catch (Exception e)
        {
            if (!_errorLogged) { _errorLogged = true; Plugin.Logger.LogError($"Desktop mirror failed; the desktop renders normally again: {e}"); }
            // Setting this flag makes the next Tick detach, so the game draws the desktop itself
            // again.
            _failed = true;
        }
    }
}
