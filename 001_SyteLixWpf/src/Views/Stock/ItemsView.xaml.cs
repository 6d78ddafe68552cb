/*
 * Code-behind for the items module. It handles focus and keyboard behaviour and passes user
 * actions to ItemsModuleVM, the DataContext of RootGrid. A messenger token lets other code move
 * focus to the item-name box. F2 saves the item, and picking a grid row loads it into the form.
 * When the item code is confirmed with Enter or the box loses focus, the view model checks the
 * code.
 */
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.ViewModel;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyteLix.Wpf.Views.Stock
{
    public partial class ItemsView : ModuleViewBase
    {
        public ItemsView()
        {
            InitializeComponent();
            // The bool payload is ignored. The focus change is queued at Input priority so it runs
            // after pending dispatcher work.
            Messenger.Default.Register<bool>(this, "FocusItemName", (result) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TbItemName.Focus();
                    Keyboard.Focus(TbItemName);
                    TbItemName.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            });
            PreviewKeyDown += ItemsView_PreviewKeyDown;

        }

        private void ItemsView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                // Nothing happens unless RootGrid's DataContext is ItemsModuleVM.
                if (RootGrid.DataContext is ItemsModuleVM vm)
                {
                    // Number boxes update on leaving, so the focused one is committed before saving.
                    (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    // F2 is marked handled only when the save command runs. If CanExecute is
                    // false, the key keeps routing.
                    if (vm.SaveItemCommand.CanExecute(null))
                    {
                        vm.SaveItemCommand.Execute(null);
                        e.Handled = true;
                    }
                }
            }
        }
        /// <summary>
        /// A row picked in the list (or double-clicked again after New) goes to the form; a cleared
        /// selection leaves the form's item alone.
        /// </summary>
        private void ItemsGrid_PickRow(object sender, RoutedEventArgs e)
        {
            // If the selection is cleared or isn't a LocalStockItemDto, the view model's
            // SelectedItem stays as it was.
            if (ItemsGrid.SelectedItem is LocalStockItemDto item && RootGrid.DataContext is ItemsModuleVM vm)
                vm.SelectedItem = item;
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }
        private void RequiredField_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is ItemsModuleVM vm)
            {
                // Asks the save command to recheck CanExecute on each text change, so the button's
                // enabled state follows the required fields.
                vm.SaveItemCommand?.RaiseCanExecuteChanged();
            }
        }
        private void TbItemCode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The check is not awaited, so focus moves to the name box at once while the check
                // is still running.
                _ = CheckItemCodeFromViewAsync();
                TbItemName.Focus();
                Keyboard.Focus(TbItemName);
                TbItemName.SelectAll();

                e.Handled = true;
            }
        }
        /// <summary>
        /// async void is used because event handlers must return void.
        /// </summary>
        private async void TbItemCode_LostFocus(object sender, RoutedEventArgs e)
        {
            await CheckItemCodeFromViewAsync();
        }
        private async Task CheckItemCodeFromViewAsync()
        {
            if (RootGrid.DataContext is ItemsModuleVM vm)
            {
                await vm.CheckItemCodeAsync();

            }
        }

    }

}
