/*
 * A client-search dialog bound to a NewSalesModuleVM. When the owner cannot be seen it centres
 * itself on the work area, and it sends the search box's focus onward while a new client is being
 * entered. Escape closes it from anywhere, and a double-click adds the highlighted client. Edits
 * to required fields re-check whether the save command may run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules;

/// <summary>
/// Interaction logic for SearchClient.xaml
/// </summary>
public partial class SearchClient : Window
{
    public SearchClient()
    {
        InitializeComponent();
        Loaded += SearchClient_Loaded;

        PreviewKeyDown += SearchClient_PreviewKeyDown;
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
    }

    private void SearchClient_Loaded(object sender, RoutedEventArgs e)
    {
        // With no owner, or a hidden or minimized one, the window is centred on the screen's work
        // area. For example, with a 1920×1040 work area at 0,0 and an 800×600 window, Left is 560
        // and Top is 220.
        if (Owner == null || !Owner.IsVisible || Owner.WindowState == WindowState.Minimized)
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top + (wa.Height - ActualHeight) / 2;
        }
        SearchBox.Focus();
    }

    private void SearchClient_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // This handler is attached to the window's preview event, so Escape closes the dialog even
        // while a child control has focus.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        var vm = DataContext as NewSalesModuleVM;
        // In add-client mode, Enter moves focus to the phone box if the phone is blank and to the
        // name box otherwise. Marking the key handled stops the search box from also acting on it.
        if (vm?.IsAddingNewClient == true)
        {
            var focusTarget = string.IsNullOrWhiteSpace(vm.NewClientForm?.Phone)
                ? NewClientPhoneTB
                : NewClientNameTB;

            focusTarget.Focus();
            // Putting the caret after any existing text lets typing continue rather than replace
            // what is there.
            focusTarget.CaretIndex = focusTarget.Text.Length;
            e.Handled = true;
        }
    }

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var vm = DataContext as NewSalesModuleVM;
        if (vm?.SelectedClientPackageToAdd != null && vm.AddClientWndwCommand.CanExecute(this))
            vm.AddClientWndwCommand.Execute(this);
    }

    private void NewClientRequiredField_TextChanged(object sender, TextChangedEventArgs e)
    {
        var vm = DataContext as NewSalesModuleVM;
        // This makes the save command re-evaluate CanExecute on every keystroke in a required
        // field.
        vm?.SaveClientCommand.RaiseCanExecuteChanged();
    }
}
