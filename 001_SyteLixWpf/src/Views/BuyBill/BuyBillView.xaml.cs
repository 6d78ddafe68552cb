/*
 * Code-behind for a purchase-bill screen that loads the view model's data on the first Loaded and
 * keeps keyboard focus on the barcode box. Enter in the barcode box becomes an item lookup, and
 * the bill is recalculated after grid commits and payment edits. It also numbers the grid rows and
 * moves between bills by bill number. Handlers attached in Loaded are removed in Unloaded, and a
 * flag stops the bill combo from reloading a bill that was just opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.BuyBill;

public partial class BuyBillView
{
    #region -- Constructor & Properties --

    /// <summary>
    /// Set when the first load starts, so later Loaded events (the view being shown again) only
    /// refocus the barcode box instead of reloading data.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// True only while OpenBill sets the combo's selection itself, so CbxBills_SelectionChanged
    /// ignores that change.
    /// </summary>
    private bool _suppressBillSelection;

    public BuyBillView()
    {
        InitializeComponent();
        Unloaded += BuyBillView_OnUnloaded;
        PreviewKeyDown += BuyBillView_PreviewKeyDown;
    }

    /// <summary>
    /// Null when MainGrd has no BuyBillModuleVM as DataContext; the handlers below null-check it
    /// before use.
    /// </summary>
    private BuyBillModuleVM? VM => MainGrd.DataContext as BuyBillModuleVM;

    #endregion

    #region -- View lifecycle --

    private async void BuyBillView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Each load registers a listener on the "BuyBillDetailsEdit" token that returns focus to
        // the barcode box; Unloaded removes it so repeated loads do not stack listeners.
        Messenger.Default.Register<bool>(this, "BuyBillDetailsEdit", _ =>
        {
            FocusBarcode();
        });

        // Unsubscribing first keeps a single subscription even if Loaded fires again without an
        // Unloaded in between.
        gv_Items.ItemContainerGenerator.ItemsChanged -= Generator_ItemsChanged;
        gv_Items.ItemContainerGenerator.ItemsChanged += Generator_ItemsChanged;

        // When no view model is bound the flag stays false, so a later Loaded can still load data.
        if (_loadedOnce || VM is null)
        {
            FocusBarcode();
            return;
        }

        _loadedOnce = true;
        await VM.LoadDataAsync();
        FocusBarcode();
    }

    private void BuyBillView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        Messenger.Default.Unregister<bool>(this, "BuyBillDetailsEdit");
        gv_Items.ItemContainerGenerator.ItemsChanged -= Generator_ItemsChanged;
    }

    #endregion

    #region -- Focus & Hotkeys --

    private void FocusBarcode()
    {
        // Deferred at Input priority so focus moves after pending layout and input work. If focus
        // is already inside SidePanel it is left there, so typing in the side panel is not
        // interrupted.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            if (Keyboard.FocusedElement is System.Windows.DependencyObject current && IsInside(current, SidePanel))
            {
                return;
            }
            Barcode.Focus();
            Keyboard.Focus(Barcode);
        }));
    }

    /// <summary>
    /// Walks up from element until it meets parent or runs out of ancestors. It uses the visual
    /// parent for Visual and Visual3D nodes and the logical parent for other nodes, such as content
    /// elements that have no visual parent.
    /// </summary>
    private static bool IsInside(System.Windows.DependencyObject element, System.Windows.DependencyObject parent)
    {
        while (element is not null)
        {
            if (ReferenceEquals(element, parent)) return true;
            element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return false;
    }

    private void BuyBillView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F3 = item search.
        if (e.Key == Key.F3 && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (VM is null) return;

            // Handled before the search opens so no other control reacts to F3. The open row edit
            // is committed so values typed in the grid reach their line before the search command
            // runs with the owning window as its parameter.
            e.Handled = true;
            VM.IsItemSearchOpen = false;
            gv_Items.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

            Window? owner = Window.GetWindow(this);
            if (VM.SearchItemsCommand.CanExecute(owner))
            {
                VM.SearchItemsCommand.Execute(owner);
            }
        }
    }

    #endregion

    #region -- Lines --

    private void Barcode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        string barcode = Barcode.Text;
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        // Whitespace-only input was already ignored; the trimmed code is passed on, and the box is
        // cleared afterward even when no view model is bound, ready for the next scan.
        VM?.ReadItemByBarcode(barcode.Trim());

        Barcode.Text = string.Empty;
    }

    private void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the grid line it sits on; any other sender is
        // ignored.
        if (sender is not System.Windows.Controls.Button { DataContext: BuyBillDetailDto line })
        {
            return;
        }

        // Only a Yes answer removes the line.
        if (MessageBox.Show($"حذف الصنف ({line.ItemName}) من الفاتورة؟", "تأكيد",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        VM?.DeleteSelectedItem(line);
    }

    private void gv_Items_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits change nothing, so only commits trigger a recalculation.
        if (e.EditAction != System.Windows.Controls.DataGridEditAction.Commit)
        {
            return;
        }

        // Recalculate after the edit has been committed to the row.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            VM?.FixBill();
        }));
    }

    private void PayedAmount_LostFocus(object sender, RoutedEventArgs e)
    {
        VM?.FixBill();
    }

    #endregion

    #region -- Row counter --

    private void gv_Items_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
    {
        // Row headers are 1-based: the row at index 0 shows "1".
        e.Row.Header = (e.Row.GetIndex() + 1).ToString();
    }

    /// <summary>
    /// LoadingRow numbers rows only as they are generated, so after lines are added or removed the
    /// realized rows are renumbered once the change settles at Background priority. Rows without a
    /// container get their number from LoadingRow when they are created.
    /// </summary>
    private void Generator_ItemsChanged(object? sender, System.Windows.Controls.Primitives.ItemsChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            for (int i = 0; i < gv_Items.Items.Count; i++)
            {
                if (gv_Items.ItemContainerGenerator.ContainerFromIndex(i) is System.Windows.Controls.DataGridRow row)
                {
                    row.Header = (i + 1).ToString();
                }
            }
        }));
    }

    #endregion

    #region -- Bill navigation bar --

    /// <summary>
    /// Returns the known bill numbers in ascending order, or an empty list when there is no view
    /// model or bill list.
    /// </summary>
    private List<long> OrderedBillNumbers()
    {
        return VM?.purchaseBills?.Select(x => x.BillNumber).OrderBy(x => x).ToList() ?? new List<long>();
    }

    private async Task OpenBill(long billNumber)
    {
        // Numbers of zero or less are treated as no bill and ignored.
        if (VM is null || billNumber <= 0)
        {
            return;
        }

        await VM.SearchSelectedBill(billNumber);

        // Re-select the combo entry without re-triggering a load.
        _suppressBillSelection = true;
        CbxBills.SelectedItem = VM.purchaseBills?.FirstOrDefault(x => x.BillNumber == billNumber);
        // Cleared right after the assignment, so only the SelectionChanged raised by that
        // assignment is suppressed.
        _suppressBillSelection = false;
    }

    private async void CbxBills_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressBillSelection)
        {
            return;
        }

        // Only a selected BuyBillDto opens a bill; a number typed into the combo is handled by
        // Search_Click.
        if (CbxBills.SelectedItem is BuyBillDto line)
        {
            await OpenBill(line.BillNumber);
        }
    }

    private async void NextBill_Click(object sender, RoutedEventArgs e)
    {
        var numbers = OrderedBillNumbers();
        long current = VM?.Bill?.BillNumber ?? 0;
        // With no current bill the current number is 0, so this picks the lowest bill.
        // FirstOrDefault yields 0 when no number is higher: for numbers 3, 5, 8 and current bill 8
        // the result is 0, which beeps.
        long next = numbers.FirstOrDefault(x => x > current);
        if (next == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }

        await OpenBill(next);
    }

    private async void PrevBill_Click(object sender, RoutedEventArgs e)
    {
        var numbers = OrderedBillNumbers();
        long current = VM?.Bill?.BillNumber ?? 0;
        // With no current bill this opens the highest number, otherwise the nearest lower one. For
        // numbers 3, 5, 8, current bill 5 gives 3, and current bill 3 gives 0, which beeps.
        long prev = current > 0 ? numbers.LastOrDefault(x => x < current) : numbers.LastOrDefault();
        if (prev == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }

        await OpenBill(prev);
    }

    private async void FirstBill_Click(object sender, RoutedEventArgs e)
    {
        var numbers = OrderedBillNumbers();
        // An empty list leaves the current bill unchanged, without a beep.
        if (numbers.Any())
        {
            await OpenBill(numbers.First());
        }
    }

    private async void LastBill_Click(object sender, RoutedEventArgs e)
    {
        var numbers = OrderedBillNumbers();
        if (numbers.Any())
        {
            await OpenBill(numbers.Last());
        }
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // Parses the combo's typed text. Non-numeric text sends a warning through the
        // "ShowMessageWarning" token, while numbers of zero or less parse but are then dropped by
        // OpenBill.
        if (long.TryParse(CbxBills.Text?.Trim(), out long number))
        {
            await OpenBill(number);
        }
        else
        {
            Messenger.Default.Send("اكتب رقم الفاتورة أولًا", "ShowMessageWarning");
        }
    }

    #endregion
}
