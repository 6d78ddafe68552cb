using System.Windows.Controls;

namespace SyteLix.Wpf.Base
{
    /// <summary>
    /// The base of the module screens that the main shell opens (sales, returns, items,
    /// purchases, reports, settings …).
    /// </summary>
    public class ModuleViewBase : UserControl
    {
        public ModuleViewBase()
        {
        }

        public ModuleViewBase(string title)
        {
            Title = title;
        }

        /// <summary>The screen's title, when it is made with one.</summary>
        public string Title { get; set; }
    }
}
