/*
 * Code-behind for an accounting view whose Loaded handler asks the view model bound to RootGrid to
 * load its data.
 */
using System.Windows;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.Accountant;

public partial class AccountingView
{
    public AccountingView()
    {
        this.InitializeComponent();
    }

    private async void AccountingView_OnLoaded(object sender, RoutedEventArgs e)
    {
        await ((AccountingVM)this.RootGrid.DataContext).LoadDataAsync().ConfigureAwait(true);
    }
}
