// Stand-in for the SVG renderer (SharpVectors, not served here) that the notification center uses
// to draw SVG images. A renderer is not rebuilt: it reads the stream and gives an empty drawing.
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public CultureInfo CultureInfo { get; set; }
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader
    {
        public FileSvgReader(Renderers.Wpf.WpfDrawingSettings settings, bool isEmbedded)
        {
        }

        public DrawingGroup Read(Stream stream)
        {
            stream.CopyTo(Stream.Null);
            return new DrawingGroup();
        }
    }
}
