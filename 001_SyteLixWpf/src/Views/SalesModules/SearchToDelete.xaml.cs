/*
 * A search window that focuses its text box and selects the box's contents on load, so typing
 * replaces any earlier text. Up and Down are swallowed in that box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules
{
    /// <summary>
    /// Interaction logic for SearchToDelete.xaml
    /// </summary>
    public partial class SearchToDelete : Window
    {
        public SearchToDelete()
        {
            InitializeComponent();
        }

        private void DicountWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            DiscTB.Focus();
            DiscTB.SelectAll();
        }
        public void ShowLastUnitCost()
        {
        }

        private void Items_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void DiscTB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking Up and Down as handled keeps them from reaching the text box or its parents.
            if (e.IsDown && e.Key == Key.Down)
            {
                e.Handled = true;
            }
            if (e.IsDown && e.Key == Key.Up)
            {
                e.Handled = true;
            }
        }

    }
}
