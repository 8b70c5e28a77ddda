using System;
using BepInEx.Logging;
using UnityEngine;
using Valve.VR;

namespace VRisingVR;

/// <summary>
/// An overlay panel showing the game's own window. Each frame the screen is captured with
/// <c>ScreenCapture.CaptureScreenshotIntoRenderTexture</c> and the render texture's native pointer is handed to the panel.
/// </summary>
internal sealed class VirtualScreen
{
    /// <summary>
    /// The panel is created lazily by EnsureCreated in Tick, so constructing this class does not
    /// touch the overlay runtime.
    /// </summary>
    private readonly OverlayPanel _panel = new("vrisingvr.screen", "V Rising", true);

    private RenderTexture _capture;
    private IntPtr _captureNative;
    private bool _captureDue;
    private bool _haveCapture;
    private bool _loggedFirstFrame;

    public bool Visible => _panel.Visible;

    public void RequestPlacement() => _panel.RequestPlacement();

    public void Tick(bool show, bool follow, bool havePose, HmdMatrix34_t hmdPose)
    {
        if (!show)
        {
            if (_panel.Visible)
            {
                _panel.Hide();
                // Dropping both flags on hide means a capture started before hiding is never shown
                // after the panel reappears.
                _captureDue = false;
                _haveCapture = false;
            }
            return;
        }

        if (!_panel.EnsureCreated(Settings.ScreenWidth.Value, Settings.ScreenFlipVertical.Value))
            return;

        // A distance change of more than 5 mm forces a fresh placement, because the panel keeps
        // the distance it was placed at.
        if (_panel.Placed && MathF.Abs(_panel.PlacedDistance - Settings.ScreenDistance.Value) > 0.005f)
            _panel.RequestPlacement();

        _panel.SetWidth(Settings.ScreenWidth.Value);
        // The panel is not shown until it has a placement, so it never appears at an undefined
        // pose.
        if (!_panel.UpdatePlacement(follow, havePose, hmdPose, Settings.ScreenDistance.Value, 0f, 0f))
            return;

        if (!_panel.Visible)
            _panel.Show();

        // Runs before the texture is handed over, so a resolution change replaces the target
        // before its pointer is used.
        EnsureCaptureSize();

        // Show the newest completed capture and request the next one. A request made now is processed at the next
        // end-of-frame, so the panel always displays a frame that is at most one game frame old.
        if (_haveCapture)
        {
            _panel.SetTexture(_captureNative);
            _haveCapture = false;

            if (!_loggedFirstFrame)
            {
                _loggedFirstFrame = true;
                Plugin.Logger.LogInfo($"Virtual screen receiving frames ({_capture.width}x{_capture.height}).");
            }
        }
        _captureDue = true;
    }

    /// <summary>Starts the capture job. Must be called at end of frame.</summary>
    public void CaptureAtEndOfFrame()
    {
        // Skips capturing while hidden, when no request is pending, or before the first
        // EnsureCaptureSize.
        if (!_panel.Visible || !_captureDue || _capture == null)
            return;

        ScreenCapture.CaptureScreenshotIntoRenderTexture(_capture);
        _captureDue = false;
        _haveCapture = true;
    }

    public void Destroy()
    {
        _panel.Destroy();

        if (_capture != null)
        {
            _capture.Release();
            UnityEngine.Object.Destroy(_capture);
            _capture = null;
        }
        _captureNative = IntPtr.Zero;
        _captureDue = false;
        _haveCapture = false;
        _loggedFirstFrame = false;
    }

    private void EnsureCaptureSize()
    {
        // The capture follows the game window's size, which can change at any frame.
        int width = Screen.width, height = Screen.height;
        if (_capture != null && _capture.IsCreated() && _capture.width == width && _capture.height == height)
            return;

        if (_capture != null)
        {
            _capture.Release();
            UnityEngine.Object.Destroy(_capture);
        }

        _capture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "VRisingVR_Screen",
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        _capture.Create();
        // Taken after Create so the pointer refers to the allocated texture; it changes whenever
        // the texture is recreated.
        _captureNative = _capture.GetNativeTexturePtr();
        _haveCapture = false; // never show a capture left over from a different resolution
    }
}
