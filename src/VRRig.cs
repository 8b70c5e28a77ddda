using System;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using ProjectM;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Rendering;
using Valve.VR;

namespace VRisingVR
{
    /// <summary>
    /// Drives the SteamVR session: each frame it places two HDRP eye cameras from the head pose,
    /// submits their textures and manages the HUD, virtual screen, desk window and frame pacing. It
    /// works only while _state is Running.
    /// </summary>
    public class VRRig : MonoBehaviour
    {
        private enum State { Off, Running, Failed }
        private State _state = State.Off;

        private CVRSystem _hmd;
        private int _eyeWidth;
        private int _eyeHeight;
        private readonly Camera[] _eyes = new Camera[2];
        private readonly float[] _eyeFov = { 100f, 100f };                 // degrees, from the headset's raw projection
        private readonly float[] _eyeAspect = { 1f, 1f };                  // horizontal/vertical extents ratio
        private Camera _sourceCamera;
        private readonly RenderTexture[] _textures = new RenderTexture[2];
        private readonly IntPtr[] _nativeTextures = new IntPtr[2];
        private readonly TrackedDevicePose_t[] _poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
        private readonly TrackedDevicePose_t[] _noGamePoses = new TrackedDevicePose_t[0];
        private HmdMatrix34_t _renderedPose;                 // the HMD pose the eyes were placed with
        private readonly VrSettingsPanel _settingsPanel = new VrSettingsPanel();
        private bool _submitThisFrame;
        private HmdMatrix34_t _submitPose;   // pose submitted with the eye textures
        private bool _poseFromCompositor;    // did this frame's pose come from the compositor?
        private bool _captureRequested;

        private bool _needsRecenter = true;
        private Vector3 _recenterPos;
        private Quaternion _recenterYawInv = Quaternion.identity;
        // Raw tracking-space pose at recenter time (for the HUD anchor and the desk window).
        private HmdMatrix34_t _recenterPose;
        private bool _haveRecenterPose;

        private readonly VirtualScreen _screen = new VirtualScreen();
        private readonly HudLayer _hud = new HudLayer();
        private readonly VrCursor _cursor = new VrCursor();
        private readonly VrToast _toast = new VrToast();
        private readonly GroundReticle _reticle = new GroundReticle();
        private readonly GameHud _gameHud = new GameHud();
        private readonly WorldBars _bars = new WorldBars();
        private readonly DesktopMirror _mirror = new DesktopMirror();
        private readonly DeskWindow _desk = new DeskWindow();
        private int _framePlaced = -1;            // Time.frameCount this frame's eyes were placed
        private int _contextPlaced = -1;          // Time.frameCount eyes were last placed at beginContextRendering
        private int _eyesDoneFrame = -1;          // Time.frameCount the per-eye flags refer to
        private int _eyesDoneMask;                // endCameraRendering for our eyes happened this frame (bits 0,1)
        private bool _eyesActive;                 // per-eye callbacks run only while the rig owns the headset
        private Camera _frameGame;
        private Vector3 _frameHeadPos;
        private Quaternion _frameHeadRot;
        private bool _loggedContextPlacement;
        private bool _contextPlacementFailed;
        private int _poseFlushes; // pose-handoff flushes this stats window
        private int _savedTargetFrameRate = -1;
        private bool _loggedEarlySubmit;
        private bool _earlySubmitFailed;
        private bool _eyesCleared;
        private float _projectionCheckTimer = -1f;
        private bool _deskKeyHeld;
        private bool _deskMoveHeld;
        private bool _barsWanted;                 // 3D health bars wanted this frame
        private bool? _screenOverride;
        private bool _reticleWanted;
        private bool _overlaysFailed;
        private float _pacingTimer;
        private bool _pacingApplied;
        private CommandBuffer _overlayCommands;
        private Matrix4x4 _lastPlacedView;        // set by PlaceEyes
        private Matrix4x4 _previousPlacedView;    // snapshot before the current placement (in LateUpdate)
        private const int CaptureDelayFrames = 4;
        private int _captureDelay;

        private const string WorldSceneName = "VRisingWorld";
        private bool _worldLoaded;
        private float _sceneCheckTimer;
        private string _sceneNames;
        private bool _wasInWorld;

        private float _resyncTimer;
        private const float ResyncInterval = 2f;
        private Vector4 _freshScreenSizeOverride;
        private Vector4 _freshScreenCoordScaleBias;
        private float _freshMaterialMipBias;

        private Il2CppSystem.Action<ScriptableRenderContext, Il2CppSystem.Collections.Generic.List<Camera>> _beginContext;
        private Il2CppSystem.Action<ScriptableRenderContext, Camera> _endCamera;

        private float _statsTimer;
        private int _statsFrames;
        private Compositor_CumulativeStats _lastStats;
        private const float StatsInterval = 5f;

        private const int MaxIsolationLevel = 4;

        // Post effects left off in the eyes for comfort.
        private static readonly FrameSettingsField[] ComfortOff =
        {
            FrameSettingsField.MotionBlur,
            FrameSettingsField.DepthOfField,
            FrameSettingsField.LensDistortion,
            FrameSettingsField.ChromaticAberration,
            FrameSettingsField.PaniniProjection,
            FrameSettingsField.Vignette,
        };

        // Expensive volumetric and screen-space effects, off in performance mode.
        private static readonly FrameSettingsField[] PerformanceOff =
        {
            FrameSettingsField.Volumetrics,
            FrameSettingsField.ReprojectionForVolumetrics,
            FrameSettingsField.VolumetricClouds,
            FrameSettingsField.SSR,
            FrameSettingsField.TransparentSSR,
            FrameSettingsField.SSGI,
            FrameSettingsField.ContactShadows,
            FrameSettingsField.SSAO,
        };

        private void Start()
        {
            Plugin.Logger.LogInfo(
                $"VR rig active (AutoStart={Settings.AutoStart.Value}, toggle={Settings.ToggleKey.Value}).");
            StartCoroutine(EndOfFrame.Loop(() =>
            {
                if (_state == State.Running) OnEndOfFrame();
            }));
            if (Settings.AutoStart.Value) StartVR();
        }

        // ------------------------------------------------------------------
        // Per-eye callbacks
        // ------------------------------------------------------------------
        // Right before each context render, place the eyes at the game camera's pose for this
        // frame and hand any pending poses back to SteamVR. The submitted pose is taken from the
        // same head pose the eyes got.
        private void OnBeginContextRendering(ScriptableRenderContext context, Il2CppSystem.Collections.Generic.List<Camera> cameras)
        {
            if (_contextPlacementFailed) return;
            try
            {
                int frame = Time.frameCount;
                if (_state != State.Running || !_eyesActive || _frameGame == null
                    || _framePlaced != frame || _contextPlaced == frame) return;
                _contextPlaced = frame;

                if (SubmitBridge.PosesPending && _textures[0] != null)
                {
                    // Asking for the native pointer makes Unity flush its queued render-thread
                    // work. That lets poses held back by the submit bridge reach SteamVR before
                    // this frame's rendering starts.
                    _textures[0].GetNativeTexturePtr(); // forces the pending Flush, on the render thread
                    SubmitBridge.MarkPosesReturned();
                    _poseFlushes++;
                }

                if (UpdateHeadPose(out var liveHeadPos, out var liveHeadRot))
                {
                    _frameHeadPos = liveHeadPos;
                    _frameHeadRot = liveHeadRot;
                    // One pose for the whole frame: the eyes and the submit use the same one.
                    _submitPose = _renderedPose;
                }
                PlaceEyes(_frameGame, _frameHeadPos, _frameHeadRot);

                if (!_loggedContextPlacement)
                {
                    _loggedContextPlacement = true;
                    Plugin.Logger.LogInfo("Eyes now follow the game camera's final pose each frame (placed in beginContextRendering).");
                }
            }
            catch (Exception e)
            {
                // After any exception this hook stays off until the rig is rebuilt. LateUpdate's
                // placement then stands alone, one frame behind the camera's final pose.
                _contextPlacementFailed = true;
                Plugin.Logger.LogError(
                    $"Late eye placement disabled after an error (eyes stay a frame behind the camera): {e}");
            }
        }

