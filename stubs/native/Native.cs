// Stand-in host controls for SteamVR with its headset (openvr_api.c) and for Windows (user32.c): the
// start and the tests load the same native libraries the plug-in loads and drive them from here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Host;

public static class Native
{
    private static string s_dir;
    private static IntPtr s_openvr, s_user32;

    // Loads dir/openvr_api.dll and dir/user32.dll by full path (the same files, hence the same state,
    // as the plug-in's) and routes this assembly's imports to them. Call it once, before any other
    // Host.Headset or Host.Desktop member, with the folder the plug-in loads them from. Without
    // openvr_api.dll there (the player moved it away) there is no SteamVR to drive.
    public static void Load(string dir)
    {
        dir = Path.GetFullPath(dir);
        if (s_dir != null)
        {
            if (s_dir == dir) return;
            throw new InvalidOperationException($"Native stand-ins already loaded from {s_dir}.");
        }
        HaveSteamVR = NativeLibrary.TryLoad(Path.Combine(dir, "openvr_api.dll"), out s_openvr);
        s_user32 = NativeLibrary.Load(Path.Combine(dir, "user32.dll"));
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
        s_dir = dir;
    }

    public static bool HaveSteamVR { get; private set; }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path) =>
        name == "openvr_api" ? s_openvr : name == "user32" ? s_user32 : IntPtr.Zero;
}

public sealed record OverlayInfo(ulong Handle, string Key, string Name, bool Visible, float Width, uint SortOrder,
    uint Flags, float[] Transform, int TransformOrigin, IntPtr Texture, int TextureSets, float[] Bounds);

// What the runtime and the compositor saw. Bounds are uMin, vMin, uMax, vMax; poses are OpenVR's
// row-major 3x4 (null until one came with a Submit_TextureWithPose); errors are OpenVR's numbers.
public sealed class HeadsetState
{
    public bool Present, Initialized;
    public int Inits, InitFailures, Shutdowns, AppType;
    public int LeftSubmits, RightSubmits, SubmitErrors, LastSubmitError;
    public int Waits, LastPosesCalls, FramesSubmitted, Presents, Dropped, Reprojected, TimedOut;
    public int EventsPending, EventsPolled;
    public int Overlays, OverlaysCreated, OverlaysDestroyed, OverlayTextureSets;
    public IntPtr LeftTexture, RightTexture;
    public float[] LeftBounds, RightBounds, LeftPose, RightPose;
    public int LeftFlags, RightFlags;
    public float PredictedSeconds;
}

public static unsafe class Headset
{
    private const string Lib = "openvr_api";

    // Event types (OpenVR's EVREventType) by the start's names.
    private static readonly Dictionary<string, (uint Type, uint Device)> s_events = new(StringComparer.OrdinalIgnoreCase)
    {
        ["quit"] = (700, 0xFFFFFFFF),
        ["userpresent"] = (103, 0),          // TrackedDeviceUserInteractionStarted on the HMD
        ["seatedreset"] = (804, 0xFFFFFFFF),
        ["standingreset"] = (808, 0xFFFFFFFF),
        ["chaperone"] = (801, 0xFFFFFFFF),   // ChaperoneUniverseHasChanged
    };

    public static void SetPresent(bool present) => host_vr_set_present(present ? 1 : 0);
    public static void SetRenderSize(uint width, uint height) => host_vr_set_render_size(width, height);
    // Raw tangents of the eye's frustum edges (top negative, bottom positive), as GetProjectionRaw.
    public static void SetProjection(int eye, float left, float right, float top, float bottom) =>
        host_vr_set_projection(eye, left, right, top, bottom);
    // The compositor's clock (frame timing, drops, event ages); the system's monotonic clock until set.
    public static void SetClock(double seconds) => host_vr_set_clock(seconds);
    public static void SetPoseValid(bool valid) => host_vr_set_pose_valid(valid ? 1 : 0);
    public static void SetPose(float[] m12) => host_vr_set_pose(m12);
    public static void SetPose(float yawDegrees, float pitchDegrees, float x = 0, float y = 0, float z = 0) =>
        host_vr_set_pose(PoseMatrix(yawDegrees, pitchDegrees, x, y, z));

    // OpenVR's tracking space is right-handed, +Y up, -Z forward, metres. Yaw turns about +Y
    // (positive turns left, seen from above counter-clockwise), then pitch about the head's +X
    // (positive looks up): R = Ry(yaw) * Rx(pitch).
    public static float[] PoseMatrix(float yawDegrees, float pitchDegrees, float x, float y, float z)
    {
        double a = yawDegrees * Math.PI / 180, b = pitchDegrees * Math.PI / 180;
        float cy = (float)Math.Cos(a), sy = (float)Math.Sin(a), cp = (float)Math.Cos(b), sp = (float)Math.Sin(b);
        return new[]
        {
            cy, sy * sp, sy * cp, x,
            0f, cp, -sp, y,
            -sy, cy * sp, cy * cp, z,
        };
    }

