// Stand-in for DevExpress XtraReports (a report renderer, not served here): the report members the
// program calls. It keeps what is set on it, lays out nothing and prints or exports nothing.
using System.Collections.ObjectModel;
using System.IO;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraReports.UI
{
    public enum RightToLeft { No, Yes }
    public enum RightToLeftLayout { No, Yes }
    public enum BandKind { Detail, ReportFooter }

    public class XtraReport
    {
        public object DataSource { get; set; }
        public string PrinterName { get; set; } = "";
        public bool RollPaper { get; set; }
        public DXPaperKind PaperKind { get; set; }
        public string PaperName { get; set; } = "";
        /// <summary>Page size in hundredths of an inch.</summary>
        public int PageWidth { get; set; } = 827;
        public int PageHeight { get; set; } = 1169;
        public System.Drawing.Printing.Margins Margins { get; set; } = new(100, 100, 100, 100);
        public bool Landscape { get; set; }
        public bool ShowPrintMarginsWarning { get; set; } = true;
        public RightToLeft RightToLeft { get; set; }
        public RightToLeftLayout RightToLeftLayout { get; set; }
        public BandCollection Bands { get; } = new();
        /// <summary>The stand-in lays out no pages.</summary>
        public IReadOnlyList<object> Pages { get; } = Array.Empty<object>();

        /// <summary>
        /// The stand-in does not read the layout: it gives an empty report, for a file that exists.
        /// </summary>
        public static XtraReport FromFile(string path, bool loadState) =>
            File.Exists(path) ? new() : throw new FileNotFoundException("Report layout not found.", path);

        /// <summary>
        /// Builds nothing here, so Pages stays empty; in DevExpress this lays out the document
        /// whose pages Pages then lists.
        /// </summary>
        public void CreateDocument() { }
        public void Print(string printerName = "") { }
        public void ExportToPdf(string path) { }
        public void ExportToImage(Stream stream, ImageExportOptions options) { }
    }

    public class BandCollection : Collection<Band>
    {
        public Band this[BandKind kind] => this.FirstOrDefault(b => b.Kind == kind);
        public Band this[string name] => this.FirstOrDefault(b => b.Name == name);
    }

    public abstract class Band
    {
        public string Name { get; set; }
        public abstract BandKind Kind { get; }
        public bool Visible { get; set; } = true;
        public bool KeepTogether { get; set; }
        public float HeightF { get; set; }
        public Collection<XRControl> Controls { get; } = new();
    }

    public class DetailBand : Band
    {
        public override BandKind Kind => BandKind.Detail;
    }

    public class ReportFooterBand : Band
    {
        public override BandKind Kind => BandKind.ReportFooter;
        public bool PrintAtBottom { get; set; }
    }

    public class XRControl
    {
        public string Text { get; set; }
        public DevExpress.Utils.PointFloat LocationF { get; set; }
        public float WidthF { get; set; }
        public float HeightF { get; set; }
        public DevExpress.Drawing.DXFont Font { get; set; }
        public System.Drawing.Color ForeColor { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public PaddingInfo Padding { get; set; }
        public bool WordWrap { get; set; }
        public bool CanGrow { get; set; }
    }

    public class XRLabel : XRControl { }
    public class XRLine : XRControl { }

    public class XRTable : XRControl
    {
        public Collection<XRTableRow> Rows { get; } = new();
    }

    public class XRTableRow : XRControl
    {
        public double Weight { get; set; }
        public Collection<XRTableCell> Cells { get; } = new();
    }

    public class XRTableCell : XRControl
    {
        public double Weight { get; set; }
    }
}
