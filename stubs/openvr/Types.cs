// Stand-in for the structs and enums of Valve's OpenVR C# binding (openvr_api.cs) that the plug-in
// uses, with OpenVR's numbers and Windows struct layouts. EColorSpace lives in src/Valve/VR/OpenVR.cs.
using System.Runtime.InteropServices;

namespace Valve.VR;

public struct HmdMatrix34_t
{
    public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
}

public struct HmdVector3_t
{
    public float v0, v1, v2;
}

public struct TrackedDevicePose_t
{
    public HmdMatrix34_t mDeviceToAbsoluteTracking;
    public HmdVector3_t vVelocity;
    public HmdVector3_t vAngularVelocity;
    public ETrackingResult eTrackingResult;
    // C++ bools are one byte; byte fields keep the struct blittable.
    private byte _bPoseIsValid, _bDeviceIsConnected;
    public bool bPoseIsValid { get => _bPoseIsValid != 0; set => _bPoseIsValid = (byte)(value ? 1 : 0); }
    public bool bDeviceIsConnected { get => _bDeviceIsConnected != 0; set => _bDeviceIsConnected = (byte)(value ? 1 : 0); }
}

public struct Texture_t
{
    public System.IntPtr handle;
    public ETextureType eType;
    public EColorSpace eColorSpace;
}

public struct VRTextureWithPose_t
{
    public System.IntPtr handle;
    public ETextureType eType;
    public EColorSpace eColorSpace;
    public HmdMatrix34_t mDeviceToAbsoluteTracking;
}

public struct VRTextureBounds_t
{
    public float uMin, vMin, uMax, vMax;
}

public struct VREvent_Reserved_t
{
    public ulong reserved0, reserved1, reserved2, reserved3, reserved4, reserved5;
}

[StructLayout(LayoutKind.Explicit)]
public struct VREvent_Data_t
{
    /// <summary>
    /// Only the reserved view of the union is declared. Valve's binding overlays many per-event
    /// data structs, such as controller and mouse data, at this same offset.
    /// </summary>
    [FieldOffset(0)] public VREvent_Reserved_t reserved;
}

public struct VREvent_t
{
    public uint eventType;
    public uint trackedDeviceIndex;
    public float eventAgeSeconds;
    public VREvent_Data_t data;
}

public struct Compositor_CumulativeStats
{
    public uint m_nPid;
    public uint m_nNumFramePresents;
    public uint m_nNumDroppedFrames;
    public uint m_nNumReprojectedFrames;
    public uint m_nNumFramePresentsOnStartup;
    public uint m_nNumDroppedFramesOnStartup;
    public uint m_nNumReprojectedFramesOnStartup;
    public uint m_nNumLoading;
    public uint m_nNumFramePresentsLoading;
    public uint m_nNumDroppedFramesLoading;
    public uint m_nNumReprojectedFramesLoading;
    public uint m_nNumTimedOut;
    public uint m_nNumFramePresentsTimedOut;
    public uint m_nNumDroppedFramesTimedOut;
    public uint m_nNumReprojectedFramesTimedOut;
    public uint m_nNumFrameSubmits;
    public double m_flSumCompositorCPUTimeMS;
    public double m_flSumCompositorGPUTimeMS;
    public double m_flSumTargetFrameTimes;
    public double m_flSumApplicationCPUTimeMS;
    public double m_flSumApplicationGPUTimeMS;
}

public struct Compositor_FrameTiming
{
    public uint m_nSize;
    public uint m_nFrameIndex;
    public uint m_nNumFramePresents;
    public uint m_nNumMisPresented;
    public uint m_nNumDroppedFrames;
    public uint m_nReprojectionFlags;
    public double m_flSystemTimeInSeconds;
    public float m_flPreSubmitGpuMs;
    public float m_flPostSubmitGpuMs;
    public float m_flTotalRenderGpuMs;
    public float m_flCompositorRenderGpuMs;
    public float m_flCompositorRenderCpuMs;
    public float m_flCompositorIdleCpuMs;
    public float m_flClientFrameIntervalMs;
    public float m_flPresentCallCpuMs;
    public float m_flWaitForPresentCpuMs;
    public float m_flSubmitFrameMs;
    public float m_flWaitGetPosesCalledMs;
    public float m_flNewPosesReadyMs;
    public float m_flNewFrameReadyMs;
    public float m_flCompositorUpdateStartMs;
    public float m_flCompositorUpdateEndMs;
    public float m_flCompositorRenderStartMs;
    public TrackedDevicePose_t m_HmdPose;
    public uint m_nNumVSyncsReadyForUse;
    public uint m_nNumVSyncsToFirstView;
}

public enum EVREye
{
    Eye_Left = 0,
    Eye_Right = 1,
}

