using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using SyteLix.Wpf.Helpers;

namespace SyteLix.Wpf.Views.Reports;

/// <summary>
/// Lets the user pick which report sections to include before printing.
/// </summary>
public partial class PrintSectionsDialog : Window
{
    public PrintSectionsDialog(IEnumerable<PrintSectionItem> sections)
    {
        InitializeComponent();
        // The sections are copied into a new collection, so later changes to the caller's sequence
        // do not reach the dialog.
        Sections = new ObservableCollection<PrintSectionItem>(sections);
        DataContext = this;
    }

    /// <summary>The selectable sections shown in the dialog.</summary>
    public ObservableCollection<PrintSectionItem> Sections { get; }

    /// <summary>Keys of the sections the user ticked.</summary>
    public List<string> SelectedKeys =>
        Sections.Where(s => s.IsSelected).Select(s => s.Key).ToList();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var s in Sections) s.IsSelected = true;
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var s in Sections) s.IsSelected = false;
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // The dialog refuses to close as accepted with nothing ticked, so callers reading
        // SelectedKeys after a true result always get at least one key.
        if (!Sections.Any(s => s.IsSelected))
        {
            MessageBox.Show("الرجاء اختيار قسم واحد على الأقل للطباعة.", "تنبيه",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
