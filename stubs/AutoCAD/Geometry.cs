// Stand-in for AutoCAD's .NET API (AutoCAD can't be had here): geometry, colours and runtime types.
using System;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        [JsonConstructor]
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Point2d
    {
        [JsonConstructor]
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
    }

    public struct Scale3d
    {
        [JsonConstructor]
        public Scale3d(double xFactor, double yFactor, double zFactor) { XFactor = xFactor; YFactor = yFactor; ZFactor = zFactor; }

        public double XFactor { get; }
        public double YFactor { get; }
        public double ZFactor { get; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// This stub's enum has only these members; AutoCAD's ColorMethod also has ByPen, Foreground,
    /// LayerOff and LayerFrozen.
    /// </summary>
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, None = 200 }

    public class Color
    {
        [JsonConstructor]
        private Color(ColorMethod colorMethod, short colorIndex, byte red, byte green, byte blue)
        {
            ColorMethod = colorMethod; ColorIndex = colorIndex; Red = red; Green = green; Blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorMethod, colorIndex, 0, 0, 0);

        public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : $"{ColorMethod}:{ColorIndex}";
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; }
    }

    public class Exception : System.Exception
    {
        /// <summary>
        /// This stub takes only a message; AutoCAD's Runtime.Exception is built from an ErrorStatus
        /// and exposes it as a property, which this one lacks.
        /// </summary>
        public Exception(string message) : base(message) { }
    }
}
