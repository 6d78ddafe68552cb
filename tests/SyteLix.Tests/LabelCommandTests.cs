using System.Drawing;
using System.Text;
using SyteLix.Wpf.LabelDesigner;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// Runs only on Windows: NativeCommandBuilder draws the label with GDI+ (System.Drawing.Common),
/// which .NET supports on Windows alone.
/// </summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        // Skip set in the constructor marks every [WindowsFact] as skipped elsewhere, so those
        // tests don't fail.
        if (!OperatingSystem.IsWindows()) Skip = "GDI+ (System.Drawing.Common) runs only on Windows";
    }
}

/// <summary>
/// The raw printer commands of a label with a text field and a barcode.
/// </summary>
public class LabelCommandTests
{
    private static readonly DesignDocument Template = new()
    {
        WidthMm = 50,
        HeightMm = 30,
        Elements =
        {
            new DesignElement { Type = "Text", FieldKey = "ItemName", X = 4, Y = 4, Width = 180, Height = 24, FontSize = 14, Bold = true },
            new DesignElement { Type = "Barcode", FieldKey = "Barcode", X = 10, Y = 40, Width = 160, Height = 60 }
        }
    };

    private static string Build(PrinterLanguage lang, string barcode) =>
        Encoding.ASCII.GetString(NativeCommandBuilder.Build(lang, Template,
            new() { new() { ["ItemName"] = "صنف تجربة", ["Barcode"] = barcode } }, 2, 203, new LabelPrintOptions { GapMm = 2 }));

    [WindowsFact]
    public void Zpl_has_the_label_size_the_text_as_graphic_and_a_native_ean13()
    {
        var zpl = Build(PrinterLanguage.ZPL, "6281000123454");

        Assert.StartsWith("^XA", zpl);
        // At 203 dpi, 50 mm is 50 / 25.4 * 203 ≈ 399.6, giving 400 dots, and 30 mm ≈ 239.8, giving
        // 240.
        Assert.Contains("^PW400^LL240", zpl);
        // The Arabic item name is sent as a ^GFA graphic, not as printer text.
        Assert.Contains("^GFA,", zpl);
        Assert.Contains("^BEN,", zpl);
        // ^BE gets only the first 12 digits; the check digit 4 is left off the field data.
        Assert.Contains("^FD628100012345^FS", zpl);
        // ^PQ2 is the 2 copies.
        Assert.EndsWith("^PQ2\r\n^XZ\r\n", zpl);
    }

    [WindowsFact]
    public void Tspl_has_the_label_size_the_gap_the_bitmap_and_a_native_code128()
    {
        var tspl = Build(PrinterLanguage.TSPL, "ABC-123");

        Assert.StartsWith("SIZE 50 mm,30 mm\r\nGAP 2 mm,0 mm\r\n", tspl);
        Assert.Contains("BITMAP 0,", tspl);
        // "ABC-123" is not all digits, so it is sent as Code 128.
        Assert.Contains("\"128\"", tspl);
        Assert.Contains("\"ABC-123\"", tspl);
        // The 2 copies end up as the second number of PRINT.
        Assert.EndsWith("PRINT 1,2\r\n", tspl);
    }

    [Fact]
    public void Barcode_is_ean13_only_for_12_digits_or_13_with_a_right_check_digit()
    {
        var box = new Rectangle(20, 80, 320, 120);

        var ean = LabelRenderer.PlanBarcode(box, "6281000123454", 203);
        var badCheck = LabelRenderer.PlanBarcode(box, "6281000123455", 203);
        // Twelve digits count as EAN-13, with the check digit still to be added.
        var twelve = LabelRenderer.PlanBarcode(box, "628100012345", 203);

        Assert.True(ean.IsEan13);
        Assert.True(twelve.IsEan13);
        Assert.False(badCheck.IsEan13);
        // 95 modules of 3 dots, centred in the 320-dot box, bars above the readable line.
        Assert.Equal(3, ean.ModuleDots);
        // 95 * 3 = 285 dots wide, so X = 20 + (320 - 285) / 2 = 37.
        Assert.Equal(20 + (320 - 95 * 3) / 2, ean.X);
        Assert.True(ean.BarsHeight < 120);
        // A blank barcode gives no plan at all.
        Assert.Null(LabelRenderer.PlanBarcode(box, "  ", 203));
    }
}
