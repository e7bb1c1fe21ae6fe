// Stand-in for AutoCAD's .NET API (AutoCAD can't be had here): the entities the plug-in reads and
// makes. They keep what is set on them; their extents come from their own geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight009 = 9, LineWeight018 = 18,
        LineWeight025 = 25, LineWeight040 = 40, LineWeight070 = 70, LineWeight106 = 106, LineWeight200 = 200,
    }

    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public double LinetypeScale { get; set; } = 1.0;
        public bool Visible { get; set; } = true;

        [JsonIgnore]
        public ObjectId LinetypeId
        {
            get => (Database ?? ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database).LinetypeTable[Linetype];
            set => Linetype = ((SymbolTableRecord)value.Object).Name;
        }

        [JsonIgnore] public virtual Extents3d? Bounds => null;

        [JsonIgnore] public Extents3d GeometricExtents => Bounds ?? throw new Runtime.Exception("eInvalidExtents");
    }

    public abstract class Curve : Entity { }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        public override Extents3d? Bounds => Extents3d.Of(new[] { StartPoint, EndPoint });
    }

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }

        public override Extents3d? Bounds => Extents3d.Of(new[]
        {
            new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z),
        });
    }

    public class Arc : Curve
    {
        private double _startAngle, _endAngle;

        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get => _startAngle; set => _startAngle = Normal(value); }
        public double EndAngle { get => _endAngle; set => _endAngle = Normal(value); }

        private static double Normal(double angle) => ((angle % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);

        private Point3d At(double angle) => new Point3d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);

        /// <summary>Counter-clockwise from StartAngle to EndAngle: the end points and the quadrant points on the way.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                double sweep = EndAngle > StartAngle ? EndAngle - StartAngle : EndAngle + 2 * Math.PI - StartAngle;
                var points = new List<Point3d> { At(StartAngle), At(StartAngle + sweep) };
                for (int k = 0; k < 8; k++)
                {
                    double quadrant = k * Math.PI / 2;
                    if (quadrant > StartAngle && quadrant < StartAngle + sweep) points.Add(At(quadrant));
                }
                return Extents3d.Of(points);
            }
        }
    }

    public class Polyline : Curve
    {
        [JsonProperty] private List<Point2d> _vertices = new List<Point2d>();

        public int NumberOfVertices => _vertices.Count;

        /// <summary>
        /// Bulge and widths are dropped, unlike AutoCAD, which keeps them for each vertex, so arc
        /// segments come out straight here.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, point);

        public Point3d GetPoint3dAt(int index) => new Point3d(_vertices[index].X, _vertices[index].Y, 0);

        public override Extents3d? Bounds => Extents3d.Of(Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt));

        public override object Clone()
        {
            var copy = (Polyline)base.Clone();
            copy._vertices = new List<Point2d>(_vertices);
            return copy;
        }
    }

    public class Vertex2d : Entity
    {
        public Point3d Position { get; set; }
    }

    /// <summary>A 2D polyline owns its vertices, which are objects of the drawing of their own.</summary>
    public class Polyline2d : Curve, IEnumerable
    {
        /// <summary>
        /// Holds vertex ids with no public way to add one, unlike AutoCAD, which has AppendVertex.
        /// </summary>
        [JsonProperty] internal List<ObjectId> Vertices = new List<ObjectId>();

        public IEnumerator GetEnumerator() => Vertices.GetEnumerator();

        public override Extents3d? Bounds => Extents3d.Of(Vertices.Select(id => ((Vertex2d)id.Object).Position));
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; }
        public string TextStyleName { get; set; } = "Standard";

        [JsonIgnore]
        public ObjectId TextStyleId
        {
            get => Database.TextStyleTable[TextStyleName];
            set => TextStyleName = ((SymbolTableRecord)value.Object).Name;
        }

        /// <summary>
        /// Extents are estimated at 0.6 of the height per character, ignoring style and rotation,
        /// unlike AutoCAD, which measures the drawn text; for example, "AB" at height 2.5 spans 2.5
        /// × 0.6 × 2 = 3 wide.
        /// </summary>
        public override Extents3d? Bounds => Extents3d.Of(new[]
        {
            Position, new Point3d(Position.X + Height * 0.6 * Math.Max(1, TextString.Length), Position.Y + Height, Position.Z),
        });
    }

    /// <summary>
    /// Both add nothing to DBText here, unlike AutoCAD, where they carry a Tag.
    /// </summary>
    public class AttributeDefinition : DBText { }

    public class AttributeReference : DBText { }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Point3d Location { get; set; }
        public double TextHeight { get; set; }
        public double Rotation { get; set; }
        public string TextStyleName { get; set; } = "Standard";

        [JsonIgnore]
        public ObjectId TextStyleId
        {
            get => Database.TextStyleTable[TextStyleName];
            set => TextStyleName = ((SymbolTableRecord)value.Object).Name;
        }

        /// <summary>Location is the centre with MiddleCenter attachment, else the top left corner.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                // Estimated as for DBText; every attachment other than MiddleCenter is taken as
                // top left and Rotation is ignored, unlike AutoCAD's measured extents.
                double width = TextHeight * 0.6 * Math.Max(1, Contents.Length);
                bool centred = Attachment == AttachmentPoint.MiddleCenter;
                double left = centred ? Location.X - width / 2 : Location.X;
                double top = centred ? Location.Y + TextHeight / 2 : Location.Y;
                return Extents3d.Of(new[] { new Point3d(left, top - TextHeight, Location.Z), new Point3d(left + width, top, Location.Z) });
            }
        }
    }

    /// <summary>
    /// Has no geometry here, so its Bounds is null and GeometricExtents throws, unlike AutoCAD's
    /// Leader, which has vertices and extents.
    /// </summary>
    public class Leader : Curve { }

    public class AlignedDimension : Entity
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public string DimensionText { get; set; } = "";
        public double Dimtxt { get; set; } = 2.5;
        public bool Dimtix { get; set; }
        public int Dimtad { get; set; }
        public bool Dimtoh { get; set; }
        public bool Dimtih { get; set; }
        public double TextRotation { get; set; }
        public Color Dimclrt { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);

        /// <summary>
        /// Extents cover only the three points, not the text or the arrowheads as they do in
        /// AutoCAD.
        /// </summary>
        public override Extents3d? Bounds => Extents3d.Of(new[] { XLine1Point, XLine2Point, DimLinePoint });
    }

    public class BlockReference : Entity
    {
        [JsonIgnore] private Database _blockDatabase;

        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            Name = ((BlockTableRecord)blockTableRecord.Object).Name;
            _blockDatabase = blockTableRecord.Database;
        }

        [JsonProperty] public string Name { get; private set; }
        public Point3d Position { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public double Rotation { get; set; }

        [JsonIgnore] public ObjectId BlockTableRecord => (Database ?? _blockDatabase).BlockTable[Name];

        /// <summary>The block's extents, scaled, rotated and moved to the position.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                var block = (BlockTableRecord)BlockTableRecord.Object;
                var inner = Extents3d.Of(block.Entities.Select(id => ((Entity)id.Object).Bounds).Where(b => b.HasValue)
                                                       .SelectMany(b => b.Value.Corners()));
                if (inner == null) return null;
                double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
                return Extents3d.Of(inner.Value.Corners().Select(p =>
                {
                    double x = p.X * ScaleFactors.XFactor, y = p.Y * ScaleFactors.YFactor;
                    return new Point3d(Position.X + x * cos - y * sin, Position.Y + x * sin + y * cos, Position.Z + p.Z * ScaleFactors.ZFactor);
                }));
            }
        }
    }
}
