/*
 * Takes a cash payment for the current bill in a popup whose DataContext is expected to be a
 * NewSalesModuleVM. On load it sets the bill's payment type and moves keyboard focus to the
 * paid-amount box. Keys and buttons then lead to either the save path or the print path. Each path
 * disables the print button, marks the bill valid, runs the matching view-model command if it can
 * execute, and closes the window half a second later.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules;

public partial class CashPaymentPopup : Window
{
    /// <summary>
    /// Static, so it is shared by every popup instance. It holds the last text box that got focus
    /// and is not cleared on close.
    /// </summary>
    public static TextBox? ActiveTextBox;

    public CashPaymentPopup()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is NewSalesModuleVM vm && vm.Bill != null)
        {
            vm.Bill.PaymentTypeID = 1;
        }

        // Queued at Input priority, which runs after the window's loaded and render work, so the
        // box can take focus. SelectAll lets the first keystroke replace the current value.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PayedCashAmount.Focus();
            PayedCashAmount.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Input passes only if it is one character that is a digit or a dot; any other text,
        // including multi-character compositions, is blocked.
        e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.]$");
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        ActiveTextBox = sender as TextBox;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
        // PrintButton.IsEnabled acts as a busy flag. Once either action starts it is disabled, so
        // F2, F9 and Enter cannot start a second save or print.
        if (!PrintButton.IsEnabled) return;
        if (e.Key == Key.F2) ExecuteSaveAndClose();
        if (e.Key == Key.F9 || e.Key == Key.Enter) ExecutePrintAndClose();
    }

    private void ClosePopup_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e) => ExecutePrintAndClose();

    private void SaveButton_Click(object sender, RoutedEventArgs e) => ExecuteSaveAndClose();

private async void ExecuteSaveAndClose()
    {
        PrintButton.IsEnabled = false;
        PrintStatusText.Text = "جارٍ الحفظ...";
        if (DataContext is NewSalesModuleVM vm)
        {
            vm.IsValidBill = true;
            if (vm?.SaveBillCommand != null && vm.SaveBillCommand.CanExecute(4))
            {
                vm.SaveBillCommand.Execute(4);
            }
            // The window closes 500 ms later whether or not the command could execute.
            await System.Threading.Tasks.Task.Delay(500);
            Close();
        }
    }

    private async void ExecutePrintAndClose()
    {
        PrintButton.IsEnabled = false;
        PrintStatusText.Text = "جارٍ الطباعة...";
        if (DataContext is not NewSalesModuleVM vm) return;
        vm.IsValidBill = true;
        if (vm?.PrintBillCommand != null && vm.PrintBillCommand.CanExecute(1))
        {
            vm.PrintBillCommand.Execute(1);
        }
        await System.Threading.Tasks.Task.Delay(500);
        Close();
    }
}
