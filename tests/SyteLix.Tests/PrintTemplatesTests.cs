using System.IO;
using SyteLix.Wpf.Helpers;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The branch's print setting (Branches.PrinterType) mapped to a print type and its report.
/// </summary>
public class PrintTemplatesTests
{
    [Theory]
    [InlineData("  ", "DirectPrinter")]
    [InlineData(" a4 ", "A4")]
    [InlineData("999", "DirectPrinter")]
    public void Normalize_gives_a_defined_print_type(string value, string expected)
    {
        // Blanks, case and surrounding spaces are tolerated. An unknown value such as "999" falls
        // back to DirectPrinter.
        Assert.Equal(expected, PrintTemplates.Normalize(value));
    }

    [Fact]
    public void Only_a_type_with_a_report_resolves()
    {
        Assert.True(PrintTemplates.TryResolve("a4", out var path, out bool isA4));
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports", "sellbilla4b2b.repx"), path);
        Assert.True(isA4);

        // DirectPrinter is a valid type with no report, so it resolves to false with a null path.
        Assert.False(PrintTemplates.TryResolve("DirectPrinter", out path, out isA4));
        Assert.Null(path);
        Assert.False(PrintTemplates.TryResolve("Lace", out _, out _));
        Assert.False(PrintTemplates.TryResolve("999", out _, out _));
        // Null input gives false rather than throwing.
        Assert.False(PrintTemplates.TryResolve(null, out _, out _));
    }
}
