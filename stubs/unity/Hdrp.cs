// Stand-in for the High Definition Render Pipeline's camera types: HDAdditionalCameraData (the settings the
// plug-in reads, writes and copies, and the customRender hook the host's render loop calls), HDCamera
// (one per camera, refreshed from it each time it renders), and the frame settings bit fields with
// HDRP's own field ids.
using System.Collections.Generic;

namespace UnityEngine.Rendering.HighDefinition;

public enum FrameSettingsField
{
    None = -1,
    CustomPass = 6,
    MotionVectors = 10,
    Refraction = 13,
    Distortion = 14,
    Postprocess = 15,
    ContactShadows = 21,
    SSR = 23,
    SSAO = 24,
    Volumetrics = 28,
    ReprojectionForVolumetrics = 29,
    ScreenSpaceShadows = 34,
    CustomPostProcess = 39,
    RoughDistortion = 67,
    AsymmetricProjection = 78,
    VolumetricClouds = 79,
    DepthOfField = 81,
    MotionBlur = 82,
    PaniniProjection = 83,
    Bloom = 84,
    LensDistortion = 85,
    ChromaticAberration = 86,
    Vignette = 87,
    TransparentSSR = 94,
    SSGI = 95,
    Water = 99,
}

// 128 flags in two words: ids 0-63 in data1, 64-127 in data2.
public struct BitArray128
{
    public ulong data1, data2;

    /// <summary>
    /// Read-only in this stub. HDRP's BitArray128 indexer also has a setter that sets or clears the
    /// bit at that index.
    /// </summary>
    public bool this[uint index] => ((index < 64 ? data1 : data2) & (1UL << (int)(index & 63))) != 0;
}

public struct FrameSettings
{
    public BitArray128 bitDatas;

    public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
}

public struct FrameSettingsOverrideMask
{
    public BitArray128 mask;
}

public class HDAdditionalCameraData : MonoBehaviour
{
    public enum ClearColorMode { Sky, Color, None }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }

    public enum FlipYMode { Automatic, ForceFlipY }

    public ClearColorMode clearColorMode = ClearColorMode.Sky;
    public Color backgroundColorHDR = new(0.025f, 0.07f, 0.19f, 0f);
    public LayerMask volumeLayerMask = 1;
    public Transform volumeAnchorOverride;
    public AntialiasingMode antialiasing = AntialiasingMode.None;
    public FlipYMode flipYMode;
    public bool allowDynamicResolution;
    public bool allowDeepLearningSuperSampling = true;
    public bool customRenderingSettings;
    public bool hasPersistentHistory;
    public Vector4 screenSizeOverride;
    public Vector4 screenCoordScaleBias = new(1f, 1f, 0f, 0f);
    public float materialMipBias;
    public FrameSettings m_RenderingPathCustomFrameSettings;
    public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;

    // When set, HDRP calls it instead of rendering the camera.
    public Il2CppSystem.Action<ScriptableRenderContext, HDCamera> customRender;

    // As HDRP's CopyTo: every setting, but not the customRender hook.
    public void CopyTo(HDAdditionalCameraData data)
    {
        data.clearColorMode = clearColorMode;
        data.backgroundColorHDR = backgroundColorHDR;
        data.volumeLayerMask = volumeLayerMask;
        data.volumeAnchorOverride = volumeAnchorOverride;
        data.antialiasing = antialiasing;
        data.flipYMode = flipYMode;
        data.allowDynamicResolution = allowDynamicResolution;
        data.allowDeepLearningSuperSampling = allowDeepLearningSuperSampling;
        data.customRenderingSettings = customRenderingSettings;
        data.hasPersistentHistory = hasPersistentHistory;
        data.screenSizeOverride = screenSizeOverride;
        data.screenCoordScaleBias = screenCoordScaleBias;
        data.materialMipBias = materialMipBias;
        data.m_RenderingPathCustomFrameSettings = m_RenderingPathCustomFrameSettings;
        data.renderingPathCustomFrameSettingsOverrideMask = renderingPathCustomFrameSettingsOverrideMask;
    }
}

public class HDCamera
{
    private static readonly Dictionary<Camera, HDCamera> s_cameras = new(ReferenceEqualityComparer.Instance);

    public struct ViewConstants
    {
        public Matrix4x4 viewMatrix;
        public Matrix4x4 projMatrix;
    }

    private HDCamera(Camera camera) => this.camera = camera;

    public Camera camera { get; }
    public int actualWidth { get; private set; }
    public int actualHeight { get; private set; }
    public ViewConstants mainViewConstants;

    /// <summary>
    /// This stub ignores xrMultipassId and keeps one HDCamera per camera, matched by reference.
    /// HDRP keys its cameras by the camera and that id together, so there each XR pass gets its own
    /// HDCamera.
    /// </summary>
    public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
    {
        if (!s_cameras.TryGetValue(camera, out var hd))
        {
            s_cameras[camera] = hd = new HDCamera(camera);
            hd.Update();
        }
        return hd;
    }

    // Taken from the camera as it starts rendering.
    internal void Update()
    {
        actualWidth = camera.pixelWidth;
        actualHeight = camera.pixelHeight;
        mainViewConstants.viewMatrix = camera.worldToCameraMatrix;
        mainViewConstants.projMatrix = camera.projectionMatrix;
    }

    // Forgets destroyed cameras.
    internal static void Prune()
    {
        foreach (var cam in new List<Camera>(s_cameras.Keys))
            if (cam == null) s_cameras.Remove(cam);
    }
}
