namespace SyteLix.Wpf.LabelDesigner;

/// <summary>
/// Printer command language.
/// </summary>
public enum PrinterLanguage
{
    /// <summary>
    /// Zero is Auto, so an unset value leaves the command language to be chosen automatically.
    /// </summary>
    Auto = 0,
    Windows = 1,
    ZPL = 2,
    TSPL = 3,
    EPL = 4,
}

/// <summary>Horizontal text justification inside a label element.</summary>
public static class LabelTextAlign
{
    /// <summary>
    /// Zero is Right, so an unset alignment justifies to the right, matching Arabic text direction.
    /// </summary>
    public const int Right = 0;   // أيمن (افتراضي)
    public const int Center = 1;  // وسط
    public const int Left = 2;    // أيسر
}
