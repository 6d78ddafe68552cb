using System.Windows;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.Reports;

public partial class ReportsView : ModuleViewBase
{
    public ReportsView()
    {
        InitializeComponent();
    }

    private async void ReportsView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // async void because it is an event handler; an exception thrown by LoadDataAsync is not
        // caught here. The cast throws if the data context is not a ReportsVM.
        await ((ReportsVM)RootGrid.DataContext).LoadDataAsync();
    }
}
