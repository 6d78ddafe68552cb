// Stand-in for DevExpress printing and drawing types (not served here): plain values the program
// sets on report controls and export calls.
namespace DevExpress.XtraPrinting
{
    /// <summary>
    /// DevExpress also defines top and bottom alignments; this stub keeps only the three middle
    /// ones.
    /// </summary>
    public enum TextAlignment { MiddleLeft, MiddleCenter, MiddleRight }

    public struct PaddingInfo
    {
        public PaddingInfo(int left, int right, int top, int bottom)
        {
            Left = left; Right = right; Top = top; Bottom = bottom;
        }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
    }

    public enum ImageExportMode { SingleFile, SingleFilePageByPage }

    public class ImageExportOptions
    {
        public ImageExportMode ExportMode { get; set; }
        public string PageRange { get; set; } = "";
        public int Resolution { get; set; } = 96;
    }
}

namespace DevExpress.Drawing
{
    public enum DXFontStyle { Regular, Bold }

    public class DXFont
    {
        public DXFont(string name, float size, DXFontStyle style)
        {
            Name = name; Size = size; Style = style;
        }
        public string Name { get; }
        public float Size { get; }
        public DXFontStyle Style { get; }
    }
}

namespace DevExpress.Drawing.Printing
{
    public enum DXPaperKind { Custom = 0, Letter = 1, A4 = 9 }
}

namespace DevExpress.Utils
{
    public struct PointFloat
    {
        public PointFloat(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }
}

namespace DevExpress.DataAccess.Json
{
    public abstract class JsonSourceBase { }

    public class CustomJsonSource : JsonSourceBase
    {
        public CustomJsonSource(string json) { Json = json; }
        public string Json { get; }
    }

    public class JsonDataSource
    {
        public JsonSourceBase JsonSource { get; set; }
        /// <summary>The stand-in holds the JSON as given; no report reads it.</summary>
        public void Fill() { }
    }
}
