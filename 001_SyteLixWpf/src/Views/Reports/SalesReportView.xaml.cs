using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Wpf.Base;
using SyteLix.WPF.Services;
using System.Windows;
using System.Windows.Controls;

namespace SyteLix.WPF.Views.Reports
{
    /// <summary>
    /// Interaction logic for SalesReportView.xaml
    /// </summary>
    public partial class SalesReportView : ModuleViewBase
    {
        public SalesReportView()
        {
            // Builds the visual tree declared in SalesReportView.xaml; its DataContext is a new
            // SalesReportVM from the locator.
            InitializeComponent();
        }
    }
}