public enum ETextureType
{
    Invalid = -1,
    DirectX = 0,
    OpenGL = 1,
    Vulkan = 2,
    IOSurface = 3,
    DirectX12 = 4,
    DXGISharedHandle = 5,
    Metal = 6,
}

public enum ETrackingResult
{
    Uninitialized = 1,
    Calibrating_InProgress = 100,
    Calibrating_OutOfRange = 101,
    Running_OK = 200,
    Running_OutOfRange = 201,
    Fallback_RotationOnly = 300,
}

public enum ETrackingUniverseOrigin
{
    TrackingUniverseSeated = 0,
    TrackingUniverseStanding = 1,
    TrackingUniverseRawAndUncalibrated = 2,
}

/// <summary>
/// Names only three properties, where Valve's enum has many more. Any other number still casts to
/// this type but has no name.
/// </summary>
public enum ETrackedDeviceProperty
{
    Prop_Invalid = 0,
    Prop_SecondsFromVsyncToPhotons_Float = 2001,
    Prop_DisplayFrequency_Float = 2002,
    Prop_UserIpdMeters_Float = 2003,
}

public enum ETrackedPropertyError
{
    TrackedProp_Success = 0,
    TrackedProp_WrongDataType = 1,
    TrackedProp_WrongDeviceClass = 2,
    TrackedProp_BufferTooSmall = 3,
    TrackedProp_UnknownProperty = 4,
    TrackedProp_InvalidDevice = 5,
}

public enum EVRSubmitFlags
{
    Submit_Default = 0,
    Submit_LensDistortionAlreadyApplied = 1,
    Submit_GlRenderBuffer = 2,
    Submit_Reserved = 4,
    Submit_TextureWithPose = 8,
    Submit_TextureWithDepth = 16,
}

public enum EVREventType
{
    VREvent_None = 0,
    VREvent_TrackedDeviceActivated = 100,
    VREvent_TrackedDeviceDeactivated = 101,
    VREvent_TrackedDeviceUpdated = 102,
    VREvent_TrackedDeviceUserInteractionStarted = 103,
    VREvent_TrackedDeviceUserInteractionEnded = 104,
    VREvent_Quit = 700,
    VREvent_ProcessQuit = 701,
    VREvent_ChaperoneDataHasChanged = 800,
    VREvent_ChaperoneUniverseHasChanged = 801,
    VREvent_ChaperoneTempDataHasChanged = 802,
    VREvent_ChaperoneSettingsHaveChanged = 803,
    VREvent_SeatedZeroPoseReset = 804,
    VREvent_StandingZeroPoseReset = 808,
}

public enum EVRApplicationType
{
    VRApplication_Other = 0,
    VRApplication_Scene = 1,
    VRApplication_Overlay = 2,
    VRApplication_Background = 3,
    VRApplication_Utility = 4,
}

/// <summary>
/// Only three of OpenVR's init error codes are named. Any other number VR_Init returns still casts
/// to this enum, but its ToString gives just the digits.
/// </summary>
public enum EVRInitError
{
    None = 0,
    Unknown = 1,
    Init_HmdNotFound = 108,
}

public enum EVRCompositorError
{
    None = 0,
    RequestFailed = 1,
    IncompatibleVersion = 100,
    DoNotHaveFocus = 101,
    InvalidTexture = 102,
    IsNotSceneApplication = 103,
    TextureIsOnWrongDevice = 104,
    TextureUsesUnsupportedFormat = 105,
    SharedTexturesNotSupported = 106,
    IndexOutOfRange = 107,
    AlreadySubmitted = 108,
    InvalidBounds = 109,
    AlreadySet = 110,
}

public enum EVROverlayError
{
    None = 0,
    UnknownOverlay = 10,
    InvalidHandle = 11,
    PermissionDenied = 12,
    OverlayLimitExceeded = 13,
    WrongVisibilityType = 14,
    KeyTooLong = 15,
    NameTooLong = 16,
    KeyInUse = 17,
    WrongTransformType = 18,
    InvalidTrackedDevice = 19,
    InvalidParameter = 20,
    ThumbnailCantBeDestroyed = 21,
    ArrayTooSmall = 22,
    RequestFailed = 23,
    InvalidTexture = 24,
}

public enum VROverlayFlags
{
    NoDashboardTab = 8,
    SideBySide_Parallel = 1024,
    SideBySide_Crossed = 2048,
    Panorama = 4096,
    StereoPanorama = 8192,
    SortWithNonSceneOverlays = 16384,
    VisibleInDashboard = 32768,
    ProtectedContent = 262144,
    HideLaserIntersection = 524288,
    WantsModalBehavior = 1048576,
    IsPremultiplied = 2097152,
    IgnoreTextureAlpha = 4194304,
}
