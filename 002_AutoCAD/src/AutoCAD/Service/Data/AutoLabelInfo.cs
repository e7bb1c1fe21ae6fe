/*
 * Holds one automatic label's data: three DPoint positions, text, text angle, scale, type code,
 * extension id, layer name and a nullable font height.
 */
using Autodesk.AutoCAD.Geometry;

namespace AutoCAD.Service.Data
{
    public class AutoLabelInfo
    {
        public DPoint Start { get; set; }
        public DPoint End { get; set; }
        public DPoint Fall { get; set; }
        public string Text { get; set; }
        public double TextAngle { get; set; }

        public double Scale { get; set; }

        public int InnerType { get; set; }

        public string ExtendId { get; set; }

        public string LayerName { get; set; }

        public double? FontHeight { get; set; }
    }
}
