/*
 * An item-search window shared by sales and purchase bills; each action is routed to whichever of
 * the two view models is the DataContext. A text box keeps focus while Up and Down move the
 * selection in the view model and scroll the grid to follow it. Enter hands the selected item
 * package to the bill through AddItemTobillEnter. With a purchase view model the title changes and
 * the price column shows the buy price.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules
{
    /// <summary>
    /// Interaction logic for SearchItems.xaml
    /// </summary>
    public partial class SearchItems : Window
    {
        public SearchItems()
        {
            InitializeComponent();
        }

        private void DicountWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The price column is rebuilt at load time for purchase bills. It binds
            // DisplayBuyPrice with two decimals; under an en-US culture, 1234.5 shows as
            // "1,234.50".
            if (DataContext is BuyBillModuleVM)
            {
                Title = "بحث صنف - المشتريات";
                PriceColumn.Header = new TextBlock { Text = "سعر الشراء" };
                PriceColumn.Binding = new System.Windows.Data.Binding("DisplayBuyPrice")
                {
                    StringFormat = "{0:N2}"
                };
            }
            DiscTB.Focus();
            DiscTB.SelectAll();
        }
        public void ShowLastUnitCost()
        {
        }

        private void Items_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F7:
                    ShowLastUnitCost();
                    break;
                case Key.F8:
                    // F8 resets the cost box to zero.
                    ItemCost.Text = "0";
                    break;
                case Key.Enter:
                    AddSelectedItem();
                    break;
                default:
                    break;
            }
        }

        private void DiscTB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.IsDown && e.Key == Key.Down)
            {
                // Handling the key keeps the text box from moving its caret. Selection changes in
                // the view model, and then the grid is scrolled so the new row is visible.
                e.Handled = true;
                SelectNext();
                ScrollToSelected();
            }
            if (e.IsDown && e.Key == Key.Up)
            {
                e.Handled = true;
                SelectPrev();
                ScrollToSelected();
            }
        }

        /// <summary>
        /// The selected package is assigned to AddItemTobillEnter to add it. If the DataContext is
        /// neither view model, nothing happens.
        /// </summary>
        private void AddSelectedItem()
        {
            if (DataContext is NewSalesModuleVM vm)
                vm.AddItemTobillEnter = vm.SelectedItemPackageToAdd;
            else if (DataContext is BuyBillModuleVM buyVm)
                buyVm.AddItemTobillEnter = buyVm.SelectedItemPackageToAdd;
        }
        private void SelectNext()
        {
            if (DataContext is NewSalesModuleVM vm)
                vm.SelectNextItem();
            else if (DataContext is BuyBillModuleVM buyVm)
                buyVm.SelectNextItem();
        }

        private void SelectPrev()
        {
            if (DataContext is NewSalesModuleVM vm)
                vm.SelectPrevItem();
            else if (DataContext is BuyBillModuleVM buyVm)
                buyVm.SelectPrevItem();
        }

        /// <summary>
        /// This is skipped when nothing is selected.
        /// </summary>
        private void ScrollToSelected()
        {
            if (Items.SelectedItem != null)
                Items.ScrollIntoView(Items.SelectedItem);
        }
    }
}
