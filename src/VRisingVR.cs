/*
 * Reads the mod's options from a BepInEx config file into static entries and runs the OpenVR
 * compositor calls on Unity's render thread. Settings.Bind fills every entry once; other code
 * reads them through their Value. SubmitBridge takes work from the calling thread by writing it
 * into a small ring of slots and issuing a GL plugin event whose id encodes both the kind of work
 * and the slot. OnRenderEvent then runs each event on the render thread in issue order: an eye
 * submit followed by a pose wait, an overlay texture update, or the shutdown. The two threads
 * share only counters, flags and an error string, read and written through Interlocked and
 * Volatile, which the calling thread polls with the Take methods.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Valve.VR;
using Key = UnityEngine.InputSystem.Key;

namespace VRisingVR;

/// <summary>
/// Mod settings: set once in the main plugin and read by every class that needs an option. Add a new
/// option to <see cref="Bind"/> and use it anywhere as <c>Settings.Name.Value</c>.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Holds the ConfigFile that Bind was given. It is null until Bind runs.
    /// </summary>
    public static ConfigFile File;

    /// <summary>
    /// Every entry below is null until Bind has run, so reading a Value any earlier throws a
    /// NullReferenceException.
    /// </summary>
    public static ConfigEntry<PoseSource> HeadPoseSource;
    public static ConfigEntry<Key> CaptureKey;
    public static ConfigEntry<Key> SettingsKey;
    public static ConfigEntry<bool> AutoStart;
    public static ConfigEntry<float> WorldScale;
    public static ConfigEntry<float> HeightOffset;
    public static ConfigEntry<float> BackOffset;
    public static ConfigEntry<bool> FollowCameraPitch;
    public static ConfigEntry<float> RenderScale;
    public static ConfigEntry<bool> DesktopMirror;
    public static ConfigEntry<float> NearClipMeters;
    public static ConfigEntry<float> StereoStrength;
    public static ConfigEntry<EyeAntialiasing> EyeAA;
    public static ConfigEntry<bool> EyePerformanceMode;
    public static ConfigEntry<bool> HudEnabled;
    public static ConfigEntry<float> HudDistance;
    public static ConfigEntry<float> HudWidth;
    public static ConfigEntry<bool> HudFollowCameraPitch;
    public static ConfigEntry<float> HudPitchOffset;
    public static ConfigEntry<HudAnchorMode> HudAnchorMode;
    public static ConfigEntry<float> HudGroundMargin;
    public static ConfigEntry<bool> ReticleEnabled;
    public static ConfigEntry<float> ReticleSize;
    public static ConfigEntry<float> ReticleHiddenAlpha;
    public static ConfigEntry<bool> BarsEnabled;
    public static ConfigEntry<OverheadHudMode> BarsHudPanel;
    public static ConfigEntry<float> BarWidthMeters;
    public static ConfigEntry<float> BarMinAngle;
    public static ConfigEntry<float> BarMaxAngle;
    public static ConfigEntry<float> BarLiftMeters;
    public static ConfigEntry<bool> ScreenInMenus;
    public static ConfigEntry<bool> ScreenInWorld;
    public static ConfigEntry<float> ScreenDistance;
    public static ConfigEntry<float> ScreenWidth;
    public static ConfigEntry<bool> ScreenFlipVertical;
    public static ConfigEntry<bool> ScreenCursor;
    public static ConfigEntry<DeskWindowMode> DeskMode;
    public static ConfigEntry<ChromaKeyColor> DeskColor;
    public static ConfigEntry<float> DeskLookDownAngle;
    public static ConfigEntry<float> DeskForward;
    public static ConfigEntry<float> DeskRight;
    public static ConfigEntry<float> DeskBelowEyes;
    public static ConfigEntry<float> DeskWidth;
    public static ConfigEntry<float> DeskDepth;
    public static ConfigEntry<string> DeskKey;
    public static ConfigEntry<string> DeskMoveKey;
    public static ConfigEntry<float> DeskMoveSpeed;
    public static ConfigEntry<float> DeskYaw;
    public static ConfigEntry<float> DeskRotateStep;
    public static ConfigEntry<Key> ToggleKey;
    public static ConfigEntry<Key> ScreenToggleKey;
    public static ConfigEntry<Key> IsolationKey;
    public static ConfigEntry<int> EyeIsolation;
    public static ConfigEntry<Key> RecenterKey;
    public static ConfigEntry<Key> ScaleDownKey;
    public static ConfigEntry<Key> ScaleUpKey;
    public static ConfigEntry<float> ScaleStep;

    public static void Bind(ConfigFile cfg)
    {
        File = cfg;
        // Each Bind call returns the value saved in the file under its section and key, or writes
        // the default if none is there. Renaming a section or key therefore drops a user's saved
        // value and falls back to the default.
        HeadPoseSource = cfg.Bind("View", "PoseSource", PoseSource.Compositor,
            "Compositor: render with SteamVR's own pose for each frame (recommended). "
            + "Predicted: the mod's own prediction.");
        CaptureKey = cfg.Bind("Keys", "Capture3D", Key.F5,
            "Save both eye images, the HUD layer and the desktop view to BepInEx/VRisingVR_captures, "
            + "for diagnosis.");
        SettingsKey = cfg.Bind("Keys", "SettingsPanel", Key.F4, "Open/close the in-game VR settings panel.");
        AutoStart = cfg.Bind("General", "AutoStart", true,
            "Start VR automatically when the game launches. The toggle key turns it off and on.");
        // The AcceptableValueRange makes BepInEx clamp the value to 1 to 50, both when the file is
        // read and when the value is set.
        WorldScale = cfg.Bind("View", "WorldScale", 14.05f,
            new ConfigDescription("Game meters per real meter. Higher = the world looks smaller, like a tabletop.",
                new AcceptableValueRange<float>(1f, 50f)));
        HeightOffset = cfg.Bind("View", "HeightOffset", 2.57f,
            "Extra height (game meters) added above the game camera position.");
        BackOffset = cfg.Bind("View", "BackOffset", 0f,
            "Extra distance (game meters) pulled back from the game camera, along its facing direction.");
        FollowCameraPitch = cfg.Bind("View", "FollowCameraPitch", false,
            "Tilt the VR view with the game camera's downward pitch. Off keeps the horizon level "
            + "(more comfortable); look down to see the board.");
        RenderScale = cfg.Bind("View", "RenderScale", 1f,
            new ConfigDescription("Multiplier on SteamVR's recommended per-eye resolution (each eye is a "
                + "full HDRP render). Applied when VR starts.", new AcceptableValueRange<float>(0.5f, 2f)));
        DesktopMirror = cfg.Bind("View", "DesktopMirror", true,
            "While VR runs in the world, skip the game's own desktop render and show the left eye in the "
            + "window (with the game's UI) instead. Saves a whole extra render each frame. Off: the "
            + "desktop shows the game as usual.");
        NearClipMeters = cfg.Bind("View", "NearClipMeters", 0.3f,
            new ConfigDescription("Nothing closer than this many real-world meters to your eyes is drawn "
                + "(scaled by WorldScale). Keeps trees, cliffs and roofs around the camera from filling "
                + "your view.", new AcceptableValueRange<float>(0.02f, 3f)));
        StereoStrength = cfg.Bind("View", "StereoStrength", 1f,
            new ConfigDescription("Eye separation multiplier. Lower = less depth, easier on the eyes; "
                + "1 = true to scale.", new AcceptableValueRange<float>(0f, 1.5f)));
        EyeAA = cfg.Bind("View", "Antialiasing", EyeAntialiasing.SMAA,
            "Anti-aliasing for the VR eye views. TAA smears during head turns at VR frame rates; "
            + "Game copies the game's setting.");
        EyePerformanceMode = cfg.Bind("View", "PerformanceMode", true,
            "Turn off the most expensive HDRP effects in the eye views: volumetric fog and clouds, "
            + "screen-space reflections and GI, contact shadows.");

        HudEnabled = cfg.Bind("HUD", "Enabled", true,
            "In the world, show the game's HUD, pause menu, map and other UI as a transparent layer "
            + "over the VR view.");
        HudDistance = cfg.Bind("HUD", "Distance", 0.59f,
            "Distance of the HUD layer in meters. Keep it nearer than the board, or the HUD is drawn "
            + "over things that look closer than it.");
        HudWidth = cfg.Bind("HUD", "Width", 0.71f,
            "Width of the HUD layer in meters at the full Distance (0.71 at 0.59 m spans about 62 "
            + "degrees). When the ground pulls the HUD closer, the width shrinks with it so the HUD "
            + "keeps its size in view.");
        HudFollowCameraPitch = cfg.Bind("HUD", "FollowCameraPitch", true,
            "Tilt the HUD down to where the game camera looks (your character), so it frames the board "
            + "like the desktop HUD.");
        HudPitchOffset = cfg.Bind("HUD", "PitchOffset", 0f,
            "Extra tilt of the HUD in degrees (negative = lower).");
        // The enum is written with its namespace because inside this class the name HudAnchorMode
        // refers to the field being assigned, not to the type.
        HudAnchorMode = cfg.Bind("HUD", "Anchor", VRisingVR.HudAnchorMode.Feet,
            "Feet: center the HUD on your character's feet. CameraPitch: tilt with the game camera.");
        ReticleEnabled = cfg.Bind("Cursor", "GroundCursor", true,
            "In gameplay, show the aim cursor on the ground in 3D, where your attacks go, instead of on "
            + "the HUD. The HUD cursor comes back while a menu (inventory, map, ...) is open.");
        ReticleSize = cfg.Bind("Cursor", "GroundCursorSize", 0.4f,
            new ConfigDescription("Width of the ground cursor in game meters, so it keeps its size "
                + "relative to the world (a character is about 1.8 game meters tall; 0.4 matches the "
                + "desktop cursor at normal zoom).", new AcceptableValueRange<float>(0.1f, 3f)));
        ReticleHiddenAlpha = cfg.Bind("Cursor", "GroundCursorHiddenAlpha", 0.3f,
            new ConfigDescription("Opacity of the parts of the ground cursor hidden behind characters, "
                + "trees, etc. The game aims through characters at the ground behind them, so this keeps "
                + "the aim point visible when you target an enemy. It also shows faintly over your own "
                + "character; 0 hides those parts completely.",
                new AcceptableValueRange<float>(0f, 1f)));
        // Only the section name places this entry under HUD. Where the call sits among the other
        // Bind calls makes no difference to that.
        HudGroundMargin = cfg.Bind("HUD", "GroundMargin", 0.8f,
            new ConfigDescription("Keeps the HUD from sinking into the ground when zoomed in: its lowest "
                + "edge may come down at most this fraction of the way from your eyes to the ground under "
                + "your character, and the HUD moves closer instead. Assumes flat ground at the "
                + "character's feet, so a slope rising toward you can still cut in. Needs the game's camera "
                + "state, so it is off for a moment after loading into the world.",
                new AcceptableValueRange<float>(0.2f, 1f)));
        BarsEnabled = cfg.Bind("Bars", "Enabled", true,
            "Draw the game's overhead health bars, names and levels (yours and other characters') above "
            + "the characters in the 3D view.");
        BarsHudPanel = cfg.Bind("Bars", "HudPanel", OverheadHudMode.CutBars,
            "While the 3D bars are on: CutBars moves the game's overhead bars, names, levels, icons and "
            + "blood types from the flat VR HUD into 3D (the interact prompt stays on the HUD); HideCanvas "
            + "leaves the game's whole overhead layer off the HUD and draws plain bars in 3D, without names; "
            + "Keep shows the overhead layer on the HUD as the desktop does. The desktop is never changed.");
        BarWidthMeters = cfg.Bind("Bars", "WidthMeters", 0.08f,
            new ConfigDescription("Width of a bar on the tabletop in real-world meters (it scales with the "
                + "world). The name, level and icons keep their size relative to the bar, as on the desktop.",
                new AcceptableValueRange<float>(0.01f, 0.5f)));
        // The minimum and maximum angles are each clamped only to their own range. Nothing here
        // keeps MinAngleDegrees at or below MaxAngleDegrees.
        BarMinAngle = cfg.Bind("Bars", "MinAngleDegrees", 3.5f,
            new ConfigDescription("Bars never look narrower than this many degrees, so far ones stay "
                + "readable. Set it equal to MaxAngleDegrees for a constant size in view.",
                new AcceptableValueRange<float>(0.5f, 30f)));
        BarMaxAngle = cfg.Bind("Bars", "MaxAngleDegrees", 12f,
            new ConfigDescription("Bars never look wider than this many degrees (close up).",
                new AcceptableValueRange<float>(0.5f, 45f)));
        BarLiftMeters = cfg.Bind("Bars", "LiftMeters", 0.006f,
            new ConfigDescription("Extra real-world height above the point where the game anchors its own bar.",
                new AcceptableValueRange<float>(-0.1f, 0.2f)));
        ScreenInMenus = cfg.Bind("Screen", "ShowInMenus", true,
            "Show a virtual screen that mirrors the game window in the main menu and loading screens.");
        ScreenInWorld = cfg.Bind("Screen", "ShowInWorld", false,
            "Also show the virtual screen in the world, so the HUD, pause menu and map are visible. F7 toggles it.");
        ScreenDistance = cfg.Bind("Screen", "Distance", 3.1f,
            "Distance of the virtual screen in meters. It is placed in front of you when first shown or re-centered.");
        ScreenWidth = cfg.Bind("Screen", "Width", 3f,
            "Width of the virtual screen in meters.");
        ScreenFlipVertical = cfg.Bind("Screen", "FlipVertical", false,
            "Flip the virtual screen vertically. Use this if it appears upside down.");
        ScreenCursor = cfg.Bind("Screen", "ShowCursor", true,
            "Draw the mouse cursor on the virtual screen.");

        DeskMode = cfg.Bind("DeskWindow", "Mode", DeskWindowMode.Hold,
            "When the window onto your real desk shows (Steam Frame with the chroma-key tool, see the "
            + "README). Hold: while you hold the desk window key. Toggle: the key turns it on and off. "
            + "LookDown: while you look down past LookDownAngle (the key turns this off and on). "
            + "Always: all the time (the key turns it off and on). Off: never. "
            + "It also shows while the VR settings panel is open, so you can line it up.");
        DeskColor = cfg.Bind("DeskWindow", "KeyColor", ChromaKeyColor.Green,
            "The colour the window is filled with. Pick the same colour in the chroma-key panel on the headset (same presets).");
        DeskLookDownAngle = cfg.Bind("DeskWindow", "LookDownAngle", 50f,
            new ConfigDescription("LookDown mode: degrees below the horizon your head must point before "
                + "the window shows. This only works if you tilt your head further down to look at your "
                + "keyboard than to look at your character, which the tabletop view often doesn't need. "
                + "The log's Perf line shows where your head points with the window hidden and shown.",
                new AcceptableValueRange<float>(10f, 85f)));
        DeskForward = cfg.Bind("DeskWindow", "Forward", 0.45f,
            new ConfigDescription("How far ahead of your eyes (where they were at the last recenter) the "
                + "window's center is, in meters. Moving the window with MoveKey and the mouse sets "
                + "this and Right.", new AcceptableValueRange<float>(0.1f, 1.5f)));
        DeskRight = cfg.Bind("DeskWindow", "Right", 0f,
            new ConfigDescription("How far right of your eyes the window's center is, in meters (negative = left).",
                new AcceptableValueRange<float>(-1f, 1f)));
        DeskBelowEyes = cfg.Bind("DeskWindow", "BelowEyes", 0.45f,
            new ConfigDescription("How far below your eyes (at the last recenter) your desk's surface is, "
                + "in meters. The window lies flat at that height.", new AcceptableValueRange<float>(0.1f, 1.2f)));
        DeskWidth = cfg.Bind("DeskWindow", "Width", 0.8f,
            new ConfigDescription("Width of the window in meters, left to right. 0.8 covers a keyboard "
                + "with a mouse beside it.", new AcceptableValueRange<float>(0.2f, 2f)));
        DeskDepth = cfg.Bind("DeskWindow", "Depth", 0.35f,
            new ConfigDescription("Depth of the window in meters, front to back.", new AcceptableValueRange<float>(0.1f, 1f)));
        // This entry is a plain string rather than a Key, since it may list several keys and mouse
        // buttons. Bind itself does not parse or check it.
        DeskKey = cfg.Bind("DeskWindow", "Key", "MouseBack",
            "Hold it to see your desk (Hold mode), or press it to turn the window on and off (the other "
            + "modes). One or more, separated by commas: key names (G, V, H, F3, CapsLock, Digit5, "
            + "Numpad0, Semicolon, ...) or mouse buttons (MouseBack and MouseForward are the side "
            + "buttons, MouseMiddle the wheel). The rear side button is easiest to hold while you "
            + "move, but V Rising also uses it by "
            + "default, as the second binding of Interrupt Ability Cast (its Mouse 3): clear that in "
            + "the game's controls.");
        DeskMoveKey = cfg.Bind("DeskWindow", "MoveKey", "G",
            "Hold it to see your desk and move the window with the mouse (right and left, forward and "
            + "back) and turn it with the scroll wheel; it stays where you let go. One or more, "
            + "separated by commas: key names (G, V, H, F3, CapsLock, Digit5, Numpad0, Semicolon, ...) "
            + "or mouse buttons (MouseBack and MouseForward are the side buttons, MouseMiddle the "
            + "wheel). G is a key V Rising doesn't use. The game also zooms with the wheel meanwhile.");
        // The unit is millimeters per cursor pixel. At the default 0.3, moving the cursor 100
        // pixels moves the window 30 mm.
        DeskMoveSpeed = cfg.Bind("DeskWindow", "MoveSpeed", 0.3f,
            new ConfigDescription("How far the window moves per pixel the mouse cursor moves while you "
                + "hold MoveKey, in millimeters.", new AcceptableValueRange<float>(0.05f, 2f)));
        DeskYaw = cfg.Bind("DeskWindow", "Yaw", 0f,
            new ConfigDescription("How far the window is turned on the desk, clockwise seen from above, "
                + "in degrees. The scroll wheel sets it while you hold MoveKey.",
                new AcceptableValueRange<float>(-180f, 180f)));
        DeskRotateStep = cfg.Bind("DeskWindow", "RotateStep", 5f,
            new ConfigDescription("Degrees the window turns per scroll wheel notch while you hold MoveKey "
                + "(scrolling away from you turns it clockwise). Negative turns it the other way.",
                new AcceptableValueRange<float>(-45f, 45f)));
        // The default keys are F4 through F11, each a different key. Nothing here stops a user
        // from giving two entries the same key.
        ToggleKey = cfg.Bind("Keys", "ToggleVR", Key.F8, "Start/stop VR.");
        IsolationKey = cfg.Bind("Keys", "CycleEyeIsolation", Key.F6,
            "Diagnostics: cycle how much of the game's rendering the VR eye views use "
            + "(see Debug.EyeIsolation).");
        // The value is an integer level from 0 to 4. Each level turns off everything the level
        // below it turns off, plus more.
        EyeIsolation = cfg.Bind("Debug", "EyeIsolation", 0,
            new ConfigDescription("0 = normal; 1 = don't copy the game camera's HDRP settings; "
                + "2 = also no custom post-processing/passes; 3 = also no distortion, refraction, SSAO or "
                + "screen-space shadows; 4 = also no post-processing at all.",
                new AcceptableValueRange<int>(0, 4)));
        ScreenToggleKey = cfg.Bind("Keys", "ToggleScreen", Key.F7,
            "Show/hide the virtual screen while in the world (e.g. to see the HUD).");
        RecenterKey = cfg.Bind("Keys", "Recenter", Key.F9, "Re-center your head on the game camera.");
        ScaleDownKey = cfg.Bind("Keys", "ScaleDown", Key.F10, "Decrease WorldScale (world looks bigger).");
        ScaleUpKey = cfg.Bind("Keys", "ScaleUp", Key.F11, "Increase WorldScale (world looks smaller).");
        // ScaleStep has no AcceptableValueRange, so it may be zero or negative. The clamp on
        // WorldScale still bounds the result.
        ScaleStep = cfg.Bind("Keys", "ScaleStep", 1f, "WorldScale change per key press.");
    }
}

/// <summary>
/// Runs the OpenVR compositor calls on Unity's render thread. Eye submits (with their pose) and the
/// pose wait after them, overlay texture updates and the shutdown are queued as plugin events and
/// run there in the order they were queued.
/// </summary>
internal static class SubmitBridge
{
    /// <summary>
    /// This is the native signature that GL.IssuePluginEvent calls back with the event id. StdCall
    /// matches that native callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void RenderEventFn(int eventId);

    /// <summary>
    /// One queued eye frame: the native texture pointers for both eyes and the head pose they were
    /// rendered with. That pose goes to the compositor unchanged.
    /// </summary>
    private struct Frame
    {
        public IntPtr Left, Right;
        public HmdMatrix34_t Pose;
    }
    /// <summary>
    /// The frame slots form a ring. QueueSubmit reuses slot 0 on its ninth call, so a frame still
    /// waiting for the render thread after eight newer submits would be overwritten.
    /// </summary>
    private const int SlotCount = 8;
    /// <summary>
    /// The delegate is kept in a static field so the garbage collector cannot collect it while
    /// native code holds the function pointer made from it.
    /// </summary>
    private static readonly RenderEventFn s_callback = OnRenderEvent;
    private static readonly IntPtr s_callbackPtr = Marshal.GetFunctionPointerForDelegate(s_callback);
    private static readonly Frame[] s_frames = new Frame[SlotCount];
    /// <summary>
    /// Only QueueSubmit advances this index, on the thread that calls it, so it needs no locking.
    /// </summary>
    private static int s_nextSlot;
    private static int s_nextOverlaySlot;
    /// <summary>
    /// The struct is allocated once in unmanaged memory and reused for every eye submit. Its
    /// address never moves, so it needs no pinning while the compositor reads it.
    /// </summary>
    private static readonly unsafe VRTextureWithPose_t* s_tex =
        (VRTextureWithPose_t*)Marshal.AllocHGlobal(sizeof(VRTextureWithPose_t));
    /// <summary>
    /// Both arrays are sized to the maximum tracked device count, which WaitGetPoses fills in. Only
    /// the HMD entry of the render poses is read afterwards.
    /// </summary>
    private static readonly TrackedDevicePose_t[] s_renderPoses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
    private static readonly TrackedDevicePose_t[] s_gamePoses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];

    // The head poses of the last two pose waits on the render thread. Each submitted frame's pose is
    // compared with them to count whether it matches the newest wait, the one before, or neither.
    private static HmdMatrix34_t s_lastWaitPose;
    /// <summary>
    /// Paired with s_lastWaitPose: after each pose wait, the older of the two shifts into this
    /// field.
    /// </summary>
    private static HmdMatrix34_t s_previousWaitPose;
    /// <summary>
    /// False until the first pose wait after start or reset. Until then no frame is sorted into
    /// paired, stale or other.
    /// </summary>
    private static bool s_haveWaitPose;
    /// <summary>
    /// These three counts are incremented on the render thread and read and cleared by
    /// TakePairingStats.
    /// </summary>
    private static int s_paired;
    private static int s_stale;
    private static int s_other;

    /// <summary>
    /// The render thread writes this message and TakePendingError takes it. A newer message
    /// replaces one that was never taken.
    /// </summary>
    private static string s_pendingError;
    /// <summary>
    /// This flag is shared by Submit failures and by exceptions in OnRenderEvent, so only the first
    /// of either is reported until ResetErrorState clears it.
    /// </summary>
    private static volatile bool s_errorLogged;
    // Failed eye submits since the last TakeSubmitErrorCount.
    private static int s_submitErrors;

    /// <summary>
    /// Returns and clears the error reported by the render-thread work, or null. Each kind of error
    /// is reported once until <see cref="ResetErrorState"/>.
    /// </summary>
    public static string TakePendingError() => Interlocked.Exchange(ref s_pendingError, null);

    /// <summary>Returns and clears how many eye submits failed since the last call.</summary>
    public static int TakeSubmitErrorCount() => Interlocked.Exchange(ref s_submitErrors, 0);

    /// <summary>
    /// Clears the error flags and counters and the pose bookkeeping, and counts every queued submit's
    /// pose wait as returned.
    /// </summary>
    public static void ResetErrorState()
    {
        // Turning this off keeps the next frame from being compared with a wait pose from before
        // the reset.
        s_haveWaitPose = false;
        // Whatever was in flight is gone; do not wait for answers that will never come.
        Volatile.Write(ref s_posesReturned, Volatile.Read(ref s_submitsQueued));
        s_errorLogged = false;
        s_overlayErrorLogged = false;
        Interlocked.Exchange(ref s_pendingError, null);
        Interlocked.Exchange(ref s_submitErrors, 0);
    }

    // The render thread does not log; the message is kept for TakePendingError.
    private static void ReportError(string message) => Volatile.Write(ref s_pendingError, message);

    /// <summary>
    /// This flag is kept apart from s_errorLogged, so one overlay error and one submit error can
    /// each be reported.
    /// </summary>
    private static volatile bool s_overlayErrorLogged;

    /// <summary>
    /// Event ids fall into ranges that do not overlap: 0 to 7 for eye submit slots, 100 to 115 for
    /// overlay slots, and 1000 for shutdown. OnRenderEvent dispatches on the id alone. For example,
    /// overlay slot 3 is sent as id 103.
    /// </summary>
    private const int OverlayEventBase = 100;
    /// <summary>
    /// As with the frame ring, a seventeenth overlay update overwrites slot 0 whether or not the
    /// render thread has used it yet.
    /// </summary>
    private const int OverlaySlotCount = 16;
    private const int ShutdownEvent = 1000;
    private struct OverlayTexture
    {
        /// <summary>
        /// The OpenVR overlay handle. Zero makes SetOverlayTexture skip the event.
        /// </summary>
        public ulong Overlay;
        public IntPtr Texture;
    }
    private static readonly OverlayTexture[] s_overlayTextures = new OverlayTexture[OverlaySlotCount];

    // How many submits have been queued to the render thread and how many of their pose waits
    // have finished there.
    private static int s_submitsQueued;
    /// <summary>
    /// This counter only grows, by one per finished or failed submit event, or jumps to
    /// s_submitsQueued when MarkPosesReturned or ResetErrorState runs. It never goes past
    /// s_submitsQueued.
    /// </summary>
    private static int s_posesReturned;
    /// <summary>
    /// True while at least one queued submit's pose wait has not yet finished on the render thread.
    /// </summary>
    public static bool PosesPending => Volatile.Read(ref s_posesReturned) != Volatile.Read(ref s_submitsQueued);

    /// <summary>Counts every queued submit's pose wait as returned.</summary>
    public static void MarkPosesReturned() =>
        Volatile.Write(ref s_posesReturned, Volatile.Read(ref s_submitsQueued));

    /// <summary>
    /// Returns and clears the render thread's pose matching counts since the last call: frames whose
    /// pose matched the newest wait, the one before it, or neither.
    /// </summary>
    public static (int paired, int stale, int other) TakePairingStats() =>
        (Interlocked.Exchange(ref s_paired, 0), Interlocked.Exchange(ref s_stale, 0),
         Interlocked.Exchange(ref s_other, 0));

    /// <summary>
    /// Queues one stereo frame on the calling thread. The slot is filled and the queued count
    /// raised before the event is issued. If the count went up after the event, the render thread's
    /// capped increment could run first and be lost, leaving PosesPending true.
    /// </summary>
    public static void QueueSubmit(IntPtr left, IntPtr right, HmdMatrix34_t pose)
    {
        int slot = s_nextSlot;
        s_nextSlot = (s_nextSlot + 1) % SlotCount;
        s_frames[slot] = new Frame { Left = left, Right = right, Pose = pose };
        Interlocked.Increment(ref s_submitsQueued);
        // For a submit, the event id is simply the slot number, 0 to 7.
        GL.IssuePluginEvent(s_callbackPtr, slot);
    }

    /// <summary>
    /// Compares all twelve matrix entries for exact float equality. A pose matches only if it was
    /// passed through unchanged; a recomputed pose with any rounding difference does not match.
    /// </summary>
    private static bool SamePose(in HmdMatrix34_t a, in HmdMatrix34_t b) =>
        a.m0 == b.m0 && a.m1 == b.m1 && a.m2 == b.m2 && a.m3 == b.m3 &&
        a.m4 == b.m4 && a.m5 == b.m5 && a.m6 == b.m6 && a.m7 == b.m7 &&
        a.m8 == b.m8 && a.m9 == b.m9 && a.m10 == b.m10 && a.m11 == b.m11;

    /// <summary>
    /// Queues a SetOverlayTexture call for the render thread, in order with the eye submits and
    /// the shutdown.
    /// </summary>
    public static void QueueOverlayTexture(ulong overlay, IntPtr texture)
    {
        // Same ring scheme as QueueSubmit, with 16 slots of its own.
        int slot = s_nextOverlaySlot;
        s_nextOverlaySlot = (s_nextOverlaySlot + 1) % OverlaySlotCount;
        s_overlayTextures[slot] = new OverlayTexture { Overlay = overlay, Texture = texture };
        // The event id is offset by 100 so OnRenderEvent can tell it from an eye slot.
        GL.IssuePluginEvent(s_callbackPtr, OverlayEventBase + slot);
    }

    /// <summary>
    /// The shutdown is queued like any other event, so it runs after every submit and overlay
    /// update issued before it.
    /// </summary>
    public static void QueueShutdown() => GL.IssuePluginEvent(s_callbackPtr, ShutdownEvent);

    /// <summary>
    /// Runs on Unity's render thread for each issued event, in issue order. The outer catch stops
    /// any exception from reaching native code, and reports only the first one.
    /// </summary>
    private static void OnRenderEvent(int eventId)
    {
        try
        {
            // Shutdown and overlay events return before the inner try, so only submit events raise
            // the returned-pose count.
            if (eventId == ShutdownEvent)
            {
                OpenVR.Shutdown();
                return;
            }
            // Ids from 100 to 115 are overlay slots. Any other id reaching the code below is
            // treated as a frame slot.
            if (eventId >= OverlayEventBase && eventId < OverlayEventBase + OverlaySlotCount)
            {
                SetOverlayTexture(s_overlayTextures[eventId - OverlayEventBase]);
                return;
            }
            try
            {
                var compositor = OpenVR.Compositor;
                // With no compositor, nothing is submitted, but the finally block still counts
                // this submit as returned.
                if (compositor == null)
                {
                    return;
                }
                // Taking the id modulo SlotCount keeps the index inside the ring. Submit events
                // only send ids 0 to 7.
                var frame = s_frames[eventId % SlotCount];
                // Example: if the frame carries the pose from the wait before the newest one,
                // s_stale goes up. If it carries a pose from neither of the last two waits,
                // s_other goes up.
                if (s_haveWaitPose)
                {
                    if (SamePose(frame.Pose, s_lastWaitPose))
                    {
                        Interlocked.Increment(ref s_paired);
                    }
                    else if (SamePose(frame.Pose, s_previousWaitPose))
                    {
                        Interlocked.Increment(ref s_stale);
                    }
                    else
                    {
                        Interlocked.Increment(ref s_other);
                    }
                }
                // Both eyes are submitted with the same head pose, the one the frame was rendered
                // with.
                Submit(compositor, EVREye.Eye_Left, frame.Left, frame.Pose);
                Submit(compositor, EVREye.Eye_Right, frame.Right, frame.Pose);
                // Called after both submits. The head pose it returns becomes the newest wait
                // pose, for comparing against the frames that follow.
                compositor.WaitGetPoses(s_renderPoses, s_gamePoses);
                // The two saved poses shift by one: the newest becomes the previous, then the new
                // HMD pose is stored.
                s_previousWaitPose = s_lastWaitPose;
                s_lastWaitPose = s_renderPoses[OpenVR.k_unTrackedDeviceIndex_Hmd].mDeviceToAbsoluteTracking;
                s_haveWaitPose = true;
            }
            finally
            {
                // The returned count goes up even when the compositor is null or the submit
                // throws. Without this, one failed frame would leave PosesPending true forever.
                // It stops at the queued count: a submit that MarkPosesReturned or
                // ResetErrorState already counted as returned still runs its event here later.
                int returned;
                // Compare-and-swap loop that adds one only while returned is below queued.
                // Example: queued 5, returned 4 gives 5. Queued 5, returned 5 (already counted by
                // MarkPosesReturned) changes nothing.
                do
                {
                    returned = Volatile.Read(ref s_posesReturned);
                }
                while (returned < Volatile.Read(ref s_submitsQueued)
                    && Interlocked.CompareExchange(ref s_posesReturned, returned + 1, returned) != returned);
            }
        }
        catch (Exception ex)
        {
            // Only the first exception is reported, until ResetErrorState. Later ones are dropped
            // silently.
            if (!s_errorLogged)
            {
                s_errorLogged = true;
                ReportError($"Render-thread submit failed: {ex}");
            }
        }
    }

    // InvalidHandle is not reported, like None.
    private static void SetOverlayTexture(OverlayTexture o)
    {
        var overlay = OpenVR.Overlay;
        // With no overlay interface, a zero overlay handle or a null texture, the update is
        // skipped without any error.
        if (overlay == null || o.Overlay == 0 || o.Texture == IntPtr.Zero)
        {
            return;
        }
        // The pointer is handed over as a DirectX texture, and the runtime chooses the colour
        // space.
        var tex = new Texture_t
        {
            handle = o.Texture,
            eType = ETextureType.DirectX,
            eColorSpace = EColorSpace.Auto,
        };
        // Every other error is reported only once, through s_overlayErrorLogged.
        var err = overlay.SetOverlayTexture(o.Overlay, ref tex);
        switch (err)
        {
            case EVROverlayError.None:
            case EVROverlayError.InvalidHandle:
                break;
            default:
                if (!s_overlayErrorLogged)
                {
                    s_overlayErrorLogged = true;
                    ReportError($"SetOverlayTexture returned {err}");
                }
                break;
        }
    }

    /// <summary>
    /// Submits one eye's texture together with the pose it was rendered with. Failures other than
    /// DoNotHaveFocus are counted, and the first one is reported.
    /// </summary>
    private static unsafe void Submit(CVRCompositor compositor, EVREye eye, IntPtr handle,
        HmdMatrix34_t pose)
    {
        // The one unmanaged struct is refilled for each eye. Both Submit calls for a frame run one
        // after the other on the render thread.
        s_tex->handle = handle;
        s_tex->eType = ETextureType.DirectX;
        s_tex->eColorSpace = EColorSpace.Auto;
        s_tex->mDeviceToAbsoluteTracking = pose;

        // Because vMin is 1 and vMax is 0, the compositor samples the texture with V reversed,
        // showing it upside down relative to its rows. U covers the full width.
        var bounds = new VRTextureBounds_t { uMin = 0, uMax = 1, vMin = 1, vMax = 0 };
        // The flag tells the compositor to read the struct as VRTextureWithPose_t and use its
        // pose. Unsafe.AsRef only lets the same pointer be passed by reference as a Texture_t.
        var err = compositor.Submit(eye, ref Unsafe.AsRef<Texture_t>(s_tex), ref bounds,
            EVRSubmitFlags.Submit_TextureWithPose);
        switch (err)
        {
            case EVRCompositorError.None:
            // DoNotHaveFocus is neither counted nor reported.
            case EVRCompositorError.DoNotHaveFocus:
                break;
            default:
                // Every failure is counted for TakeSubmitErrorCount, but only the first sets the
                // message, because s_errorLogged is shared with the exception path.
                Interlocked.Increment(ref s_submitErrors);
                if (!s_errorLogged)
                {
                    s_errorLogged = true;
                    ReportError($"Compositor.Submit({eye}) returned {err}");
                }
                break;
        }
    }
}
