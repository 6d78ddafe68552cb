/*
 * Takes the cash part of a mixed payment for the bound sales view model, then saves or prints the
 * bill through the view model's commands and closes. Loading sets the payment type and focuses the
 * cash box. Keys and buttons both lead to two shared actions, which use the print button's enabled
 * state as a one-shot guard: whichever runs first blocks the other and any repeat.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace SyteLix.Wpf.Views.SalesModules
{
    public partial class MixedPaymentPopup : Window
    {
        /// <summary>
        /// Static, so the last focused box is shared by every instance of this popup.
        /// </summary>
        public static TextBox? ActiveTextBox = null;
        public MixedPaymentPopup()
        {
            InitializeComponent();                      
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The bill is put in mixed mode before the amounts are typed: changing the payment
            // type later clears them.
            if (DataContext is ViewModel.NewSalesModuleVM vm && vm.Bill != null)
                vm.Bill.PaymentTypeID = 4;

            PayedCashAmount.Focus();

            // A zero placeholder is cleared so typing 5 gives "5" rather than "05".
            if (PayedCashAmount.Text == "0")
            {
                PayedCashAmount.Clear();
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk must be exactly one digit or one period; anything else is marked
            // handled and never reaches the box.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.]$");
        }

        private void TextBox_GotFocus(object? sender, RoutedEventArgs e)
        {
            ActiveTextBox = sender as TextBox;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();

            if (e.Key == Key.F2)
                ExecuteSaveAndClose();

            // Enter prints, the same as F9.
            if (e.Key == Key.F9 || e.Key == Key.Enter)
                ExecutePrintAndClose();
        }

        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e) => ExecutePrintAndClose();

        private void SaveButton_Click(object sender, RoutedEventArgs e) => ExecuteSaveAndClose();

        private async void ExecuteSaveAndClose()
        {
            // The print button is also the guard for saving, so a second F2 or a print after a
            // save does nothing.
            if (!PrintButton.IsEnabled) return;
            PrintButton.IsEnabled = false;
            PrintStatusText.Text = "جارٍ الطباعة...";

            var vm = DataContext as ViewModel.NewSalesModuleVM;

            if (vm != null)
            {
                // Set before CanExecute is checked.
                vm.IsValidBill = true;

                // The argument 4 matches the payment type set on load.
                if (vm?.SaveBillCommand != null && vm.SaveBillCommand.CanExecute(4))
                {
                    vm.SaveBillCommand.Execute(4);
                }

                // Waits half a second before closing.
                await Task.Delay(500);

                this.Close();
            }
        }

        private async void ExecutePrintAndClose()
        {
            if (!PrintButton.IsEnabled) return;
            PrintButton.IsEnabled = false;
            PrintStatusText.Text = "جارٍ الطباعة...";

            var vm = DataContext as ViewModel.NewSalesModuleVM;
            vm.IsValidBill = true;

            if (vm?.PrintBillCommand != null && vm.PrintBillCommand.CanExecute(4))
            {
                vm.PrintBillCommand.Execute(4);
            }

            // Same half-second pause as saving before the window closes.
            await Task.Delay(500);

            this.Close();
        }
    }
}
