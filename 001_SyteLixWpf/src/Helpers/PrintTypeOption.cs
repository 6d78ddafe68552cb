namespace SyteLix.Wpf.Helpers;

/// <summary>خيار طريقة طباعة: المفتاح والاسم المعروض.</summary>
public class PrintTypeOption
{
    public string Key { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// Returning Name lets a ComboBox show the display name without a template.
    /// </summary>
    public override string ToString() => Name;
}
