/*
 * Interop declarations that mirror OpenVR's native API types: plain structs whose fields hold
 * native pointers (nint), masks and counters, and enums whose numbers must equal the native
 * constants. Nothing here runs; these types are passed to or filled by the native runtime, so
 * field order and member values have to match it exactly.
 */
namespace Valve.VR;

/// <summary>
/// Both fields are raw native pointers; reading their text means marshalling from unmanaged memory.
/// </summary>
public struct AppOverrideKeys_t
{
    public nint pchKey;
    public nint pchValue;
}

public struct CVRPropertyHelpers
{
    public nint m_pProperties;
}

public struct CVRSettingHelper
{
    public nint m_pSettings;
}

public struct Compositor_BenchmarkResults
{
    public float m_flMegaPixelsPerSecond;
    public float m_flHmdRecommendedMegaPixelsPerSecond;
}

/// <summary>
/// Field order matters: a C# struct without a layout attribute is laid out sequentially, which is
/// what lets it line up with the native struct when marshalled.
/// </summary>
public struct D3D12TextureData_t
{
    public nint m_pResource;
    public nint m_pCommandQueue;
    public uint m_nNodeMask;
}

public struct DistortionCoordinates_t
{
    public float rfRed0;
    public float rfRed1;
    public float rfGreen0;
    public float rfGreen1;
    public float rfBlue0;
    public float rfBlue1;
}

public struct DriverDirectMode_FrameTiming
{
    public uint m_nSize;
    public uint m_nNumFramePresents;
    public uint m_nNumMisPresented;
    public uint m_nNumDroppedFrames;
    public uint m_nReprojectionFlags;
}

/// <summary>
/// Values are distinct bits, so features combine with bitwise OR and are tested with AND; None is
/// the empty set.
/// </summary>
public enum EAdditionalRadioFeatures
{
    None = 0,
    HTCLinkBox = 1,
    InternalDongle = 2,
    ExternalDongle = 4,
}

public enum EBlockQueueCreationFlag
{
    BlockQueueFlag_OwnerIsReader = 1,
}

public enum EBlockQueueReadType
{
    BlockQueueRead_Latest = 0,
    BlockQueueRead_New = 1,
    BlockQueueRead_Next = 2,
}

public enum EChaperoneConfigFile
{
    /// <summary>
    /// Numbering starts at 1, so a zero-initialised value of this enum matches no member.
    /// </summary>
    Live = 1,
    Temp = 2,
}

public enum EChaperoneImportFlags
{
    EChaperoneImport_BoundsOnly = 1,
}

public enum ECollisionBoundsStyle
{
    COLLISION_BOUNDS_STYLE_BEGINNER = 0,
    COLLISION_BOUNDS_STYLE_INTERMEDIATE = 1,
    COLLISION_BOUNDS_STYLE_SQUARES = 2,
    COLLISION_BOUNDS_STYLE_ADVANCED = 3,
    COLLISION_BOUNDS_STYLE_NONE = 4,
    /// <summary>
    /// COUNT equals the number of styles above it rather than naming a style.
    /// </summary>
    COLLISION_BOUNDS_STYLE_COUNT = 5,
}

public enum EColorSpace
{
    Auto = 0,
    Gamma = 1,
    Linear = 2,
}

public enum EDeviceActivityLevel
{
    k_EDeviceActivityLevel_Unknown = -1,
    k_EDeviceActivityLevel_Idle = 0,
    k_EDeviceActivityLevel_UserInteraction = 1,
    k_EDeviceActivityLevel_UserInteraction_Timeout = 2,
    k_EDeviceActivityLevel_Standby = 3,
    k_EDeviceActivityLevel_Idle_Timeout = 4,
}

public enum EDeviceType
{
    Invalid = -1,
    DirectX11 = 0,
    Vulkan = 1,
}

public enum EGamepadTextInputLineMode
{
    k_EGamepadTextInputLineModeSingleLine = 0,
    k_EGamepadTextInputLineModeMultipleLines = 1,
}

public enum EGamepadTextInputMode
{
    k_EGamepadTextInputModeNormal = 0,
    k_EGamepadTextInputModePassword = 1,
    k_EGamepadTextInputModeSubmit = 2,
}

public enum EHDCPError
{
    None = 0,
    LinkLost = 1,
    Tampered = 2,
    DeviceRevoked = 3,
    Unknown = 4,
}

public enum EHiddenAreaMeshType
{
    k_eHiddenAreaMesh_Standard = 0,
    k_eHiddenAreaMesh_Inverse = 1,
    k_eHiddenAreaMesh_LineLoop = 2,
    k_eHiddenAreaMesh_Max = 3,
}

public enum EHmdTrackingStyle
{
    Unknown = 0,
    Lighthouse = 1,
    OutsideInCameras = 2,
    InsideOutCameras = 3,
}

public enum EIOBufferMode
{
    Read = 1,
    Write = 2,
    /// <summary>
    /// Create is a bit separate from Read and Write, so it can be OR-ed with either.
    /// </summary>
    Create = 512,
}

public enum EKeyboardFlags
{
    KeyboardFlag_Minimal = 1,
    KeyboardFlag_Modal = 2,
    KeyboardFlag_ShowArrowKeys = 4,
    KeyboardFlag_HideDoneKey = 8,
}

public enum EPropertyWriteType
{
    PropertyWrite_Set = 0,
    PropertyWrite_Erase = 1,
    PropertyWrite_SetError = 2,
}
