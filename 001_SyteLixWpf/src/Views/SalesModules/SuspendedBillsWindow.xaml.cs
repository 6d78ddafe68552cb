/*
 * A modal picker for suspended sales bills. It takes a NewSalesModuleVM as its DataContext and
 * ends with DialogResult true only once a bill has been chosen. Enter, the restore button or a
 * double-click on a row copies the grid's selection into the view model. Escape or the close
 * button ends with false. Keyboard focus moves between the search box and the selected row, and
 * Delete runs the view model's delete command unless the user is typing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules;

public partial class SuspendedBillsWindow : Window
{
    public SuspendedBillsWindow(NewSalesModuleVM vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        FocusSelectedRow();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        RestoreSelectedBill();
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on a button inside a row, or outside any row (header, empty space), are
        // ignored so they do not restore a bill.
        var originalSource = e.OriginalSource as DependencyObject;
        if (FindParent<Button>(originalSource) != null)
            return;

        if (FindParent<DataGridRow>(originalSource) == null)
            return;

        RestoreSelectedBill();
    }

    private void SuspendedBillsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SuspendedBillsGrid.SelectedItem != null)
            SuspendedBillsGrid.ScrollIntoView(SuspendedBillsGrid.SelectedItem);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down and Delete act differently depending on whether a text box has focus.
        bool isTypingInBox = e.OriginalSource is TextBox;

        switch (e.Key)
        {
            case Key.Escape:
                DialogResult = false;
                Close();
                e.Handled = true;
                return;
            case Key.Enter:
                RestoreSelectedBill();
                e.Handled = true;
                return;
            case Key.Down:
                // Down only leaves a text box. Inside the grid it keeps its normal row navigation.
                if (!isTypingInBox)
                    return;
                FocusSelectedRow();
                e.Handled = true;
                return;
            case Key.Delete:
                // While typing, Delete edits text and does not remove a bill.
                if (!isTypingInBox)
                {
                    var vm = DataContext as NewSalesModuleVM;
                    if (vm?.DeleteSuspendedBillCommand.CanExecute(null) == true)
                        vm.DeleteSuspendedBillCommand.Execute(null);
                    e.Handled = true;
                }
                return;
        }
    }

    private void RestoreSelectedBill()
    {
        if (DataContext is not NewSalesModuleVM vm)
            return;

        // The grid's selection is copied into the view model first. If the grid has no selection,
        // whatever the view model already holds is kept.
        if (SuspendedBillsGrid.SelectedItem is SyteLix.Data.Dto.SellBillDto selectedFromGrid)
            vm.SelectedSuspendedBill = selectedFromGrid;

        if (vm.SelectedSuspendedBill == null)
        {
            MessageBox.Show(this, "اختر فاتورة معلقة أولاً", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult to true tells the caller to restore vm.SelectedSuspendedBill.
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void FocusSelectedRow()
    {
        // Focusing is deferred at Input priority so the grid has its items and layout before rows
        // are looked up.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // With an empty list, focus goes to the search box.
            if (SuspendedBillsGrid.Items.Count == 0)
            {
                SearchBox.Focus();
                return;
            }

            if (SuspendedBillsGrid.SelectedItem == null)
                SuspendedBillsGrid.SelectedIndex = 0;

            SuspendedBillsGrid.ScrollIntoView(SuspendedBillsGrid.SelectedItem);
            // The grid may not create a row container until that row is scrolled into view, so
            // layout is forced before ContainerFromItem is called.
            SuspendedBillsGrid.UpdateLayout();

            if (SuspendedBillsGrid.ItemContainerGenerator.ContainerFromItem(SuspendedBillsGrid.SelectedItem) is DataGridRow row)
            {
                row.Focus();
                return;
            }

            // If no row container exists, focus falls back to the grid itself.
            SuspendedBillsGrid.Focus();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null && child is not T)
        {
            // Visuals are walked through the visual tree. Other elements, such as text content,
            // use the logical tree, because VisualTreeHelper.GetParent only accepts visuals. The
            // result is null when no ancestor of type T exists.
            child = child is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }

        return child as T;
    }
}
