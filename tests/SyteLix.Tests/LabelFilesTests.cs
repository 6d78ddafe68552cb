using System.Text.Json;
using SyteLix.Wpf.LabelDesigner;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The label design file (.spl) as the designer saves and the printer loads it, and the printer
/// settings' sheet options.
/// </summary>
public class LabelFilesTests
{
    [Fact]
    public void Design_reads_type_and_alignment_as_text_or_number_and_saves_them_back()
    {
        // A unique file name per run keeps parallel runs apart; the finally block always removes
        // the file.
        var path = Path.Combine(Path.GetTempPath(), $"label-{Guid.NewGuid():N}.spl");
        try
        {
            File.WriteAllText(path, """
                { "name": "رف", "widthMm": 40, "heightMm": 25, "elements": [
                  { "type": 1, "fieldKey": "Barcode", "textAlign": "right" },
                  { "type": "barcode", "textAlign": 0 },
                  { "type": "Text", "staticText": "سعر", "textAlign": "center" },
                  { "type": 7, "textAlign": 9 } ] }
                """);
            var doc = UniversalLabelPrinter.LoadTemplate(path);
            Assert.Equal((40d, 25d), (doc.WidthMm, doc.HeightMm));
            // Type keeps a text value as written ("barcode" stays lower case). The number 1 reads
            // as "Barcode", and the unknown 7 falls back to "Text".
            Assert.Equal(new[] { "Barcode", "barcode", "Text", "Text" }, doc.Elements.Select(e => e.Type));
            // IsBarcode ignores case, so both "Barcode" and "barcode" count.
            Assert.Equal(new[] { true, true, false, false }, doc.Elements.Select(e => e.IsBarcode));
            // "right" gives 2 and "center" gives 1. The out-of-range 9 falls back to 1.
            Assert.Equal(new[] { 2, 0, 1, 1 }, doc.Elements.Select(e => e.TextAlign));

            // As the designer saves it: type as a name, alignment as a number.
            var json = JsonSerializer.Serialize(doc, UniversalLabelPrinter.JsonOptions);
            Assert.Contains("\"Type\": \"Barcode\"", json);
            Assert.Contains("\"TextAlign\": 2", json);
            File.WriteAllText(path, json);
            var again = UniversalLabelPrinter.LoadTemplate(path);
            // A saved design must load back to the same elements.
            Assert.Equal(doc.Elements.Select(e => (e.Type, e.TextAlign, e.FieldKey, e.StaticText)),
                again.Elements.Select(e => (e.Type, e.TextAlign, e.FieldKey, e.StaticText)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Sheet_options_come_from_the_start_position_and_only_on_an_A4_sheet()
    {
        var s = new LabelSettings
        {
            UseA4Sheet = true, SheetColumns = 4, SheetRows = 10, SheetMarginLeftMm = 8, SheetMarginTopMm = 21.5
        };
        // The argument 6 becomes the sheet's start position. The other sheet values come from the
        // settings.
        var opt = s.ToOptions(6);
        Assert.Equal((4, 10, 6, 8d, 21.5), (opt.Sheet.Columns, opt.Sheet.Rows, opt.Sheet.StartPosition, opt.Sheet.MarginLeftMm, opt.Sheet.MarginTopMm));
        s.UseA4Sheet = false;
        // With no A4 sheet, Sheet is null rather than an empty sheet.
        Assert.Null(s.ToOptions(6).Sheet);
    }
}
