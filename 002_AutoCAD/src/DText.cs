/*
 * Text entity data: content, font settings, placement, four corner points, flags for multiline and
 * hidden text, and the owning layer and block reference.
 */
using Newtonsoft.Json;

public class DText : DEntityBase
{
    public string Value { get; set; }

    public string FontFamily { get; set; }

    public int TextHorMode { get; set; }

    public int TextVertMode { get; set; }

    public double FontSize { get; set; }

    public double Rotation { get; set; }
    public DPoint Position { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    public AnnotationAlignmentInfo Location { get; set; }

    public bool IsMultiText { get; set; }  // 是否为多行文字（MText）

    /// <summary>
    /// The only point initialized by default, so it is non-null on a new instance while Position
    /// and the corners start null.
    /// </summary>
    public DPoint AlignmentPoint { get; set; } = new DPoint();

    public DPoint TopLeft { get; set; }

    public DPoint TopRight { get; set; }

    public DPoint BottomLeft { get; set; }

    public DPoint BottomRight { get; set; }
    public TextCategory TextType { get; set; }
    public bool IsHidden { get; set; }  // 是否被遮挡

    public string EntitySourceId { get; set; }  // 所属块引用句柄

    public string Layer { get; set; }  // 图层名称

}
