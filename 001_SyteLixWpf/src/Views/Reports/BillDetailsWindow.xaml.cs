/*
 * Shows one bill in a read-only dialog. The bill object is the XAML binding source, the title
 * joins its kind text and number, and Escape or the close button dismisses it.
 */
using System.Windows;
using System.Windows.Input;
using SyteLix.Data.Helpers;

namespace SyteLix.Wpf.Views.Reports
{
    public partial class BillDetailsWindow : Window
    {
        public BillDetailsWindow(BillView bill)
        {
            InitializeComponent();
            DataContext = bill;
            Title = $"{bill.KindText} رقم {bill.BillNumber}";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }
    }
}
