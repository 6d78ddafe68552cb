namespace SyteLix.Wpf.LabelDesigner;

/// <summary>خيارات مهمة طباعة ملصقات واحدة (من LabelSettings.ToOptions).</summary>
public sealed class LabelPrintOptions
{
    public PrinterLanguage Language { get; set; }
    public double OffsetXmm { get; set; }
    public double OffsetYmm { get; set; }
    public double GapMm { get; set; } = 2.0;
    public bool Rotate180 { get; set; }
    /// <summary>Draws the label's outline, for test prints.</summary>
    public bool DrawTestBorder { get; set; }
    /// <summary>Null leaves the printer's own value.</summary>
    public int? Dpi { get; set; }
    public int? Darkness { get; set; }
    public int? Speed { get; set; }
    /// <summary>Set for an A4 sheet of labels (always printed through Windows); null for a roll.</summary>
    public SheetLayout Sheet { get; set; }
}

/// <summary>ورقة A4 من الملصقات: أعمدة × صفوف بهوامش ومسافات بالمليمتر.</summary>
public sealed class SheetLayout
{
    public int Columns { get; set; } = 3;
    public int Rows { get; set; } = 8;
    /// <summary>1-based first free slot on the first sheet, counted row by row.</summary>
    public int StartPosition { get; set; } = 1;
    public double MarginLeftMm { get; set; }
    public double MarginTopMm { get; set; }
    public double HorizontalGapMm { get; set; }
    public double VerticalGapMm { get; set; }
}

/// <summary>باركود يُرسل أمرًا أصليًا للطابعة: الموقع والأبعاد بالنقاط.</summary>
public sealed class BarcodePlan
{
    public int X { get; set; }
    public int Y { get; set; }
    public string Code { get; set; } = "";
    /// <summary>Width of the narrowest bar, in dots.</summary>
    public int ModuleDots { get; set; }
    /// <summary>Height of the bars without the human-readable line, in dots.</summary>
    public int BarsHeight { get; set; }
    /// <summary>EAN-13 (12 or 13 digits: the printer adds the check digit), else Code 128.</summary>
    public bool IsEan13 { get; set; }
}
