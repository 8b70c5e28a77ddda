// Stand-in for Valve's OpenVR C# binding: OpenVR (Init, Shutdown, the interface accessors) and the
// CVRSystem, CVRCompositor and CVROverlay members the plug-in calls, each a P/Invoke into the native
// stand-in openvr_api (stubs/native/openvr_api.c), which OpenVRLoader's resolver routes.
using System;
using System.Runtime.InteropServices;

namespace Valve.VR;

public static class OpenVR
{
    public const uint k_unMaxTrackedDeviceCount = 64;
    public const uint k_unTrackedDeviceIndex_Hmd = 0;

    private static readonly CVRSystem s_system = new();
    private static readonly CVRCompositor s_compositor = new();
    private static readonly CVROverlay s_overlay = new();

    /// <summary>
    /// Unlike Valve's binding, this stub takes no startup-info string. After a successful VR_Init
    /// it also skips the IVRSystem interface-version check, so it never turns success into
    /// Init_InterfaceNotFound; it just returns the one shared CVRSystem.
    /// </summary>
    public static CVRSystem Init(ref EVRInitError peError,
        EVRApplicationType eApplicationType = EVRApplicationType.VRApplication_Scene)
    {
        peError = (EVRInitError)OpenVRInterop.VR_Init((int)eApplicationType);
        return peError == EVRInitError.None ? s_system : null;
    }

    public static void Shutdown() => OpenVRInterop.VR_Shutdown();

    public static string GetStringForHmdError(EVRInitError error) =>
        Marshal.PtrToStringUTF8(OpenVRInterop.VR_GetVRInitErrorAsEnglishDescription((int)error));

    private static bool Ready => OpenVRInterop.VR_IsInitialized() != 0;
    public static CVRSystem System => Ready ? s_system : null;
    public static CVRCompositor Compositor => Ready ? s_compositor : null;
    public static CVROverlay Overlay => Ready ? s_overlay : null;
}

public class CVRSystem
{
    internal CVRSystem() { }

    public void GetRecommendedRenderTargetSize(ref uint pnWidth, ref uint pnHeight) =>
        OpenVRInterop.VRSystem_GetRecommendedRenderTargetSize(ref pnWidth, ref pnHeight);

    public void GetProjectionRaw(EVREye eEye, ref float pfLeft, ref float pfRight, ref float pfTop, ref float pfBottom) =>
        OpenVRInterop.VRSystem_GetProjectionRaw((int)eEye, ref pfLeft, ref pfRight, ref pfTop, ref pfBottom);

    public HmdMatrix34_t GetEyeToHeadTransform(EVREye eEye)
    {
        OpenVRInterop.VRSystem_GetEyeToHeadTransform((int)eEye, out var m);
        return m;
    }

    public bool GetTimeSinceLastVsync(ref float pfSecondsSinceLastVsync, ref ulong pulFrameCounter) =>
        OpenVRInterop.VRSystem_GetTimeSinceLastVsync(ref pfSecondsSinceLastVsync, ref pulFrameCounter) != 0;

    public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        OpenVRInterop.VRSystem_GetFloatTrackedDeviceProperty(unDeviceIndex, (int)prop, ref pError);

    /// <summary>
    /// A null pose array goes to the native side with a count of 0 here. Valve's binding reads the
    /// array's Length and so throws NullReferenceException on null.
    /// </summary>
    public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow,
        TrackedDevicePose_t[] pTrackedDevicePoseArray) =>
        OpenVRInterop.VRSystem_GetDeviceToAbsoluteTrackingPose((int)eOrigin, fPredictedSecondsToPhotonsFromNow,
            pTrackedDevicePoseArray, (uint)(pTrackedDevicePoseArray?.Length ?? 0));

    public bool PollNextEvent(ref VREvent_t pEvent, uint uncbVREvent) =>
        OpenVRInterop.VRSystem_PollNextEvent(ref pEvent, uncbVREvent) != 0;
}

public class CVRCompositor
{
    internal CVRCompositor() { }

