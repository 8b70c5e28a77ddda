// Stand-in for Unity UI's graphics and canvas helpers: CanvasScaler (Unity's scale factor rules),
// GraphicRaycaster (marks a canvas as clickable, see Host.Ui), Graphic with its colour and raycast flag,
// MaskableGraphic, Image, RawImage and the legacy Text. Nothing is rasterised.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

    // Unity's fallback when the screen's DPI is unknown, against its default physical unit, points (72 per inch).
    private const float FallbackDpi = 96f, PointsPerInch = 72f;

    public ScaleMode uiScaleMode { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public Vector2 referenceResolution { get; set; } = new(800f, 600f);
    public ScreenMatchMode screenMatchMode { get; set; }
    public float matchWidthOrHeight { get; set; }

    internal float ComputeScaleFactor()
    {
        switch (uiScaleMode)
        {
            case ScaleMode.ScaleWithScreenSize:
                float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
                return screenMatchMode switch
                {
                    ScreenMatchMode.Expand => Math.Min(w, h),
                    ScreenMatchMode.Shrink => Math.Max(w, h),
                    // Interpolated in log space, so matching halfway between 2x and 0.5x gives 1x.
                    _ => MathF.Pow(2f, MathF.Log2(w) + (MathF.Log2(h) - MathF.Log2(w)) * Mathf.Clamp01(matchWidthOrHeight)),
                };
            case ScaleMode.ConstantPhysicalSize:
                return FallbackDpi / PointsPerInch;
            default:
                return scaleFactor;
        }
    }
}

public class GraphicRaycaster : UIBehaviour
{
}

public abstract class Graphic : UIBehaviour
{
    public Color m_Color = Color.white;

    public virtual Color color { get => m_Color; set => m_Color = value; }
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
    public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

    internal override void OnAttached()
    {
        RectTransform.Require(gameObject);
        if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
    }
}

public abstract class MaskableGraphic : Graphic
{
}

public class Image : MaskableGraphic
{
    private float _fillAmount = 1f;

    public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
}

public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }
}

public class Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
}