        // Our eyes are submitted right here, the instant the second one finishes rendering,
        // instead of after the whole camera pass. The whole-frame submit in OnEndOfFrame
        // remains as the fallback whenever this path doesn't run.
        private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (_earlySubmitFailed) return;
            try
            {
                if (_state != State.Running || !_submitThisFrame || !_eyesActive) return;
                int frame = Time.frameCount;
                // The two-bit mask is reset on the first callback of each frame, so an eye
                // finished in an earlier frame never completes the pair.
                if (_eyesDoneFrame != frame) { _eyesDoneFrame = frame; _eyesDoneMask = 0; }
                if (camera == _eyes[0]) _eyesDoneMask |= 1;
                else if (camera == _eyes[1]) _eyesDoneMask |= 2;
                else return;
                // Submission waits until both eyes have rendered this frame. Bit 0 (1) is the left
                // eye and bit 1 (2) is the right, so 3 means both.
                if (_eyesDoneMask != 3) return;

                DrawEyeOverlays(context, true);
                _desk.Render(context, true, _textures, _hmd, _submitPose);
                QueueEyeSubmit();
                if (!_loggedEarlySubmit)
                {
                    _loggedEarlySubmit = true;
                    Plugin.Logger.LogInfo("Eyes are submitted as soon as they're rendered (endCameraRendering).");
                }
            }
            catch (Exception e)
            {
                _earlySubmitFailed = true;
                Plugin.Logger.LogError(
                    $"Early eye submit disabled after an error (eyes are submitted at the end of the frame): {e}");
            }
        }

        private void QueueEyeSubmit()
        {
            // The textures are sent with _submitPose, the exact pose the eyes were rendered from.
            // A different pose would make SteamVR reproject against the wrong head position.
            SubmitBridge.QueueSubmit(_nativeTextures[0], _nativeTextures[1], _submitPose);
            // Clearing the flag makes the end-of-frame fallback skip the submit, so each frame is
            // submitted at most once.
            _submitThisFrame = false; // don't re-submit
        }

        // 3D HUD health bars and the ground cursor, drawn into the eye textures right
        // before submitting (through the render context on the early path, directly otherwise).
        private void DrawEyeOverlays(ScriptableRenderContext context, bool haveContext)
        {
            if (_overlaysFailed || (!_barsWanted && !_reticleWanted) || _eyes[0] == null || _eyes[1] == null)
                return;
            try
            {
                // Midpoint of the two eye cameras = the head position the rig rendered with.
                Vector3 leftPos = _eyes[0].transform.position;
                Vector3 rightPos = _eyes[1].transform.position;
                Vector3 head = 0.5f * (leftPos + rightPos);

                bool bars = false;
                if (_barsWanted && _gameHud.Refresh() && _bars.Prepare(_gameHud, head, rightPos))
                    bars = true;

                bool reticle = false;
                if (_reticleWanted && GameCamera.TryReadAim(out var aimPoint)
                    && _reticle.Prepare(true, aimPoint, head))
                    reticle = true;
                // When the reticle isn't drawn this frame, tell it so.
                if (!reticle) _reticle.Prepare(false, default, default);

                if (!bars && !reticle) return;

                if (_overlayCommands == null)
                    _overlayCommands = new CommandBuffer { name = "VRisingVR eye overlays" };
                _overlayCommands.Clear();
                for (int i = 0; i < 2; i++)
                {
                    _overlayCommands.SetRenderTarget(new RenderTargetIdentifier(_textures[i]));
                    _overlayCommands.SetViewProjectionMatrices(_eyes[i].worldToCameraMatrix, _eyes[i].projectionMatrix);
                    if (reticle) _reticle.Draw(_overlayCommands);
                    if (bars) _bars.Draw(_overlayCommands);
                }
                if (haveContext)
                {
                    context.ExecuteCommandBuffer(_overlayCommands);
                    // On the early path the buffer runs inside the render context, so Submit is
                    // needed for it to reach the eye textures before they are queued to SteamVR.
                    context.Submit();
                }
                else Graphics.ExecuteCommandBuffer(_overlayCommands);
                _overlayCommands.Clear();
            }
            catch (Exception e)
            {
                // One bad draw must never take the VR rendering down with it.
                _overlaysFailed = true;
                _barsWanted = false;
                _reticleWanted = false;
                Plugin.Logger.LogError($"3D health bars and ground cursor disabled after an error: {e}");
            }
        }

