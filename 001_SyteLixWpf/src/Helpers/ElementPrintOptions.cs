/*
 * Holds the settings for printing a WPF element: header and footer text, paper size, orientation,
 * margin, whether a print dialog is shown, elements hidden during printing, and layout
 * adjustments. The two enums give the paper and orientation choices.
 */
using System.Collections.Generic;
using System.Windows;

namespace SyteLix.Wpf.Helpers
{
    public class ElementPrintOptions
    {
        public string Title { get; set; } = "تقرير";
        public string SubTitle { get; set; }
        public bool ShowHeader { get; set; } = true;

        public string CompanyName { get; set; }
        public bool ShowFooter { get; set; } = true;
        public string FooterText { get; set; }

        /// <summary>
        /// Paper and Orientation have no initializer, so they start at their zero members, Ask and
        /// Auto.
        /// </summary>
        public ElementPrintPaper Paper { get; set; }
        public ElementPrintOrientation Orientation { get; set; }
        public double MarginCm { get; set; } = 1.0;

        public bool ShowPrintDialog { get; set; } = true;

        // عناصر تريد إخفاءها فقط في الطباعة (مثل الأزرار)
        public IEnumerable<UIElement> HideWhilePrinting { get; set; }

        // تلقائيات مفيدة
        public bool ExpandItemsControls { get; set; } = true; // يوسع ListBox/ItemsControl اللي عنده Scroll
        public bool BreakOnRows { get; set; } = true;         // يمنع قص الصفوف عند الصفحات
        public bool FixRtlMirroring { get; set; } = true;     // يعالج RTL+ScaleX=-1
    }

    public enum ElementPrintOrientation
    {
        Auto = 0,
        Portrait = 1,
        Landscape = 2
    }

    public enum ElementPrintPaper
    {
        Ask = 0,
        A4 = 1,
        Thermal80 = 2,
        Thermal58 = 3
    }
}