    public EVRCompositorError Submit(EVREye eEye, ref Texture_t pTexture, ref VRTextureBounds_t pBounds, EVRSubmitFlags nSubmitFlags) =>
        (EVRCompositorError)OpenVRInterop.VRCompositor_Submit((int)eEye, ref pTexture, ref pBounds, (int)nSubmitFlags);

    /// <summary>
    /// As in GetDeviceToAbsoluteTrackingPose, either array may be null and is passed with count 0,
    /// where Valve's binding would throw NullReferenceException.
    /// </summary>
    public EVRCompositorError WaitGetPoses(TrackedDevicePose_t[] pRenderPoseArray, TrackedDevicePose_t[] pGamePoseArray) =>
        (EVRCompositorError)OpenVRInterop.VRCompositor_WaitGetPoses(pRenderPoseArray, (uint)(pRenderPoseArray?.Length ?? 0),
            pGamePoseArray, (uint)(pGamePoseArray?.Length ?? 0));

    /// <summary>
    /// Null arrays again go over with count 0 instead of throwing as in Valve's binding.
    /// </summary>
    public EVRCompositorError GetLastPoses(TrackedDevicePose_t[] pRenderPoseArray, TrackedDevicePose_t[] pGamePoseArray) =>
        (EVRCompositorError)OpenVRInterop.VRCompositor_GetLastPoses(pRenderPoseArray, (uint)(pRenderPoseArray?.Length ?? 0),
            pGamePoseArray, (uint)(pGamePoseArray?.Length ?? 0));

    public bool GetFrameTiming(ref Compositor_FrameTiming pTiming, uint unFramesAgo) =>
        OpenVRInterop.VRCompositor_GetFrameTiming(ref pTiming, unFramesAgo) != 0;

    public void GetCumulativeStats(ref Compositor_CumulativeStats pStats, uint nStatsSizeInBytes) =>
        OpenVRInterop.VRCompositor_GetCumulativeStats(ref pStats, nStatsSizeInBytes);
}

public class CVROverlay
{
    internal CVROverlay() { }

    public EVROverlayError CreateOverlay(string pchOverlayKey, string pchOverlayName, ref ulong pOverlayHandle) =>
        (EVROverlayError)OpenVRInterop.VROverlay_CreateOverlay(pchOverlayKey, pchOverlayName, ref pOverlayHandle);

    public EVROverlayError DestroyOverlay(ulong ulOverlayHandle) => (EVROverlayError)OpenVRInterop.VROverlay_DestroyOverlay(ulOverlayHandle);
    public EVROverlayError ShowOverlay(ulong ulOverlayHandle) => (EVROverlayError)OpenVRInterop.VROverlay_ShowOverlay(ulOverlayHandle);
    public EVROverlayError HideOverlay(ulong ulOverlayHandle) => (EVROverlayError)OpenVRInterop.VROverlay_HideOverlay(ulOverlayHandle);

    public EVROverlayError SetOverlayWidthInMeters(ulong ulOverlayHandle, float fWidthInMeters) =>
        (EVROverlayError)OpenVRInterop.VROverlay_SetOverlayWidthInMeters(ulOverlayHandle, fWidthInMeters);

    public EVROverlayError SetOverlaySortOrder(ulong ulOverlayHandle, uint unSortOrder) =>
        (EVROverlayError)OpenVRInterop.VROverlay_SetOverlaySortOrder(ulOverlayHandle, unSortOrder);

    public EVROverlayError SetOverlayFlag(ulong ulOverlayHandle, VROverlayFlags eOverlayFlag, bool bEnabled) =>
        (EVROverlayError)OpenVRInterop.VROverlay_SetOverlayFlag(ulOverlayHandle, (uint)eOverlayFlag, bEnabled ? 1 : 0);

    public EVROverlayError SetOverlayTextureBounds(ulong ulOverlayHandle, ref VRTextureBounds_t pOverlayTextureBounds) =>
        (EVROverlayError)OpenVRInterop.VROverlay_SetOverlayTextureBounds(ulOverlayHandle, ref pOverlayTextureBounds);

    public EVROverlayError SetOverlayTransformAbsolute(ulong ulOverlayHandle, ETrackingUniverseOrigin eTrackingOrigin,
        ref HmdMatrix34_t pmatTrackingOriginToOverlayTransform) =>
        (EVROverlayError)OpenVRInterop.VROverlay_SetOverlayTransformAbsolute(ulOverlayHandle, (int)eTrackingOrigin,
            ref pmatTrackingOriginToOverlayTransform);

