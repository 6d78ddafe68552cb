/*
 * Runs a small dialog window whose received-amount box takes focus with its text selected on load
 * and again on each keyboard focus. The window closes on Escape.
 */
using System.Windows;
using System.Windows.Input;

namespace SyteLix.Wpf.Views.SalesModules
{
    public partial class DeliverBillPopup : Window
    {
        public DeliverBillPopup()
        {
            InitializeComponent();
            // PreviewKeyDown on the window sees Escape before any focused child control can handle
            // it, so the key closes the window from anywhere inside it.
            PreviewKeyDown += DeliverBillPopup_PreviewKeyDown;
        }

        private void DeliverBillPopup_Loaded(object sender, RoutedEventArgs e)
        {
            ReceivedAmountTB.Focus();
            ReceivedAmountTB.SelectAll();
        }

        private void ReceivedAmountTB_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ReceivedAmountTB.SelectAll();
        }

        private void DeliverBillPopup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Marking the key handled stops it from routing further.
                e.Handled = true;
            }
        }
    }
}
