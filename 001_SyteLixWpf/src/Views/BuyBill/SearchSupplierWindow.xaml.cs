/*
 * Code-behind for a supplier search window backed by BuyBillModuleVM: it focuses the search box on
 * load and maps Enter, arrow keys and double-click to the view model's commands and results,
 * passing the window as the command parameter.
 */
using System.Windows;
using System.Windows.Input;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.BuyBill;

public partial class SearchSupplierWindow
{
    public SearchSupplierWindow()
    {
        InitializeComponent();
    }

    private BuyBillModuleVM? VM => DataContext as BuyBillModuleVM;

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        Keyboard.Focus(SearchBox);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (VM is null)
        {
            return;
        }

        // Enter saves the new supplier while the view model is in adding mode and otherwise
        // selects the current result. It is marked handled either way, so no control inside the
        // window receives it.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (VM.IsAddingNewSupplier)
            {
                if (VM.SaveSupplierCommand.CanExecute(this))
                {
                    VM.SaveSupplierCommand.Execute(this);
                }
            }
            else if (VM.SelectSupplierCommand.CanExecute(this))
            {
                VM.SelectSupplierCommand.Execute(this);
            }
            return;
        }

        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            // Arrow keys in the search box move the selection in the results.
            if (SearchBox.IsKeyboardFocusWithin && VM.IsSupplierSearchMode && ResultsGrid.Items.Count > 0)
            {
                // The step is clamped to the result range: with no selection (-1) Down selects row
                // 0, and Up on row 0 stays on row 0.
                int index = ResultsGrid.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                if (index < 0)
                {
                    index = 0;
                }
                if (index >= ResultsGrid.Items.Count)
                {
                    index = ResultsGrid.Items.Count - 1;
                }

                ResultsGrid.SelectedIndex = index;
                ResultsGrid.ScrollIntoView(ResultsGrid.SelectedItem);
                e.Handled = true;
            }
        }
    }

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (VM?.SelectSupplierCommand.CanExecute(this) ?? false)
        {
            VM.SelectSupplierCommand.Execute(this);
        }
    }
}