        // ------------------------------------------------------------------
        // Per-frame pipeline
        // ------------------------------------------------------------------
        private void OnEndOfFrame()
        {
            // If the eyes didn't reach the early per-eye submit this frame, draw the 3D bars,
            // the desk window and submit here.
            if (_submitThisFrame)
            {
                // Overlays are drawn only for rendered eyes. In menus the textures are black and
                // get submitted without overlays.
                if (_eyesActive) DrawEyeOverlays(default, false);
                _desk.Render(default, false, _textures, _hmd, _submitPose);
                QueueEyeSubmit();
            }

            // Grab the game frame for the virtual screen.
            _screen.CaptureAtEndOfFrame();

            if (_captureRequested)
            {
                _captureRequested = false;
                try
                {
                    // Both eye textures as submitted (before SteamVR's lens warp and reprojection),
                    // the HUD layer separately when it's visible, and the frame's geometry as text.
                    string folder = CaptureTool.Capture(_textures[0], _textures[1],
                        _hud.Visible ? _hud.Target : null, BuildCaptureInfo());
                    Plugin.Logger.LogInfo($"3D capture saved: {folder}_left/_right/_hud/_desktop.png + _info.txt");
                    _toast.Show("3D capture saved");
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"3D capture failed: {e}");
                }
            }
        }

        // Everything needed to reproduce this frame's geometry offline.
        private string BuildCaptureInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("time " + DateTime.Now.ToString("O"));
            sb.AppendLine($"settings: WorldScale {Settings.WorldScale.Value}, HeightOffset {Settings.HeightOffset.Value}, " +
                          $"BackOffset {Settings.BackOffset.Value}, FollowCameraPitch {Settings.FollowCameraPitch.Value}, " +
                          $"RenderScale {Settings.RenderScale.Value}, AA {Settings.EyeAA.Value}, " +
                          $"PerformanceMode {Settings.EyePerformanceMode.Value}, EyeIsolation {Settings.EyeIsolation.Value}, " +
                          $"PoseSource {Settings.HeadPoseSource.Value} (this frame from compositor: {_poseFromCompositor})");
            sb.AppendLine($"eye textures {_eyeWidth}x{_eyeHeight}; eye fov {_eyeFov[0]:F2}/{_eyeFov[1]:F2}, aspect {_eyeAspect[0]:F4}/{_eyeAspect[1]:F4}");
            for (int i = 0; i < 2; i++)
            {
                var eye = i == 0 ? EVREye.Eye_Left : EVREye.Eye_Right;
                float l = 0f, r = 0f, t = 0f, b = 0f;
                _hmd.GetProjectionRaw(eye, ref l, ref r, ref t, ref b);
                var etoh = _hmd.GetEyeToHeadTransform(eye);
                sb.AppendLine($"{eye}: raw tan L {l:F4} R {r:F4} T {t:F4} B {b:F4}; eyeToHead t=({etoh.m3:F4},{etoh.m7:F4},{etoh.m11:F4})");
            }
            var p = _renderedPose;
            sb.AppendLine($"HMD pose (rendered): [{p.m0:F4} {p.m1:F4} {p.m2:F4} {p.m3:F4}; {p.m4:F4} {p.m5:F4} {p.m6:F4} {p.m7:F4}; {p.m8:F4} {p.m9:F4} {p.m10:F4} {p.m11:F4}]");
            sb.AppendLine($"recenter pos {_recenterPos}, recenter yaw inverse {_recenterYawInv.eulerAngles}");
            Camera cam = Camera.main;
            if (cam != null)
            {
                var tr = cam.transform;
                sb.AppendLine($"game camera pos {tr.position}, euler {tr.eulerAngles}, fov {cam.fieldOfView:F2}, near {cam.nearClipPlane:F3}, far {cam.farClipPlane:F1}, " +
                              $"pixels {cam.pixelWidth}x{cam.pixelHeight}");
            }
            for (int i = 0; i < 2; i++)
            {
                if (_eyes[i] == null) continue;
                var t = _eyes[i].transform;
                var m = _eyes[i].projectionMatrix;
                sb.AppendLine($"eye {i} camera pos {t.position}, euler {t.eulerAngles}, fov {_eyes[i].fieldOfView:F2}, aspect {_eyes[i].aspect:F4}, " +
                              $"proj m00 {m.m00:F4} m02 {m.m02:F4} m11 {m.m11:F4} m12 {m.m12:F4} m22 {m.m22:F4} m23 {m.m23:F4} m32 {m.m32:F4}");
            }
            sb.AppendLine(_desk.CaptureInfo());
            sb.AppendLine($"desktop png: the game camera's own render (desktop mirror {(Settings.DesktopMirror.Value ? "paused for the capture" : "off")})");
            sb.AppendLine("note: all PNGs are upright, as the headset shows them (before SteamVR's lens warp and reprojection; the HUD PNG is a separate overlay). " +
                          "Each eye's straight-ahead direction is at column (1 - m02)/2*width from the left and row (1 + m12)/2*height from the top.");
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Update: input and mode
        // ------------------------------------------------------------------
        private void Update()
        {
            if (Hotkeys.Pressed(Settings.SettingsKey.Value)) _settingsPanel.Toggle();
            _settingsPanel.Tick();
            _toast.Tick();

            bool pressedToggle = Hotkeys.Pressed(Settings.ToggleKey.Value);
            bool pressedRecenter = Hotkeys.Pressed(Settings.RecenterKey.Value);
            bool pressedScaleDown = Hotkeys.Pressed(Settings.ScaleDownKey.Value);
            bool pressedScaleUp = Hotkeys.Pressed(Settings.ScaleUpKey.Value);
            bool pressedScreen = Hotkeys.Pressed(Settings.ScreenToggleKey.Value);
            bool pressedIsolation = Hotkeys.Pressed(Settings.IsolationKey.Value);
            bool pressedCapture = Hotkeys.Pressed(Settings.CaptureKey.Value);
            bool pressedDesk = Hotkeys.Pressed(Settings.DeskKey.Value);
            _deskKeyHeld = Hotkeys.IsDown(Settings.DeskKey.Value);
            _deskMoveHeld = Hotkeys.IsDown(Settings.DeskMoveKey.Value);

            if (pressedToggle)
            {
                Plugin.Logger.LogInfo($"{Settings.ToggleKey.Value} pressed: {(_state == State.Running ? "stopping" : "starting")} VR.");
                if (_state == State.Running) StopVR();
                else StartVR();
            }

            if (_state != State.Running) return;
            PollEvents();
            if (_state != State.Running) return;

            if (pressedRecenter)
            {
                Recenter("recenter key");
                _toast.Show("Recentered");
            }
            if (pressedDesk)
            {
                string result = _desk.OnKeyPressed();
                if (result != null)
                {
                    Plugin.Logger.LogInfo(result);
                    _toast.Show(result);
                }
            }
            if (pressedCapture)
            {
                // Delay a few frames so both eyes are in the textures by the time the capture runs.
                _captureDelay = CaptureDelayFrames;
                Plugin.Logger.LogInfo($"3D capture requested; saving to {CaptureTool.Directory}");
            }
            if (pressedScreen)
            {
                _screenOverride = !ScreenWanted(_wasInWorld);
                // Hidden → visible: bring it back at the current spot, not
                // wherever it last was.
                if (_screenOverride == true) _screen.RequestPlacement();
                Plugin.Logger.LogInfo($"Virtual screen {(_screenOverride == true ? "on" : "off")}.");
                _toast.Show(_screenOverride == true ? "Virtual screen on" : "Virtual screen off");
            }
            if (pressedScaleDown || pressedScaleUp)
            {
                Settings.WorldScale.Value += pressedScaleUp ? Settings.ScaleStep.Value : -Settings.ScaleStep.Value;
                Plugin.Logger.LogInfo($"WorldScale = {Settings.WorldScale.Value}");
                _toast.Show($"World scale {Settings.WorldScale.Value:0.0}");
            }
            if (pressedIsolation)
            {
                Settings.EyeIsolation.Value = (Settings.EyeIsolation.Value + 1) % 5;
                Plugin.Logger.LogInfo($"Eye isolation level {Settings.EyeIsolation.Value}: " +
                                      IsolationDescription(Settings.EyeIsolation.Value) + ".");
                _toast.Show($"Isolation level {Settings.EyeIsolation.Value}: {IsolationDescription(Settings.EyeIsolation.Value)}", 5f);
                // Rebuild so the new level is applied to a clean slate.
                RecreateEyeCameras();
                _projectionCheckTimer = 3f;
            }
        }

        // Per-frame setup: mode detection, head pose, HUD/screen/desk updates and the
        // eye placement for this frame's render.
        private void LateUpdate()
        {
            if (_state != State.Running) return;

            LogPerfStats();

            bool capturing = _captureDelay > 0;
            // A capture is raised on the frame the countdown reaches zero. The countdown also
            // pauses the desktop mirror the whole time it is above zero.
            if (capturing && --_captureDelay == 0) _captureRequested = true;

            // The previous view is snapshotted before this frame's placement, so LogEyeState
            // compares HDRP's view against the matrix the last render actually used.
            _previousPlacedView = _lastPlacedView;
            // Every frame starts with nothing to submit and the eyes inactive. Only the paths
            // below turn them back on, so a missing pose or a missing world never resubmits old
            // state.
            _submitThisFrame = false;
            _eyesActive = false;
            _barsWanted = false;
            _hud.SetOverhead(OverheadHudMode.Keep, null);
            try { _gameHud.EnsureOverheadOnDesktop(); } catch { }
            EnsureEyeTextures();

            Camera game = Camera.main;
            bool inWorld = game != null && IsWorldLoaded();
            if (inWorld != _wasInWorld)
            {
                _wasInWorld = inWorld;
                // On a mode change the virtual-screen hotkey override is dropped, and the new
                // mode's setting decides visibility.
                _screenOverride = null; // back to the per-mode default
                // Apply the camera as soon as the new mode's camera shows up
                // instead of at the next cadence tick.
                _resyncTimer = 0f;
            }

            bool havePose = UpdateHeadPose(out Vector3 headPos, out Quaternion headRot);
            EnforceFramePacing(havePose);
            // The desk window drew into the eye textures, so the black clear must run again before
            // menus reuse them.
            if (_desk.TakeDrawn()) _eyesCleared = false; // its texture needs a frame again
            _desk.Update(havePose && _haveRecenterPose, _renderedPose, _recenterPose, _deskKeyHeld, _deskMoveHeld,
                         _settingsPanel.Visible, inWorld);

            var consoleError = SubmitBridge.TakePendingError();
            if (consoleError != null) Plugin.Logger.LogError(consoleError);

            bool screenWanted = ScreenWanted(inWorld);
            _screen.Tick(screenWanted, !inWorld, havePose, _renderedPose);

            // Held desktop: the virtual screen and the HUD stand aside (the settings panel always wins).
            bool deskHeld = _desk.HeldOpen && !_settingsPanel.Visible;
            HudAnchor anchor = inWorld ? ComputeHudAnchor(game) : default;
            _hud.Tick(inWorld && Settings.HudEnabled.Value && !screenWanted && !deskHeld, anchor);
            _desk.NoteBoard(anchor);
            UpdateCursors(inWorld);

            if (!havePose)
            {
                // Headset asleep: render nothing new —
                // the compositor reprojects the last submitted frame.
                SetEyesEnabled(false);
                _mirror.Tick(false, null, null, null);
                return;
            }

            if (!inWorld)
            {
                // Menus: no mirror, black eyes submitted with the current pose.
                _mirror.Tick(false, null, null, null);
                SetEyesEnabled(false);
                ClearEyesToBlack();
                // Black frames are still submitted in menus, paired with the current pose, so the
                // compositor keeps getting frames.
                _submitPose = _renderedPose;
                _submitThisFrame = true;
                return;
            }
            // Rendered eyes overwrite the black fill, so the next menu frame has to clear again.
            _eyesCleared = false;
            bool sourceChanged = game != _sourceCamera;
            if (sourceChanged)
            {
                // Source camera replaced: full setup now — after this the
                // periodic cadence below owns the resync.
                ConfigureEyesFrom(game, true);
                // The timer restarts after a full setup, so the lighter resync happens every 2 s
                // from here on.
                _resyncTimer = ResyncInterval;
                _projectionCheckTimer = 3f; // verify once everything has settled
            }
            else if ((_resyncTimer -= Time.unscaledDeltaTime) <= 0f)
            {
                ConfigureEyesFrom(game, false); // resync without copying every frame
                _resyncTimer = ResyncInterval;
            }
            // This placement uses the pose read in LateUpdate. beginContextRendering may place the
            // eyes again with a newer pose, for the camera's final transform.
            PlaceEyes(game, headPos, headRot);
            SetEyesEnabled(true);
            _submitPose = _renderedPose;
            _submitThisFrame = true;
            // The eyes get rendered by the game's own camera pipeline this frame (the
            // beginContextRendering hook places them again and hands over poses).
            _frameGame = game;
            _frameHeadPos = headPos;
            _frameHeadRot = headRot;
            _framePlaced = Time.frameCount;
            _eyesActive = true;

            // HUD health bars ride on the overhead HUD panel.
            _barsWanted = Settings.BarsEnabled.Value && !_overlaysFailed;
            if (_barsWanted)
                _hud.SetOverhead(Settings.BarsHudPanel.Value, _gameHud);

            // Desktop mirror of the eye view: paused while the raised screen covers it
            // or during a capture.
            _mirror.Tick(Settings.DesktopMirror.Value && !screenWanted && !capturing, game, _textures[0], _gameHud);

            // A few seconds after a (re)configuration log what HDRP actually renders the eyes with.
            if (_projectionCheckTimer > 0f && (_projectionCheckTimer -= Time.unscaledDeltaTime) <= 0f)
            {
                LogEyeState(game);
                // Once the first check fires, it repeats every 10 s until the next reconfiguration
                // sets it back to 3 s.
                _projectionCheckTimer = 10f; // then every 10 seconds
            }
        }

        private void LogEyeState(Camera game)
        {
            try
            {
                var hd = HDCamera.GetOrCreate(_eyes[0], 0);
                var v = hd.mainViewConstants.viewMatrix;
                var prev = _previousPlacedView;
                // A moving or jittering render origin shows up as a non-zero difference between the
                // view matrix the renderer actually used and the one PlaceEyes computed.
                float viewErr = Mathf.Max(
                    Mathf.Max(Mathf.Abs(v.m00 - prev.m00), Mathf.Abs(v.m01 - prev.m01), Mathf.Abs(v.m02 - prev.m02)),
                    Mathf.Max(Mathf.Abs(v.m10 - prev.m10), Mathf.Abs(v.m11 - prev.m11), Mathf.Abs(v.m12 - prev.m12)),
                    Mathf.Max(Mathf.Abs(v.m20 - prev.m20), Mathf.Abs(v.m21 - prev.m21), Mathf.Abs(v.m22 - prev.m22)));
                var pr = hd.mainViewConstants.projMatrix;
                var pl = _eyes[0].projectionMatrix;
                float projErr = Mathf.Max(
                    Mathf.Abs(pr.m00 - pl.m00), Mathf.Abs(pr.m02 - pl.m02),
                    Mathf.Max(Mathf.Abs(Mathf.Abs(pr.m11) - Mathf.Abs(pl.m11)), Mathf.Abs(Mathf.Abs(pr.m12) - Mathf.Abs(pl.m12))));
                var comp = game.GetComponent<HDAdditionalCameraData>();
                Plugin.Logger.LogInfo(
                    $"Eye state (isolation {Settings.EyeIsolation.Value}): HDRP renders {hd.actualWidth}x{hd.actualHeight} " +
                    $"into {_eyeWidth}x{_eyeHeight}, view rotation error {viewErr:F4}, projection error {projErr:F4} | " +
                    $"game camera {game.pixelWidth}x{game.pixelHeight} rect {game.rect} fov {game.fieldOfView:F1}" +
                    (comp != null
                        ? $", AA {comp.antialiasing}, dynres {comp.allowDynamicResolution}, " +
                          $"screenSizeOverride {comp.screenSizeOverride}, scaleBias {comp.screenCoordScaleBias}, " +
                          $"mipBias {comp.materialMipBias:F2}"
                        : ""));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Eye state check failed: {e.Message}");
            }
        }

        // How far above (positive) or below (negative) the horizon the HUD sits: the camera pitch
        // when the HUD follows it and the eyes don't, plus a manual offset. Game X pitch is nose-down positive, so negated.
        private static float HudPitch(Camera game)
        {
            float pitch = 0f;
            if (Settings.HudFollowCameraPitch.Value && !Settings.FollowCameraPitch.Value)
            {
                float gx = game.transform.eulerAngles.x;
                // Euler X lies in 0-360. Folding values above 180 gives a signed pitch, so 350
                // becomes -10.
                if (gx > 180f) gx -= 360f;
                pitch = -gx;
            }
            // The result is clamped to ±80° so the HUD never sits straight overhead or underfoot.
            return Mathf.Clamp(pitch + Settings.HudPitchOffset.Value, -80f, 80f);
        }

        private bool ScreenWanted(bool inWorld)
        {
            return _screenOverride ?? (inWorld ? Settings.ScreenInWorld.Value : Settings.ScreenInMenus.Value);
        }

        private void LogHeadsetGeometry()
        {
            for (int i = 0; i < 2; i++)
            {
                var eye = i == 0 ? EVREye.Eye_Left : EVREye.Eye_Right;
                float l = 0f, r = 0f, t = 0f, b = 0f;
                _hmd.GetProjectionRaw(eye, ref l, ref r, ref t, ref b);
                // The raw values are tangents with top negative and bottom positive in this
                // convention. For example, t=-1 and b=1 give 45°+45° = 90° of vertical FOV.
                _eyeFov[i] = (Mathf.Atan(b) + Mathf.Atan(-t)) * Mathf.Rad2Deg;
                // This is the width-to-height ratio of the tangent extents. For example, l=-1,
                // r=1, t=-1, b=1 gives 1.
                _eyeAspect[i] = (r - l) / (b - t);
                VRMath.ToUnity(_hmd.GetEyeToHeadTransform(eye), out var offset, out var rot);
                Plugin.Logger.LogInfo($"{eye}: tan L={l:F3} R={r:F3} T={t:F3} B={b:F3}, " +
                                      $"offset {offset.x:F4},{offset.y:F4},{offset.z:F4}, rot {rot.eulerAngles}");
            }
        }

        // No eyes rendered (menus): black out the textures
        // once so the headset doesn't repeat stale frames.
        private void ClearEyesToBlack()
        {
            // The clear runs once per entry into menus. _eyesCleared is reset whenever eyes
            // render, textures are recreated or the desk window draws.
            if (_eyesCleared) return;
            var previous = RenderTexture.active;
            for (int i = 0; i < 2; i++)
            {
                RenderTexture.active = _textures[i];
                GL.Clear(true, true, Color.black);
            }
            RenderTexture.active = previous;
            _eyesCleared = true;
        }

        private void EnforceFramePacing(bool paced)
        {
            // While the headset tracks, the game runs without a frame cap and without VSync and
            // SteamVR paces it; otherwise it's capped at 90.
            int cap = paced ? -1 : 90;
            _pacingTimer -= Time.unscaledDeltaTime;
            // The checks are throttled to once a second, but run at once when the cap needs to
            // change.
            if (_pacingTimer > 0f && Application.targetFrameRate == cap) return;
            _pacingTimer = 1f;

            // Re-applied every check: the game may set its own values again.
            QualitySettings.vSyncCount = 0;

            // Remember the game's own frame cap the first time it's overridden, for the restore.
            int target = Application.targetFrameRate;
            if (target != cap)
            {
                // Only the first override stores the game's own cap, so later rechecks can't save
                // the mod's value as the one to restore.
                if (!_pacingApplied) _savedTargetFrameRate = target;
                if (target != -1 && target != 90)
                    Plugin.Logger.LogInfo($"Game frame cap {target} overridden while VR runs (SteamVR paces the game).");
                Application.targetFrameRate = cap;
            }

            if (!_pacingApplied)
            {
                _pacingApplied = true;
                Plugin.Logger.LogInfo("VSync off while VR runs (SteamVR paces the game).");
            }
        }

        // The game's own preferences pick the frame cap back up once VR stops.
        private void RestoreFramePacing()
        {
            if (!_pacingApplied) return;
            _pacingApplied = false;
            try
            {
                ProjectM.GraphicsSettings graphics = SettingsManager._ClientSettings?.GraphicSettings;
                if (graphics != null)
                {
                    // The game's own settings re-apply the limit for the current mode. The saved
                    // cap and VSync below are used only when that isn't possible.
                    graphics.SetFPSLimit(_wasInWorld);
                    Plugin.Logger.LogInfo("Frame pacing handed back to the game's settings.");
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Could not re-apply the game's FPS limit: {e.Message}");
            }
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = _savedTargetFrameRate;
            Plugin.Logger.LogInfo($"VSync restored (frame cap {_savedTargetFrameRate}).");
        }

        private bool IsWorldLoaded()
        {
            _sceneCheckTimer -= Time.unscaledDeltaTime;
            if (_sceneCheckTimer > 0f) return _worldLoaded;
            // The scene list is read at most every 0.5 s. Between reads, the cached answer is
            // returned.
            _sceneCheckTimer = 0.5f;
            bool found = false;
            var names = new StringBuilder();
            int count = SceneManager.sceneCount;
            for (int i = 0; i < count; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                string name = scene.name;
                names.Append(i > 0 ? ", " : "");
                names.Append(name);
                if (!scene.isLoaded) names.Append(" (loading)");
                // The world scene counts only once it is fully loaded. A scene that is still
                // loading keeps the rig in menu mode.
                if (scene.isLoaded && name == WorldSceneName) found = true;
            }
            // Log the scene list whenever it changes.
            if (names.ToString() != _sceneNames)
            {
                _sceneNames = names.ToString();
                Plugin.Logger.LogInfo($"Scenes: [{_sceneNames}] -> {(found ? "world" : "menu")} mode.");
            }
            _worldLoaded = found;
            return found;
        }

        private void Recenter(string reason)
        {
            // The recenter happens on the next valid pose, in UpdateHeadPose, not here.
            _needsRecenter = true;
            // Bring a raised virtual screen back in front of the new forward.
            _screen.RequestPlacement();
            _hud.RequestPlacement();
            Plugin.Logger.LogInfo($"Recentered ({reason}).");
        }

        private void PollEvents()
        {
            var evt = new VREvent_t();
            uint size = (uint)Marshal.SizeOf<VREvent_t>();
            // The _hmd check is repeated on each pass so the loop ends if StopVR clears it while
            // handling an event.
            while (_hmd != null && _hmd.PollNextEvent(ref evt, size))
            {
                switch ((EVREventType)evt.eventType)
                {
                    case EVREventType.VREvent_TrackedDeviceUserInteractionStarted:
                        if (evt.trackedDeviceIndex == OpenVR.k_unTrackedDeviceIndex_Hmd)
                            Recenter("headset put on");
                        break;
                    case EVREventType.VREvent_ChaperoneUniverseHasChanged:
                    case EVREventType.VREvent_StandingZeroPoseReset:
                        // A standing-origin or play-area change moves raw tracking space, so the
                        // desk window's saved placement no longer fits. A seated reset keeps that
                        // placement.
                        _desk.ForgetPlacement();
                        Recenter("SteamVR recentered");
                        break;
                    case EVREventType.VREvent_SeatedZeroPoseReset:
                        Recenter("SteamVR recentered");
                        break;
                    case EVREventType.VREvent_Quit:
                        Plugin.Logger.LogInfo("SteamVR is quitting; stopping VR.");
                        StopVR();
                        // Return at once, because StopVR has cleared _hmd and the rig no longer
                        // runs.
                        return;
                }
            }
        }

        private void OnApplicationQuit() => _settingsPanel.SaveIfOpen();
        private void OnDestroy() => StopVR();

        // ------------------------------------------------------------------
        // Start / stop
        // ------------------------------------------------------------------
        private void StartVR()
        {
            if (_state == State.Running) return;
            // The submit path only supports Direct3D 11.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
            {
                Plugin.Logger.LogError($"VR needs Direct3D 11 but the game is using {SystemInfo.graphicsDeviceType}. " +
                                       "Add -force-d3d11 to the game's Steam launch options.");
                _state = State.Failed;
                return;
            }
            Plugin.Logger.LogInfo("Starting VR (connecting to SteamVR)...");

            var err = EVRInitError.None;
            _hmd = OpenVR.Init(ref err, EVRApplicationType.VRApplication_Scene);
            if (err != EVRInitError.None || _hmd == null)
            {
                Plugin.Logger.LogError($"OpenVR init failed: {OpenVR.GetStringForHmdError(err)}. Is SteamVR installed and a headset connected?");
                _hmd = null;
                _state = State.Failed;
                return;
            }

            // The runtime's recommended per-eye size, scaled by RenderScale.
            uint recW = 0, recH = 0;
            _hmd.GetRecommendedRenderTargetSize(ref recW, ref recH);
            // Each eye is at least 256 px per side whatever the render scale. For example, 2016 ×
            // 0.5 gives 1008, and 400 × 0.5 gives 256.
            _eyeWidth = Mathf.Max(256, (int)(recW * Settings.RenderScale.Value));
            _eyeHeight = Mathf.Max(256, (int)(recH * Settings.RenderScale.Value));

            CreateEyeTextures();
            CreateEyeCameras();

            // Place the eyes at the camera's final pose, right before each context render.
            try
            {
                _beginContext = new Action<ScriptableRenderContext, Il2CppSystem.Collections.Generic.List<Camera>>(OnBeginContextRendering);
                RenderPipelineManager.beginContextRendering += _beginContext;
            }
            catch (Exception e)
            {
                _beginContext = null;
                Plugin.Logger.LogWarning($"Could not hook beginContextRendering (eyes stay a frame behind the camera): {e.Message}");
            }
            // Submit the eyes the instant they're rendered; the delegate is combined by hand.
            try
            {
                _endCamera = new Action<ScriptableRenderContext, Camera>(OnEndCameraRendering);
                var current = RenderPipelineManager.endCameraRendering;
                // The delegate is combined and assigned by hand instead of with +=, so any
                // handlers already on the list stay attached.
                RenderPipelineManager.endCameraRendering = current == null
                    ? _endCamera
                    : Il2CppSystem.Delegate.Combine(current, _endCamera).Cast<Il2CppSystem.Action<ScriptableRenderContext, Camera>>();
            }
            catch (Exception e)
            {
                _endCamera = null;
                Plugin.Logger.LogWarning($"Could not hook endCameraRendering (eyes are submitted at the end of the frame): {e.Message}");
            }
            _sourceCamera = null;
            _needsRecenter = true;
            _submitThisFrame = false;
            _worldLoaded = false;
            _wasInWorld = false;
            _sceneCheckTimer = 0f;
            _sceneNames = null;
            _screenOverride = null;
            _eyesCleared = false;
            _pacingTimer = 0f;
            _statsTimer = 0f;
            _statsFrames = 0;
            // The baseline is read at start, so the first stats window reports only this session's
            // frames.
            _lastStats = ReadCumulativeStats();
            SubmitBridge.ResetErrorState();
            _state = State.Running;
            Plugin.Logger.LogInfo($"VR started: {_eyeWidth}x{_eyeHeight} per eye (RenderScale {Settings.RenderScale.Value}).");
            LogHeadsetGeometry();
            Plugin.Logger.LogInfo(DeskWindow.Describe());
        }

        private void CreateEyeTextures()
        {
            for (int i = 0; i < 2; i++)
            {
                var rt = new RenderTexture(_eyeWidth, _eyeHeight, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = $"VRisingVR_Eye{i}",
                    antiAliasing = 1,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                rt.Create();
                _textures[i] = rt;
                // The native pointer is taken once per texture creation. Submits use it, so it
                // must be renewed whenever the textures are recreated.
                _nativeTextures[i] = rt.GetNativeTexturePtr();
            }
            _eyesCleared = false;
        }

        // Two eye cameras with their own HDRP camera data.
        private void CreateEyeCameras()
        {
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject($"VRisingVR_EyeCamera{i}");
                UnityEngine.Object.DontDestroyOnLoad(go);
                var cam = go.AddComponent<Camera>();
                // A new eye stays off until LateUpdate has configured and placed it. Before that,
                // the enabled eye would render with default settings.
                cam.enabled = false; // enabled only once configured and placed
                var hd = go.GetComponent<HDAdditionalCameraData>();
                if (hd == null) hd = go.AddComponent<HDAdditionalCameraData>();
                // The defaults are read only from eye 0. Both eyes are fresh cameras of the same
                // type.
                if (i == 0)
                {
                    // Remember the defaults so a restore back to Normal is truly the default.
                    _freshScreenSizeOverride = hd.screenSizeOverride;
                    _freshScreenCoordScaleBias = hd.screenCoordScaleBias;
                    _freshMaterialMipBias = hd.materialMipBias;
                }
                _eyes[i] = cam;
            }
        }

        private void DestroyEyeCameras()
        {
            for (int i = 0; i < 2; i++)
            {
                if (_eyes[i] != null) UnityEngine.Object.Destroy(_eyes[i].gameObject);
                _eyes[i] = null;
            }
        }

        // Used when the isolation level changes, so the new level is applied to a clean slate
        // and none of the previous level's settings carry over.
        private void RecreateEyeCameras()
        {
            DestroyEyeCameras();
            CreateEyeCameras();
            // Clearing the source camera forces a full ConfigureEyesFrom on the next world frame,
            // because that frame sees a source change.
            _sourceCamera = null;      // configured fresh on the next frame
            // Nothing is submitted for this frame, since the new cameras haven't rendered
            // anything.
            _submitThisFrame = false;  // skip this frame until configured
        }

        // Render-texture loss (display mode / adapter changes): recreate and let the next frame retry.
        private bool EnsureEyeTextures()
        {
            bool ok = true;
            for (int i = 0; i < 2; i++)
                ok &= _textures[i] != null && _textures[i].IsCreated();
            if (ok) return true;
            Plugin.Logger.LogWarning("Eye render textures were lost; recreating them.");
            for (int i = 0; i < 2; i++)
            {
                if (_textures[i] != null) UnityEngine.Object.Destroy(_textures[i]);
            }
            CreateEyeTextures();
            _sourceCamera = null;
            // The new textures haven't been rendered into, so this frame's submit is dropped and
            // the eyes are reconfigured onto them.
            _submitThisFrame = false;
            return false;
        }

        // Unhook the render callbacks, tear down the rig's parts, hand frame pacing back,
        // queue the compositor shutdown, then release the eye textures.
        private void StopVR()
        {
            // Calling this when not running just resets a Failed state to Off.
            if (_state != State.Running)
            {
                _state = State.Off;
                return;
            }
            if (_beginContext != null)
            {
                try { RenderPipelineManager.beginContextRendering -= _beginContext; }
                catch { }
                _beginContext = null;
            }
            if (_endCamera != null)
            {
                try
                {
                    var action = RenderPipelineManager.endCameraRendering;
                    if (action != null) RenderPipelineManager.endCameraRendering = Il2CppSystem.Delegate.Remove(action, _endCamera)?.TryCast<Il2CppSystem.Action<ScriptableRenderContext, Camera>>();
                }
                catch { }
                _endCamera = null;
            }
            _eyesActive = false;
            DestroyEyeCameras();

            _screen.Destroy();
            _hud.Destroy();
            _cursor.Destroy();
            _reticle.Destroy();
            _bars.Destroy();
            _gameHud.Reset();
            _mirror.Destroy();
            _desk.Destroy();
            _overlayCommands?.Release();
            _overlayCommands = null;

            RestoreFramePacing();

            // Queued for the render thread, ahead of the texture release below.
            SubmitBridge.QueueShutdown();

            for (int i = 0; i < 2; i++)
            {
                if (_textures[i] != null)
                {
                    _textures[i].Release();
                    UnityEngine.Object.Destroy(_textures[i]);
                }
                _textures[i] = null;
                // Zeroed pointers keep any later submit from using a released texture.
                _nativeTextures[i] = IntPtr.Zero;
            }
            _hmd = null;
            _sourceCamera = null;
            _submitThisFrame = false;
            _state = State.Off;
            Plugin.Logger.LogInfo("VR stopped.");
        }

        // ------------------------------------------------------------------
        // Eye camera configuration
        // ------------------------------------------------------------------
        private static string IsolationDescription(int level) => level switch
        {
            0 => "normal (eyes copy the game camera's settings)",
            1 => "eyes don't copy the game camera's HDRP settings",
            2 => "level 1 + no custom post-processing or custom passes",
            3 => "level 2 + no distortion/refraction, SSAO or screen-space shadows",
            _ => "level 3 + no post-processing at all",
        };

        private void ConfigureEyesFrom(Camera game, bool log)
        {
            _sourceCamera = game;
            var gameHd = game.GetComponent<HDAdditionalCameraData>();
            // Any setting out of range is clamped, so values above 4 act as level 4 and negative
            // values act as level 0.
            int level = Mathf.Clamp(Settings.EyeIsolation.Value, 0, MaxIsolationLevel);

            for (int i = 0; i < 2; i++)
            {
                var eye = _eyes[i];
                if (level == 0)
                {
                    // CopyFrom also copies the target, rect, transform and matrices, so everything
                    // below re-applies the eye's own values afterwards.
                    eye.CopyFrom(game);
                }
                else
                {
                    eye.cullingMask = game.cullingMask;
                    eye.clearFlags = game.clearFlags;
                    eye.backgroundColor = game.backgroundColor;
                    eye.useOcclusionCulling = game.useOcclusionCulling;
                }
                eye.ResetWorldToCameraMatrix();
                eye.ResetCullingMatrix();
                eye.rect = new Rect(0, 0, 1, 1);
                eye.targetTexture = _textures[i];
                eye.stereoTargetEye = StereoTargetEyeMask.None;
                // The depth is one below the game camera's, so the eyes render before the game
                // camera each frame.
                eye.allowDynamicResolution = false;
                // Render just before the game camera.
                eye.depth = game.depth - 1f;

                var eyeHd = eye.GetComponent<HDAdditionalCameraData>();
                if (eyeHd == null) eyeHd = eye.gameObject.AddComponent<HDAdditionalCameraData>();
                ConfigureHdCamera(eyeHd, gameHd, level);
            }

            if (log)
            {
                Plugin.Logger.LogInfo($"Eye cameras configured from '{game.name}' (isolation level {level}, AA {Settings.EyeAA.Value}, " +
                                      $"performance mode {Settings.EyePerformanceMode.Value}).");
            }
        }

        // The eye's HDRP data: copied from the game camera (level 0) or only its basics, then
        // the eye's own frame-setting overrides on top.
        private void ConfigureHdCamera(HDAdditionalCameraData hd, HDAdditionalCameraData src, int level)
        {
            if (src != null)
            {
                // CopyTo replaces all of the eye's HDRP data, so the eye's own overrides are
                // applied after it, never before.
                if (level == 0) src.CopyTo(hd);
                else
                {
                    hd.volumeLayerMask = src.volumeLayerMask;
                    hd.volumeAnchorOverride = src.volumeAnchorOverride;
                    hd.clearColorMode = src.clearColorMode;
                    hd.backgroundColorHDR = src.backgroundColorHDR;
                }
            }

            // CopyTo also brings over the game camera's resolution overrides;
            // reset them to a fresh camera's defaults.
            hd.screenSizeOverride = _freshScreenSizeOverride;
            hd.screenCoordScaleBias = _freshScreenCoordScaleBias;
            hd.materialMipBias = _freshMaterialMipBias;

            var fs = hd.m_RenderingPathCustomFrameSettings;
            // Without customRenderingSettings the override mask is treated as empty, so only the
            // fields set below count as overridden.
            var mask = hd.customRenderingSettings ? hd.renderingPathCustomFrameSettingsOverrideMask : default;
            // Comfort policy first, unconditionally.
            foreach (var field in ComfortOff) SetFrameSetting(ref fs, ref mask, field, false);
            if (Settings.EyePerformanceMode.Value)
            {
                foreach (var field in PerformanceOff) SetFrameSetting(ref fs, ref mask, field, false);
            }

            // Isolation levels strip work away.
            if (level >= 2)
            {
                SetFrameSetting(ref fs, ref mask, FrameSettingsField.CustomPostProcess, false);
                SetFrameSetting(ref fs, ref mask, FrameSettingsField.CustomPass, false);
            }
            if (level >= 3)
            {
                foreach (var field in new[]
                {
                    FrameSettingsField.Distortion,
                    FrameSettingsField.RoughDistortion,
                    FrameSettingsField.Refraction,
                    FrameSettingsField.SSAO,
                    FrameSettingsField.ScreenSpaceShadows,
                })
                    SetFrameSetting(ref fs, ref mask, field, false);
            }
            if (level >= 4)
            {
                SetFrameSetting(ref fs, ref mask, FrameSettingsField.Postprocess, false);
            }
            // Asymmetric projection is forced on for every eye at every isolation level, after all
            // the removals above, so no level can turn it off.
            SetFrameSetting(ref fs, ref mask, FrameSettingsField.AsymmetricProjection, true);

            hd.m_RenderingPathCustomFrameSettings = fs;
            hd.renderingPathCustomFrameSettingsOverrideMask = mask;
            hd.customRenderingSettings = true;

            hd.antialiasing = Settings.EyeAA.Value switch
            {
                EyeAntialiasing.None => HDAdditionalCameraData.AntialiasingMode.None,
                EyeAntialiasing.FXAA => HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
                EyeAntialiasing.TAA => HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing,
                EyeAntialiasing.SMAA => HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
                _ => src != null ? src.antialiasing : HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
            };
            hd.allowDynamicResolution = false;
            hd.allowDeepLearningSuperSampling = false;
            hd.flipYMode = HDAdditionalCameraData.FlipYMode.Automatic;
            // Persistent history keeps temporal data such as TAA history alive even though the eye
            // cameras only render while enabled.
            hd.hasPersistentHistory = true;
        }

        /// <summary>
        /// Sets one HDRP frame-setting bit and marks it overridden. It writes the raw bit words
        /// directly, so it works for any field id below 128.
        /// </summary>
        internal static void SetFrameSetting(ref FrameSettings fs, ref FrameSettingsOverrideMask mask,
                                             FrameSettingsField field, bool enabled)
        {
            int id = (int)field;
            // A field id picks a bit in one of two 64-bit words: ids 0-63 go to data1, ids 64 and
            // up to data2 with the id taken mod 64. For example, id 78 is bit 14 of data2.
            ulong bit = 1UL << (id & 63);
            if (id < 64)
            {
                unchecked { fs.bitDatas.data1 = enabled ? fs.bitDatas.data1 | bit : fs.bitDatas.data1 & ~bit; }
                // The override bit is set whether the field is switched on or off. Without it,
                // HDRP would keep the default value for that field and ignore the change.
                mask.mask.data1 |= bit;
            }
            else
            {
                unchecked { fs.bitDatas.data2 = enabled ? fs.bitDatas.data2 | bit : fs.bitDatas.data2 & ~bit; }
                mask.mask.data2 |= bit;
            }
        }

        private void SetEyesEnabled(bool enabled)
        {
            for (int i = 0; i < 2; i++)
                if (_eyes[i] != null && _eyes[i].enabled != enabled) _eyes[i].enabled = enabled;
        }

        // ------------------------------------------------------------------
        // Performance logging
        // ------------------------------------------------------------------
        // Every few seconds: the game's frame rate, SteamVR's present/drop/reprojection counts,
        // submit errors, the last frame's timing and the pose pairing.
        private void LogPerfStats()
        {
            _statsFrames++;
            _statsTimer += Time.unscaledDeltaTime;
            if (_statsTimer < StatsInterval) return;

            Compositor_CumulativeStats now = ReadCumulativeStats();
            // A lower present count means the compositor's counters started over. The old baseline
            // is dropped so the differences don't go negative.
            if (now.m_nNumFramePresents < _lastStats.m_nNumFramePresents)
                _lastStats = default; // compositor restarted since the last sample

            bool haveTiming = false;
            var timing = new Compositor_FrameTiming { m_nSize = (uint)Marshal.SizeOf<Compositor_FrameTiming>() };
            if (OpenVR.Compositor != null)
                haveTiming = OpenVR.Compositor.GetFrameTiming(ref timing, 0);

            var (paired, stale, other) = SubmitBridge.TakePairingStats();
            int errs = SubmitBridge.TakeSubmitErrorCount();
            string hudStats = _gameHud.TakeStats();
            string deskStats = _desk.TakeStats();
            Plugin.Logger.LogInfo(
                $"Perf: game {_statsFrames / _statsTimer:F0} fps" +
                $" | SteamVR presents={now.m_nNumFramePresents - _lastStats.m_nNumFramePresents} dropped={now.m_nNumDroppedFrames - _lastStats.m_nNumDroppedFrames} reprojected={now.m_nNumReprojectedFrames - _lastStats.m_nNumReprojectedFrames} timedOut={now.m_nNumTimedOut - _lastStats.m_nNumTimedOut}" +
                (errs > 0 ? $" SUBMIT ERRORS={errs}" : "") +
                (haveTiming ? $" | last frame: interval={timing.m_flClientFrameIntervalMs:F1}ms gpu={timing.m_flTotalRenderGpuMs:F1}ms" : "") +
                $" | poses paired={paired} stale={stale} other={other} syncs={_poseFlushes}" +
                $" ({(_poseFromCompositor ? "compositor" : "predicted")})" +
                (hudStats != null ? " | " + hudStats : "") +
                (deskStats != null ? " | " + deskStats : ""));

            _poseFlushes = 0;
            _lastStats = now;
            _statsFrames = 0;
            _statsTimer = 0f;
        }

        private static Compositor_CumulativeStats ReadCumulativeStats()
        {
            Compositor_CumulativeStats stats = default;
            OpenVR.Compositor?.GetCumulativeStats(ref stats, (uint)Marshal.SizeOf<Compositor_CumulativeStats>());
            return stats;
        }

        // ------------------------------------------------------------------
        // Tracking -> Unity pose for this frame
        // ------------------------------------------------------------------
        // Beyond this distance between the Unity camera and the camera entity it's not screen
        // shake but a separate camera path, and the HUD follows the Unity camera.
        private const float MaxScreenShake = 3f;

        // Unity's own camera versus the camera entity, as last logged.
        private bool _loggedShakeOffset;
        private float _loggedShake;

        /// <summary>
        /// Reads the HMD pose from the compositor or by prediction, applies any pending recenter
        /// and returns the head pose relative to the recenter. It returns false, with identity
        /// values, when tracking is invalid.
        /// </summary>
        private bool UpdateHeadPose(out Vector3 headPos, out Quaternion headRot)
        {
            headPos = Vector3.zero;
            headRot = Quaternion.identity;
            TrackedDevicePose_t head = default;
            bool valid = false;

            _poseFromCompositor = false;
            // The compositor's last poses, when that source is chosen.
            CVRCompositor compositor = OpenVR.Compositor;
            if (Settings.HeadPoseSource.Value == PoseSource.Compositor
                && compositor != null
                && compositor.GetLastPoses(_poses, _noGamePoses) == EVRCompositorError.None)
            {
                head = _poses[OpenVR.k_unTrackedDeviceIndex_Hmd];
                valid = head.bPoseIsValid;
                _poseFromCompositor = valid;
            }

            if (!valid)
            {
                // Otherwise predict the pose for when the next frame reaches the display.
                float secondsSinceVsync = 0f;
                ulong frameCounter = 0;
                _hmd.GetTimeSinceLastVsync(ref secondsSinceVsync, ref frameCounter);
                var propError = ETrackedPropertyError.TrackedProp_Success;
                float frequency = _hmd.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_DisplayFrequency_Float, ref propError);
                float vsyncToPhotons = _hmd.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_SecondsFromVsyncToPhotons_Float, ref propError);
                // Without a display frequency, 90 Hz is assumed. For example, at 90 Hz with 4 ms
                // since vsync and 11 ms vsync-to-photons, the prediction is 11.1 - 4 + 11 = 18.1
                // ms ahead.
                float frameDuration = frequency > 0f ? 1f / frequency : 1f / 90f;
                float predictedSeconds = frameDuration - secondsSinceVsync + vsyncToPhotons;

                _hmd.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, predictedSeconds, _poses);
                head = _poses[OpenVR.k_unTrackedDeviceIndex_Hmd];
                valid = head.bPoseIsValid;
            }
            // On an invalid pose, the stored pose and recenter state stay as they were.
            if (!valid) return false;
            _renderedPose = head.mDeviceToAbsoluteTracking;

            VRMath.ToUnity(_renderedPose, out var posUnity, out var rotUnity);

            if (_needsRecenter)
            {
                _needsRecenter = false;
                _recenterPos = posUnity;
                // Only yaw is taken at recenter time, so the horizon stays level whatever the
                // head's tilt.
                _recenterYawInv = Quaternion.Inverse(Quaternion.Euler(0, rotUnity.eulerAngles.y, 0));
                _recenterPose = _renderedPose;
                _haveRecenterPose = true;
            }

            // The head position is made relative to the recenter spot and then turned by the
            // inverse recenter yaw, so the recenter forward becomes the rig's forward.
            headPos = _recenterYawInv * (posUnity - _recenterPos);
            headRot = _recenterYawInv * rotUnity;
            return true;
        }

        // ------------------------------------------------------------------
        // Camera placement
        // ------------------------------------------------------------------
        // The rig: where the tracking origin sits in the world, its rotation and the world scale.
        private static void GetRig(Camera game, out Vector3 origin, out Quaternion rigRot, out float scale)
        {
            Transform t = game.transform;
            GetRig(t.position, t.rotation, out origin, out rigRot, out scale);
        }

        // Same rig math from an explicit camera pose.
        private static void GetRig(Vector3 cameraPos, Quaternion cameraRot,
                                   out Vector3 origin, out Quaternion rigRot, out float scale)
        {
            scale = Settings.WorldScale.Value;
            Quaternion yaw = Quaternion.Euler(0, cameraRot.eulerAngles.y, 0);
            // Without FollowCameraPitch the rig takes only yaw, so the horizon stays level while
            // the game camera pitches.
            rigRot = Settings.FollowCameraPitch.Value ? cameraRot : yaw;
            // The back offset always runs along the flat yaw, not the pitched rotation, so the
            // origin never rises or sinks with pitch.
            origin = cameraPos
                   + yaw * new Vector3(0, 0, -Settings.BackOffset.Value)
                   + Vector3.up * Settings.HeightOffset.Value;
        }

        // Anchor for the 2D HUD: its origin, direction and distance in raw tracking space.
        private HudAnchor ComputeHudAnchor(Camera game)
        {
            HudAnchor anchor = default;
            if (!_haveRecenterPose) return anchor;

            // The recenter position in raw tracking axes (z flipped back).
            Vector3 recenterTracking = new Vector3(_recenterPos.x, _recenterPos.y, -_recenterPos.z);
            anchor.Valid = true;
            anchor.Origin = recenterTracking;

            bool haveRig = GameCamera.TryRead(out GameCameraState rig);

            // Anchor on the game camera's pose, or the camera entity's position when it's
            // close by (the difference is screen shake).
            Transform gameTransform = game.transform;
            Vector3 anchorPos = gameTransform.position;
            Quaternion anchorRot = gameTransform.rotation;
            if (haveRig && rig.HaveCameraPos)
            {
                float shake = (gameTransform.position - rig.CameraPos).magnitude;
                // When the two are closer than MaxScreenShake (3 game m), the camera entity's
                // position is used instead, so the HUD ignores shake.
                if (shake < MaxScreenShake) anchorPos = rig.CameraPos;
                LogScreenShake(shake);
            }

            // Feet-anchored HUD: the panel toward the character's feet, tilted by the pitch offset.
            if (Settings.HudAnchorMode.Value == HudAnchorMode.Feet && haveRig)
            {
                Vector3 dir = WorldToTracking(anchorPos, anchorRot, rig.Feet) - recenterTracking;
                float len = dir.magnitude;
                // A feet direction shorter than 5 cm can't be normalised reliably, so the
                // flat-forward fallback below is used instead.
                if (len > 0.05f)
                {
                    anchor.Direction = WithPitchOffset(dir / len, Settings.HudPitchOffset.Value);
                    anchor.Distance = GroundSafeDistance(anchorPos, anchorRot, rig.Feet, anchor.Direction);
                    return anchor;
                }
            }

            // Otherwise: the recenter forward, flattened, pitched by HudPitch.
            float xFwd = -_recenterPose.m2;   // forward, raw tracking
            float zFwd = -_recenterPose.m10;
            float h = Mathf.Sqrt(xFwd * xFwd + zFwd * zFwd);
            // When the recentred headset looked straight up or down, there is no flat heading, so
            // -Z is used as forward.
            if (h < 0.001f) { xFwd = 0; zFwd = -1; }
            else { xFwd /= h; zFwd /= h; }
            float p = HudPitch(game) * Mathf.Deg2Rad;

            anchor.Direction = new Vector3(xFwd * Mathf.Cos(p), Mathf.Sin(p), zFwd * Mathf.Cos(p));
            anchor.Distance = haveRig ? GroundSafeDistance(anchorPos, anchorRot, rig.Feet, anchor.Direction) : Settings.HudDistance.Value;
            return anchor;
        }

        // Pulls the HUD panel closer when its lower edge would otherwise appear below the
        // character's feet; the result is clamped to 0.2–10 m.
        private float GroundSafeDistance(Vector3 cameraPos, Quaternion cameraRot, Vector3 feetWorld,
                                         Vector3 dirTracking)
        {
            float panel = Settings.HudDistance.Value;
            GetRig(cameraPos, cameraRot, out var rigOrigin, out var rigRot, out float scale);

            float verticalC = -Vector3.Dot(  // downward component of the panel direction in the world
                rigRot * (_recenterYawInv * new Vector3(dirTracking.x, dirTracking.y, -dirTracking.z)),
                Vector3.up);
            // This is the horizontal part of a unit direction, from sin² + cos² = 1. Max(0) guards
            // against rounding just above 1.
            float horizontalC = Mathf.Sqrt(Mathf.Max(0f, 1f - verticalC * verticalC));

            // Height of the rig origin above the feet, in tracking meters.
            float hFeet = (rigOrigin.y - feetWorld.y) / scale;
            // The panel's half height per unit of distance.
            float edge = 0.5f * Settings.HudWidth.Value
                       * Screen.height / Screen.width
                       / Mathf.Max(panel, 0.05f);
            // How far down the panel's lower edge reaches per unit of distance, scaled by the stereo strength.
            float edgeDrop = Mathf.Max(1f, Settings.StereoStrength.Value)
                           * (verticalC + edge * horizontalC);
            if (hFeet > 0f && edgeDrop > 1e-4f)
                panel = Mathf.Min(panel, Settings.HudGroundMargin.Value * hFeet / edgeDrop);
            return Mathf.Clamp(panel, 0.2f, 10f);
        }

        // Logs how far the Unity camera sits from the camera entity: the first sample, then
        // each time it at least doubles.
        private void LogScreenShake(float shake)
        {
            if (!_loggedShakeOffset)
            {
                _loggedShakeOffset = true;
                _loggedShake = shake;
                Plugin.Logger.LogInfo(
                    $"Unity camera vs camera entity: {shake:F3} game m apart (screen shake; the HUD ignores it).");
            }
            else if (shake > Mathf.Max(0.02f, 2f * _loggedShake))
            {
                _loggedShake = shake;
                Plugin.Logger.LogInfo(
                    $"Screen shake: up to {shake:F3} game m" + (shake >= MaxScreenShake ? " (too far apart to be shake; the HUD follows the Unity camera)." : "."));
            }
        }

        // A world point in raw tracking space.
        private Vector3 WorldToTracking(Vector3 cameraPos, Quaternion cameraRot, Vector3 world)
        {
            GetRig(cameraPos, cameraRot, out var rigOrigin, out var rigRot, out float scale);
            Vector3 rigSpace = Quaternion.Inverse(rigRot) * (world - rigOrigin) / scale; // in tracking meters
            Vector3 trackingPos = _recenterPos + Quaternion.Inverse(_recenterYawInv) * rigSpace;
            return new Vector3(trackingPos.x, trackingPos.y, -trackingPos.z); // back to raw tracking axes
        }

        // Ground reticle and the screen/HUD cursor, decided once per frame.
        private void UpdateCursors(bool inWorld)
        {
            bool normalCursor = false;
            // The game's cursor state may be unavailable. Any error counts as a non-normal cursor,
            // so no reticle is shown.
            try { normalCursor = CursorController._CursorType == CursorType.Normal; } catch { }

            // The world reticle is wanted only over gameplay (the game's normal cursor)
            // with the raised screen down.
            _reticleWanted = Settings.ReticleEnabled.Value && inWorld
                && normalCursor
                && !_screen.Visible && !_overlaysFailed && GameCamera.TryReadAim(out _);

            // The screen/HUD cursor: over the raised screen, or over the HUD when the reticle isn't up.
            _cursor.Tick(Settings.ScreenCursor.Value
                && (_screen.Visible || (_hud.Visible && !_reticleWanted)));
        }

        // Pitches a tracking-space direction up (positive) or down (negative) about its flat
        // perpendicular; directions pointing straight up or down are left alone.
        private static Vector3 WithPitchOffset(Vector3 direction, float offsetDegrees)
        {
            if (Mathf.Abs(offsetDegrees) < 0.001f) return direction;
            float hx = Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z);
            if (hx < 1e-3f) return direction; // already straight up or down: no heading to tilt
            float p = Mathf.Atan2(direction.y, hx) + offsetDegrees * Mathf.Deg2Rad;
            // The pitch is clamped to ±1.5 rad, about ±86°, so the heading is never lost.
            p = Mathf.Clamp(p, -1.5f, 1.5f);
            float fx = direction.x / hx, fz = direction.z / hx;
            return new Vector3(fx * Mathf.Cos(p), Mathf.Sin(p), fz * Mathf.Cos(p));
        }

        private void PlaceEyes(Camera game, Vector3 headPos, Quaternion headRot)
        {
            GetRig(game, out Vector3 rigOrigin, out Quaternion rigRot, out float scale);
            // Near clip is set in tracking meters; the rig scale turns it into world units.
            float near = Mathf.Max(game.nearClipPlane, Settings.NearClipMeters.Value * scale);
            // The far plane is at least ten times the near plane, to keep the depth range usable.
            float far = Mathf.Max(game.farClipPlane, near * 10f);
            float stereo = Settings.StereoStrength.Value;

            for (int i = 0; i < 2; i++)
            {
                var eye = _eyes[i];
                var which = i == 0 ? EVREye.Eye_Left : EVREye.Eye_Right;

                VRMath.ToUnity(_hmd.GetEyeToHeadTransform(which), out Vector3 offset, out var eyeRot);
                // StereoStrength scales only the eye separation. A value of 1 gives the headset's
                // real IPD.
                Vector3 eyePos = headPos + headRot * (offset * stereo);

                eye.transform.SetPositionAndRotation(
                    rigOrigin + rigRot * (eyePos * scale),
                    rigRot * headRot * eyeRot);
                eye.nearClipPlane = near;
                eye.farClipPlane = far;
                // The headset's own per-eye projection, not the game camera's FOV.
                eye.fieldOfView = _eyeFov[i];
                eye.aspect = _eyeAspect[i];
                // The projection is set last and overrides the fov and aspect above, which keep
                // Unity's own fields consistent with it.
                eye.projectionMatrix = VRMath.Projection(_hmd, which, near, far);
            }

            // Only the left eye's view is kept, for LogEyeState's comparison.
            _lastPlacedView = _eyes[0].worldToCameraMatrix;
        }
    }
}
