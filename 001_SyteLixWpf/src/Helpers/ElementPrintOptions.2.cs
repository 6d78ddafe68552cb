namespace SyteLix.Wpf.Helpers
{
    public enum ElementPrintOrientation
    {
        Auto = 0,
        Portrait = 1,
        Landscape = 2
    }

    /// <summary>
    /// Zero is Ask, so an unset paper choice prompts instead of picking a size.
    /// </summary>
    public enum ElementPrintPaper
    {
        Ask = 0,
        A4 = 1,
        Thermal80 = 2,
        Thermal58 = 3
    }
}
