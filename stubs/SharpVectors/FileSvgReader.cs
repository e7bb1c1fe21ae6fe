// Stand-in for SharpVectors (an SVG renderer for WPF, not served here): the reader the ribbon
// calls. It renders nothing: every file gives an empty drawing (the icons are blank placeholders).
using System.Windows.Media;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader
    {
        public FileSvgReader(WpfDrawingSettings settings)
        {
            Settings = settings;
        }

        public WpfDrawingSettings Settings { get; }

        public DrawingGroup Read(string svgFileName)
        {
            return new DrawingGroup();
        }
    }
}
