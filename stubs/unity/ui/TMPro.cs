// Stand-in for TextMesh Pro's UI text: TMP_Text (text, font size, font colour, alignment, and text bounds
// worked out from them: about half the font size per character, the font size per line, placed in the
// rect by the alignment), TextMeshProUGUI and the sub-mesh graphic TMP_SubMeshUI.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

// Horizontal flags (Left 1, Center 2, Right 4) combined with vertical ones (Top 256, Middle 512, Bottom 1024).
public enum TextAlignmentOptions
{
    TopLeft = 257, Top = 258, TopRight = 260,
    Left = 513, Center = 514, Right = 516,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
}

public abstract class TMP_Text : MaskableGraphic
{
    private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);

    // Text fades through its font colour; the Graphic colour stays as it is.
    public Color m_fontColor = Color.white;

    public override Color color { get => m_fontColor; set => m_fontColor = value; }
    public string text { get; set; } = "";
    public float fontSize { get; set; } = 36f;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

    // In the text's local space; zero extents for empty text.
    public Bounds textBounds
    {
        get
        {
            var lines = Tags.Replace(text ?? "", "").Replace("\r", "").Split('\n');
            if (lines.All(string.IsNullOrWhiteSpace)) return default;
            var chars = lines.Max(l => l.Length);
            float w = 0.5f * fontSize * chars, h = fontSize * lines.Length;
            var r = rectTransform.rect;
            var a = (int)alignment;
            var x = (a & 1) != 0 ? r.xMin + w / 2f : (a & 4) != 0 ? r.xMax - w / 2f : r.center.x;
            var y = (a & 256) != 0 ? r.yMax - h / 2f : (a & 1024) != 0 ? r.yMin + h / 2f : r.center.y;
            return new Bounds(new Vector3(x, y, 0f), new Vector3(w, h, 0f));
        }
    }
}

public class TextMeshProUGUI : TMP_Text
{
}

public class TMP_SubMeshUI : MaskableGraphic
{
}