    // Yaw and pitch (degrees, as PoseMatrix takes them) of a pose's forward (-Z) axis.
    public static (float Yaw, float Pitch) YawPitch(float[] m12)
    {
        double fx = -m12[2], fy = -m12[6], fz = -m12[10];
        return ((float)(Math.Atan2(-fx, -fz) * 180 / Math.PI),
                (float)(Math.Atan2(fy, Math.Sqrt(fx * fx + fz * fz)) * 180 / Math.PI));
    }

    // Queues an event for the connected application; false when none is connected.
    public static bool QueueEvent(uint type, uint deviceIndex) => host_vr_queue_event(type, deviceIndex) != 0;

    // quit, userpresent, seatedreset, standingreset or chaperone.
    public static bool QueueEvent(string name) =>
        s_events.TryGetValue(name, out var e) ? QueueEvent(e.Type, e.Device)
            : throw new ArgumentException($"Unknown SteamVR event '{name}'.");

    public static HeadsetState State
    {
        get
        {
            RawState s;
            host_vr_state(&s);
            return new HeadsetState
            {
                Present = s.Present != 0, Initialized = s.Initialized != 0, Inits = s.Inits,
                InitFailures = s.InitFailures, Shutdowns = s.Shutdowns, AppType = s.AppType,
                LeftSubmits = s.Submits[0], RightSubmits = s.Submits[1], SubmitErrors = s.SubmitErrors,
                LastSubmitError = s.LastSubmitError, Waits = s.Waits, LastPosesCalls = s.LastPosesCalls,
                FramesSubmitted = s.FramesSubmitted, Presents = s.Presents, Dropped = s.Dropped,
                Reprojected = s.Reprojected, TimedOut = s.TimedOut, EventsPending = s.EventsPending,
                EventsPolled = s.EventsPolled, Overlays = s.Overlays, OverlaysCreated = s.OverlaysCreated,
                OverlaysDestroyed = s.OverlaysDestroyed, OverlayTextureSets = s.OverlayTextureSets,
                LeftTexture = (IntPtr)(long)s.Texture[0], RightTexture = (IntPtr)(long)s.Texture[1],
                LeftBounds = Floats(s.Bounds, 4), RightBounds = Floats(s.Bounds + 4, 4),
                LeftFlags = s.SubmitFlags[0], RightFlags = s.SubmitFlags[1],
                LeftPose = s.HasPose[0] != 0 ? Floats(s.Pose, 12) : null,
                RightPose = s.HasPose[1] != 0 ? Floats(s.Pose + 12, 12) : null,
                PredictedSeconds = s.PredictedSeconds,
            };
        }
    }

    // The live overlays in creation order.
    public static List<OverlayInfo> Overlays
    {
        get
        {
            var list = new List<OverlayInfo>();
            RawOverlay o;
            for (int i = 0; host_vr_overlay(i, &o) != 0; i++)
                list.Add(new OverlayInfo(o.Handle, Text(o.Key), Text(o.Name), o.Visible != 0, o.Width, o.SortOrder,
                    o.Flags, o.HasTransform != 0 ? Floats(o.Transform, 12) : null, o.Origin,
                    (IntPtr)(long)o.Texture, o.TextureSets, Floats(o.Bounds, 4)));
            return list;
        }
    }

    private static float[] Floats(float* p, int n) => new Span<float>(p, n).ToArray();

    private static string Text(byte* p) => Marshal.PtrToStringUTF8((IntPtr)p);

    private struct RawState
    {
        public int Present, Initialized, Inits, InitFailures, Shutdowns, AppType;
        public fixed int Submits[2];
        public int SubmitErrors, LastSubmitError, Waits, LastPosesCalls, Presents, Dropped, Reprojected, TimedOut;
        public int EventsPending, EventsPolled, Overlays, OverlaysCreated, OverlaysDestroyed, OverlayTextureSets;
        public fixed ulong Texture[2];
        public fixed float Bounds[8];
        public fixed int SubmitFlags[2];
        public fixed int HasPose[2];
        public fixed float Pose[24];
        public float PredictedSeconds;
        public int FramesSubmitted;
    }

    private struct RawOverlay
    {
        public ulong Handle;
        public fixed byte Key[128];
        public fixed byte Name[128];
        public int Visible;
        public float Width;
        public uint SortOrder, Flags;
        public int HasTransform, Origin;
        public fixed float Transform[12];
        public ulong Texture;
        public int TextureSets;
        public fixed float Bounds[4];
        public int Pad;
    }

