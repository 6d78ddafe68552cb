/*
 * Code-behind that loads the reports view model once the view is loaded and opens the sales report
 * in a single maximized, right-to-left window owned by the host window.
 */
using System.Windows;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.Reports;

public partial class ReportsView : ModuleViewBase
{
    private Window? _salesReportWindow;

    public ReportsView()
    {
        InitializeComponent();
    }

    private async void ReportsView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The view model is cast from RootGrid's DataContext, so a missing or different
        // DataContext makes the load throw.
        await ((ReportsVM)RootGrid.DataContext).LoadDataAsync();
    }

    /// <summary>Opens the detailed sales report in its own window; a second click brings it forward.</summary>
    private void SalesReport_Click(object sender, RoutedEventArgs e)
    {
        if (_salesReportWindow != null)
        {
            _salesReportWindow.Activate();
            return;
        }
        _salesReportWindow = new Window
        {
            Title = "تقرير المبيعات",
            Content = new SyteLix.WPF.Views.Reports.SalesReportView(),
            Owner = Window.GetWindow(this),
            WindowState = WindowState.Maximized,
            FlowDirection = FlowDirection.RightToLeft
        };
        // Clearing the field on close lets the next click build a new window rather than
        // activating a closed one.
        _salesReportWindow.Closed += (_, _) => _salesReportWindow = null;
        _salesReportWindow.Show();
    }
}
