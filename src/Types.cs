/*
 * Plain option enums and small value structs shared by the VR plugin, plus its version string;
 * none of them holds logic, so their meaning comes from the code that reads them.
 */
using UnityEngine;

namespace VRisingVR;

/// <summary>
/// Every enum here gives its members explicit numbers, so reordering members leaves their integer
/// values unchanged.
/// </summary>
internal enum ChromaKeyColor
{
    Green = 0,
    Blue = 1,
    Magenta = 2,
    Red = 3,
    Cyan = 4,
}

internal enum DeskWindowMode
{
    Hold = 0,
    Toggle = 1,
    LookDown = 2,
    Always = 3,
    Off = 4,
}

internal enum EyeAntialiasing
{
    Game = 0,
    None = 1,
    FXAA = 2,
    SMAA = 3,
    TAA = 4,
}

internal struct GameCameraState
{
    public Vector3 Pivot;
    public Vector3 Feet;
    public float Zoom;
    public float PitchRad;
    public float YawRad;
    public Vector3 CameraPos;
    public bool HaveCameraPos;
}

internal struct HudAnchor
{
    public bool Valid;
    public Vector3 Origin;
    public Vector3 Direction;
    public float Distance;
}

internal enum HudAnchorMode
{
    Feet = 0,
    CameraPitch = 1,
}

internal enum OverheadHudMode
{
    CutBars = 0,
    HideCanvas = 1,
    Keep = 2,
}

internal static class PluginVersion
{
    public const string Value = "1.1.1";
}

internal enum PoseSource
{
    Compositor = 0,
    Predicted = 1,
}