    [DllImport(Lib)] private static extern void host_vr_set_present(int present);
    [DllImport(Lib)] private static extern void host_vr_set_render_size(uint width, uint height);
    [DllImport(Lib)] private static extern void host_vr_set_projection(int eye, float l, float r, float t, float b);
    [DllImport(Lib)] private static extern void host_vr_set_pose(float[] m12);
    [DllImport(Lib)] private static extern void host_vr_set_pose_valid(int valid);
    [DllImport(Lib)] private static extern void host_vr_set_clock(double seconds);
    [DllImport(Lib)] private static extern int host_vr_queue_event(uint type, uint device);
    [DllImport(Lib)] private static extern void host_vr_state(RawState* state);
    [DllImport(Lib)] private static extern int host_vr_overlay(int index, RawOverlay* overlay);
}

public static class Desktop
{
    private const string Lib = "user32";

    // All keys up, cursor at 0,0.
    public static void Reset() => host_win_reset();

    public static void KeyDown(int vk) => host_win_key(vk, 1);
    public static void KeyUp(int vk) => host_win_key(vk, 0);
    public static void KeyDown(string name) => KeyDown(Known(name));
    public static void KeyUp(string name) => KeyUp(Known(name));

    // The cursor in screen pixels (Windows': origin top left). The game window's client area sits at the
    // screen's top-left corner, so these are its client pixels too.
    public static void SetCursor(int screenX, int screenY) => host_win_set_cursor(screenX, screenY);

    // The Windows virtual key of a Unity Key name or a mouse button name; 0 if unknown.
    public static int VirtualKey(string name)
    {
        name = name?.Trim() ?? "";
        if (name.Length == 1 && char.ToUpperInvariant(name[0]) is >= 'A' and <= 'Z') return char.ToUpperInvariant(name[0]);
        if (Suffix(name, "Digit", out int d)) return 0x30 + d;
        if (Suffix(name, "Numpad", out int n)) return 0x60 + n;
        if (name.Length is 2 or 3 && (name[0] is 'F' or 'f') && int.TryParse(name.AsSpan(1), out int f) && f is >= 1 and <= 12)
            return 0x6F + f;
        return s_keys.TryGetValue(name, out int vk) ? vk : 0;
    }

    private static bool Suffix(string name, string prefix, out int digit)
    {
        digit = name.Length == prefix.Length + 1 && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? name[^1] - '0' : -1;
        return digit is >= 0 and <= 9;
    }

    private static int Known(string name)
    {
        int vk = VirtualKey(name);
        return vk != 0 ? vk : throw new ArgumentException($"Unknown key '{name}'.");
    }

    private static readonly Dictionary<string, int> s_keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MouseLeft"] = 0x01, ["MouseRight"] = 0x02, ["MouseMiddle"] = 0x04, ["MouseBack"] = 0x05, ["MouseForward"] = 0x06,
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["NumpadEnter"] = 0x0D, ["Pause"] = 0x13,
        ["CapsLock"] = 0x14, ["Escape"] = 0x1B, ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22,
        ["End"] = 0x23, ["Home"] = 0x24, ["LeftArrow"] = 0x25, ["UpArrow"] = 0x26, ["RightArrow"] = 0x27,
        ["DownArrow"] = 0x28, ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
        ["NumpadMultiply"] = 0x6A, ["NumpadPlus"] = 0x6B, ["NumpadMinus"] = 0x6D, ["NumpadPeriod"] = 0x6E,
        ["NumpadDivide"] = 0x6F, ["NumLock"] = 0x90, ["ScrollLock"] = 0x91,
        ["LeftShift"] = 0xA0, ["RightShift"] = 0xA1, ["LeftCtrl"] = 0xA2, ["RightCtrl"] = 0xA3,
        ["LeftAlt"] = 0xA4, ["RightAlt"] = 0xA5,
        ["Semicolon"] = 0xBA, ["Equals"] = 0xBB, ["Comma"] = 0xBC, ["Minus"] = 0xBD, ["Period"] = 0xBE,
        ["Slash"] = 0xBF, ["Backquote"] = 0xC0, ["LeftBracket"] = 0xDB, ["Backslash"] = 0xDC,
        ["RightBracket"] = 0xDD, ["Quote"] = 0xDE,
    };

    [DllImport(Lib)] private static extern void host_win_key(int vk, int down);
    [DllImport(Lib)] private static extern void host_win_set_cursor(int x, int y);
    [DllImport(Lib)] private static extern void host_win_reset();
}