    public EVROverlayError SetOverlayTexture(ulong ulOverlayHandle, ref Texture_t pTexture) =>
        (EVROverlayError)OpenVRInterop.VROverlay_SetOverlayTexture(ulOverlayHandle, ref pTexture);
}

// The flat exports of the native stand-in. Struct refs go over as pointers (so a Texture_t ref may
// point at a VRTextureWithPose_t); pose arrays are copied in and out.
internal static class OpenVRInterop
{
    private const string Lib = "openvr_api";

    [DllImport(Lib)] public static extern int VR_Init(int appType);
    [DllImport(Lib)] public static extern int VR_IsInitialized();
    [DllImport(Lib)] public static extern void VR_Shutdown();
    [DllImport(Lib)] public static extern IntPtr VR_GetVRInitErrorAsEnglishDescription(int error);

    [DllImport(Lib)] public static extern void VRSystem_GetRecommendedRenderTargetSize(ref uint width, ref uint height);
    [DllImport(Lib)] public static extern void VRSystem_GetProjectionRaw(int eye, ref float l, ref float r, ref float t, ref float b);
    [DllImport(Lib)] public static extern void VRSystem_GetEyeToHeadTransform(int eye, out HmdMatrix34_t m);
    [DllImport(Lib)] public static extern int VRSystem_GetTimeSinceLastVsync(ref float seconds, ref ulong frame);
    [DllImport(Lib)] public static extern float VRSystem_GetFloatTrackedDeviceProperty(uint device, int prop, ref ETrackedPropertyError error);
    [DllImport(Lib)] public static extern void VRSystem_GetDeviceToAbsoluteTrackingPose(int origin, float predicted, [In, Out] TrackedDevicePose_t[] poses, uint count);
    [DllImport(Lib)] public static extern int VRSystem_PollNextEvent(ref VREvent_t e, uint size);

    [DllImport(Lib)] public static extern int VRCompositor_Submit(int eye, ref Texture_t texture, ref VRTextureBounds_t bounds, int flags);
    [DllImport(Lib)] public static extern int VRCompositor_WaitGetPoses([In, Out] TrackedDevicePose_t[] render, uint renderCount, [In, Out] TrackedDevicePose_t[] game, uint gameCount);
    [DllImport(Lib)] public static extern int VRCompositor_GetLastPoses([In, Out] TrackedDevicePose_t[] render, uint renderCount, [In, Out] TrackedDevicePose_t[] game, uint gameCount);
    [DllImport(Lib)] public static extern int VRCompositor_GetFrameTiming(ref Compositor_FrameTiming timing, uint framesAgo);
    [DllImport(Lib)] public static extern void VRCompositor_GetCumulativeStats(ref Compositor_CumulativeStats stats, uint size);

    [DllImport(Lib)] public static extern int VROverlay_CreateOverlay([MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, ref ulong handle);
    [DllImport(Lib)] public static extern int VROverlay_DestroyOverlay(ulong handle);
    [DllImport(Lib)] public static extern int VROverlay_ShowOverlay(ulong handle);
    [DllImport(Lib)] public static extern int VROverlay_HideOverlay(ulong handle);
    [DllImport(Lib)] public static extern int VROverlay_SetOverlayWidthInMeters(ulong handle, float width);
    [DllImport(Lib)] public static extern int VROverlay_SetOverlaySortOrder(ulong handle, uint order);
    [DllImport(Lib)] public static extern int VROverlay_SetOverlayFlag(ulong handle, uint flag, int enabled);
    [DllImport(Lib)] public static extern int VROverlay_SetOverlayTextureBounds(ulong handle, ref VRTextureBounds_t bounds);
    [DllImport(Lib)] public static extern int VROverlay_SetOverlayTransformAbsolute(ulong handle, int origin, ref HmdMatrix34_t m);
    [DllImport(Lib)] public static extern int VROverlay_SetOverlayTexture(ulong handle, ref Texture_t texture);
}
