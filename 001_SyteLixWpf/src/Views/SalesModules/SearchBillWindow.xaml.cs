/*
 * A bill-search dialog that focuses its search box on load and passes the highlighted result to
 * the view model's bill-selection command on a double-click or on Enter; Escape or the cancel
 * button closes it.
 */
using System.Windows;

namespace SyteLix.Wpf.Views.SalesModules;

/// <summary>
/// Interaction logic for SearchBillWindow.xaml
/// </summary>
public partial class SearchBillWindow : Window
{
    public SearchBillWindow()
    {
        InitializeComponent();
        Loaded += (s, e) =>
        {
            SearchBox.Focus();
        };
    }

    /// <summary>
    /// Null when the DataContext is not a NewSalesModuleVM, so every handler below does nothing in
    /// that case.
    /// </summary>
    private ViewModel.NewSalesModuleVM? VM => DataContext as ViewModel.NewSalesModuleVM;

    private void ResultsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (VM?.SelectedBillSearchResult == null) return;
        if (VM.SelectSearchedBillCommand.CanExecute(this))
            VM.SelectSearchedBillCommand.Execute(this);
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter only acts when a result is highlighted; Escape closes the window whether or not
        // anything is selected.
        if (e.Key == System.Windows.Input.Key.Enter && VM?.SelectedBillSearchResult != null)
        {
            if (VM.SelectSearchedBillCommand.CanExecute(this))
                VM.SelectSearchedBillCommand.Execute(this);
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            Close();
        }
    }

    // زر الإلغاء
    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
