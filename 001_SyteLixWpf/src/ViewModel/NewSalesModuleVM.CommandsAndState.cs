/*
 * View-model logic for a point-of-sale screen. It handles suspended bills (delete after a
 * confirmation and an approval step, or restore into the current bill), the discount, payment,
 * item-search and delete dialogs, and the bindable state those dialogs and the main view read.
 * Most commands open a modal window whose DataContext is this same view-model, so the dialog and
 * the sales screen share one set of properties. Results reach the rest of the UI through MvvmLight
 * messenger tokens such as "RefreshBillIds", "BillDetailsEdit" and the "ShowMessage*" family
 * rather than direct calls. Bill is the shared state: commands, counters, IsValidBill and the
 * side-type flags all read or write it, so it must be set before any of them is used.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using MimeKit;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Services;
using SyteLix.Wpf.Views.Common;
using SyteLix.Wpf.Views.SalesModules;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyteLix.Wpf.ViewModel
{
    public partial class NewSalesModuleVM : ViewModelBase
    {

        /// <summary>
        /// Deletion runs as a fixed chain: a Yes/No prompt that defaults to No, then the sales
        /// approval step, then the repository call. After a successful delete the local lists are
        /// updated and bill numbers are refreshed. Stopping at any step leaves the bill untouched.
        /// </summary>
        private async Task DeleteSuspendedBillAsync()
        {
            // The selection is copied into a local because SelectedSuspendedBill is cleared
            // further down, while the bill is still needed for the repository call and for removal
            // from the list.
            SellBillDto? bill = SelectedSuspendedBill;
            // The _isDeletingSuspended flag stops a second delete from starting while one is in
            // progress.
            if (bill == null || _isDeletingSuspended) return;

            var confirm = System.Windows.MessageBox.Show(
                GetActiveWindow(),
                $"هل تريد حذف الفاتورة المعلقة رقم {bill.BillNumber}؟\n" +
                $"الإجمالي: {Convert.ToDouble(bill.Total):N2}\n\nلا يمكن التراجع عن الحذف.",
                "تأكيد الحذف",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            // اعتماد حذف الفاتورة المعلقة قبل التنفيذ
            if (!await ApproveSalesActionAsync(
                    "حذف فاتورة معلقة",
                    new[]
                    {
                        new ApprovalRow("رقم الفاتورة", bill.BillNumber.ToString()),
                        new ApprovalRow("الموظف", bill.EmpName ?? ""),
                    },
                    "إجمالي الفاتورة", Convert.ToDouble(bill.Total)))
                return;

            // The flag is raised before the await, and both delete commands re-query CanExecute,
            // so their buttons are disabled for the whole repository call.
            _isDeletingSuspended = true;
            _deleteSuspendedBillCommand?.RaiseCanExecuteChanged();
            _deleteSuspendedRowCommand?.RaiseCanExecuteChanged();
            try
            {
                var ok = await _sellBillRepository.DeleteSuspendedBillAsync(bill.Id, CurrentUserId);
                // A false result means the server did not delete the row. The list is reloaded
                // from the repository so the screen matches the stored state instead of guessing
                // what happened.
                if (!ok)
                {
                    ShowMessageWarning("تعذر حذف الفاتورة (ربما تم استرجاعها أو حذفها مسبقًا)");
                    await FetchSuspendedBillsAsync();
                    return;
                }
                // The position is read from the filtered view before removal so a neighbour can be
                // selected afterwards. If the bill is not in the filtered view, IndexOf returns -1
                // and the clamp below turns it into 0.
                var index = SuspendedBills.IndexOf(bill);
                // Removal is done on the unfiltered source list. ApplySuspendedFilter then
                // rebuilds SuspendedBills from it.
                _allSuspendedBills.Remove(bill);
                // Selection is cleared before the filtered list is rebuilt so it never refers to
                // the removed bill.
                SelectedSuspendedBill = null;
                ApplySuspendedFilter();
                // Example: with three visible bills and the last one (index 2) deleted, Count
                // becomes 2 and Min(Max(2,0),1) = 1, so the new last bill is selected. Deleting
                // index 0 selects the bill that moved into index 0.
                if (SuspendedBills.Count > 0)
                    SelectedSuspendedBill = SuspendedBills[Math.Min(Math.Max(index, 0), SuspendedBills.Count - 1)];

                // Bill numbers are refreshed and "RefreshBillIds" is broadcast so other screens
                // that list bill ids drop the deleted one.
                await RefreshBillNumbersAsync();
                MessengerInstance.Send(true, "RefreshBillIds");
            }
            catch (Exception ex)
            {
                // Any exception from the repository or from refreshing is shown as a warning
                // instead of propagating out of the command.
                ShowMessageWarning(ex.Message);
            }
            finally
            {
                // Runs on success, on a failed delete and on an exception, so the delete commands
                // are always re-enabled.
                _isDeletingSuspended = false;
                _deleteSuspendedBillCommand?.RaiseCanExecuteChanged();
                _deleteSuspendedRowCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Replaces the current bill with a stored suspended bill and rebuilds the derived UI state
        /// (discount, gross total, client, counters) from it.
        /// </summary>
        private async Task RestoreSuspendedBill(SellBillDto selected)
        {
            if (selected == null) return;

            // لا نُسقط الفاتورة الحالية بصمت لو فيها أصناف غير مُحفوظة
            if (!await CanReplaceCurrentBillAsync()) return;

            // The full bill is loaded by id because the list entry is only used for its Id; its
            // detail lines come from this call.
            var bill = await _sellBillRepository.GetByBillIdAsync(selected.Id);
            if (bill == null)
            {
                ShowMessageWarning("لم يتم العثور على الفاتورة المعلقة");
                return;
            }

            Bill = bill;
            // The restored bill is marked as no longer suspended so saving it later treats it as
            // an active bill.
            Bill.IsSusbend = false;

            // استعادة الخصم المحفوظ + حالة الخصم في واجهة الفاتورة
            SetDiscountStateFromSavedBill(Convert.ToDouble(Bill.Discount));

            // The stored Total is after discount, so the discount is added back to get the
            // pre-discount amount. Example: Total 90 and Discount 10 give GrossTotal 100.
            GrossTotal = Math.Round(Convert.ToDouble(Bill.Total) + Convert.ToDouble(Bill.Discount), 2);

            // If no client in Clients has the bill's CustomerId, SelectedClient becomes null.
            SelectedClient = Clients.FirstOrDefault(x => x.Id == Bill.CustomerId);
            // نحفظ العميل المرتبط بالفاتورة المحمّلة
            _loadedBillCustomerId = Bill.CustomerId;

            // CountItems counts detail lines, while CountQuantity sums their quantities. Two lines
            // of 3 and 0.5 give 2 items and 3.5 units.
            CountItems = Bill.SellBillDetailDtos.Count;
            CountQuantity = Bill.SellBillDetailDtos.Sum(x => x.Quantity);
            UpdateCustomerDisplay();
        }

        /// <summary>
        /// Returns the currently active window, falls back to the main window, and returns null
        /// when there is no Application. It gives message boxes an owner so they open over the
        /// right window.
        /// </summary>
        private static Window? GetActiveWindow() =>
            Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current?.MainWindow;

       // 👈👈👈👈👈👈👈👈👈👈 Commands 👇👇👇👇👇👇👇👇👇

        public RelayCommand<Window> SearchBillCommand
        {
            get
            {
                // A bill number of 0 means there is nothing to look up, so the command does
                // nothing. After the search, "BillDetailsEdit" is sent so listeners refresh the
                // loaded bill's details.
                return _searchBillCommand ?? (_searchBillCommand = new RelayCommand<Window>(async _ =>
                {
                    if (Bill.BillNumber == 0)
                        return;

                    await SearchSelectedBill(Bill.BillNumber);

                    MessengerInstance.Send(true, "BillDetailsEdit");
                }));
            }
        }
        public RelayCommand<Window> DiscountCommand
        {
            get
            {
                return _discountCommand ?? (_discountCommand = new RelayCommand<Window>
                    (p =>
                    {
                        // When discounts are limited and the allowed percentage is zero or less,
                        // the user has no discount right and the dialog is not opened at all.
                        if (LimitDiscount && MaxDiscountPercent <= 0)
                        {
                            ShowMessageWarning("ليس لديك صلاحية خصم على الفاتورة");
                            return;
                        }

                        // The bill totals are recalculated first so the discount inputs are filled
                        // from current figures. The dialog is modal and bound to this view-model,
                        // so its edits land directly in the shared discount state.
                        FixBill(true);
                        FillDiscountInputsForWindow();
                        var window = new DicountWindow()
                        {
                            DataContext = this,
                            Owner = p
                        };
                        window.ShowDialog();
                    },
                    p => IsValidBill
                ));
            }
        }

        public RelayCommand<Window> AddDiscountWndwCommand
        {
            get
            {
                // Confirms the discount dialog. The check against the percentage stored in
                // Application.Current.Properties["_Discount"] only applies when the bill has
                // lines.
                return _addDiscountWndwCommand ?? (_addDiscountWndwCommand = new RelayCommand<Window>
                    (p =>
                        {
                            if (Bill.SellBillDetailDtos.Count > 0)
                            {
                                var _Discount = Convert.ToDouble(Application.Current.Properties["_Discount"]);
                                // Worked check: with a limit of 10% and GrossTotal 250 the ceiling
                                // is 25.00. An applied discount of 30 is rejected, the discount
                                // state is reset and totals are recalculated. A limit of 0 or less
                                // skips the check.
                                if (_Discount > 0 && AppliedDiscount > System.Math.Round((GrossTotal * _Discount / 100), 2))
                                {
                                    ShowMessageWarning($"خصم غير مسموح به - الحد الأعلى {_Discount}%");
                                    ResetDiscountState();
                                    FixBill(true);
                                    return;
                                }

                                FixBill(true);
                            }
                            // The window is closed on success, and also when the bill has no
                            // lines. On rejection the method returns before this line, so the
                            // dialog stays open.
                            p?.Close();
                        },
                    p => IsValidBill
                ));
            }
        }

        public RelayCommand<Window> CancelDiscountWndwCommand
        {
            get
            {
                return _cancelDiscountWndwCommand ?? (_cancelDiscountWndwCommand = new RelayCommand<Window>
                    (p =>
                        {
                            // إلغاء النافذة يعيد حالة الخصم إلى ما كانت عليه قبل فتحها
                            ResetDiscountState();
                            // Totals are recalculated after the reset so the bill no longer
                            // reflects anything typed in the dialog.
                            FixBill(true);
                            p?.Close();
                        }
                ));
            }
        }

        public RelayCommand<Window> PayCommand
        {
            get
            {
                // Opening the pay window requires a bill that passes IsValidBill.
                return _payCommand ?? (_payCommand = new RelayCommand<System.Windows.Window>
                    (p =>
                            {
                                OpenPayWindow(p);
                            },
                        p => Bill != null && IsValidBill
                ));
            }
        }

        public RelayCommand<System.Windows.Window> CancelPayWndwCommand
        {
            get
            {
                return _cancelPayWndwCommand ?? (_cancelPayWndwCommand = new RelayCommand<System.Windows.Window>
                    (p =>
                    {
                        // The amount typed in the pay window is cleared on cancel so a later
                        // payment starts from zero.
                        Bill.PayedAmount = 0;
                    
                        p.Close();
                    }));
            }
        }
        public RelayCommand<Window> PayPrintBillCommand
        {
            get
            {
                return _payPrintBillCommand ?? (_payPrintBillCommand = new RelayCommand<Window>
                    (async p =>
                    {

                        // The save is started before the window is closed, so it is already
                        // running while the window goes away. The broadcast below waits until the
                        // save has finished.
                        var saveTask = SaveBill(true);
                        p?.Close();

                        await saveTask;

                        MessengerInstance.Send(true, "RefreshBillIds");
                    },
             p => !_isSavingBillCore && Bill != null && Bill.SellBillDetailDtos.Any()));
            }
        }

        public RelayCommand<Window> AddItemWndwCommand
        {
            get
            {
                return _addItemWndwCommand ?? (_addItemWndwCommand = new RelayCommand<Window>
                    (p =>
                    {
                        AddItemTobill();
                    },
             p => SelectedItemPackageToAdd != null 
                ));
            }
        }

        public RelayCommand<Window> CancelAddItemWndwCommand
        {
            get
            {
                return _cancelAddItemWndwCommand ?? (_cancelAddItemWndwCommand = new RelayCommand<Window>
                    (p =>
                    {
                        p.Close();
                    }));
            }
        }

        public RelayCommand<Window> DeleteitemWndwCommand
        {
            get
            {
                return _deleteitemWndwCommand ?? (_deleteitemWndwCommand = new RelayCommand<Window>
                     (p =>
                     {
                         // Deletes by the typed keyword, then closes the dialog whether or not a
                         // line matched.
                         DeleteSelectedItem(ItemDeleteSearchKeyword);
                         p.Close();
                     },
                    p => ItemDeleteSearchKeyword != null
                 ));
            }
        }

        public RelayCommand PriceSelectCommand
        {
            get
            {
                return _priceSelectCommand ?? (_priceSelectCommand = new RelayCommand
                    (() =>
                    {
                        // Without the price-edit right a warning is shown. Otherwise the view is
                        // told through the messenger to move focus to the price cell, because
                        // focus is handled by the view.
                        if (!CanEditPrice)
                        {
                            ShowMessageWarning("ليس لديك صلاحية تعديل الأسعار");
                            return;
                        }
                        MessengerInstance.Send(true, "GoToPriceCell");
                    }));
            }
        }

        public RelayCommand QuantitySelectCommand
        {
            get
            {
                return _quantitySelectCommand ?? (_quantitySelectCommand = new RelayCommand
                    (() =>
                    {
                        // Only asks the view to move focus to the quantity cell. Unlike price
                        // selection, there is no permission check.
                        MessengerInstance.Send(true, "GoToQuantityCell");
                    }));
            }
        }

        /// <summary>
        /// The on-screen keypad edits whichever text box NewSalesView has recorded as active,
        /// directly rather than through a binding. With no active box the key press is ignored.
        /// </summary>
        public ICommand KeypadCommand =>
            new RelayCommand<string>(key =>
            {
                var tb = SyteLix.Wpf.Views.SalesModules.NewSalesView.ActiveTextBox;
                if (tb == null) return;

                switch (key)
                {
                    case "⌫":
                        // Backspace removes the last character using a range slice. Pressing it on
                        // empty text does nothing.
                        if (tb.Text.Length > 0)
                            tb.Text = tb.Text[0..^1];
                        break;

                    case ".":
                        // A decimal point is added only if the text has none yet, so "12.5"
                        // followed by "." stays "12.5".
                        if (!tb.Text.Contains("."))
                            tb.Text += ".";
                        break;

                    default:
                        tb.Text += key;
                        break;
                }

                // The caret is moved to the end so further key presses append where the user
                // expects.
                tb.CaretIndex = tb.Text.Length;
            });
        public RelayCommand<Window> SearchItemsCommand
        {
            get
            {
                return _searchItemsCommand ?? (_searchItemsCommand = new RelayCommand<System.Windows.Window>
                    (p =>
                    {
                        var window = new SyteLix.Wpf.Views.SalesModules.SearchItems()
                        {
                            DataContext = this,
                            Owner = p
                        };
                        // IsSearchDialogOpened is set before ShowDialog because ShowDialog blocks
                        // until the window closes. D_Closed then clears the flag.
                        window.Closed += D_Closed;
                        IsSearchDialogOpened = true;
                        window.ShowDialog();
                    }));
            }
        }

        public RelayCommand<Window> SearchToDeletCommand
        {
            get
            {
                return _searchToDeleteCommand ?? (_searchToDeleteCommand = new RelayCommand<System.Windows.Window>
                    (p =>
                    {
                        var window = new SearchToDelete()
                        {
                            DataContext = this,
                            Owner = p
                        };
                        window.Closed += D_Closed;
                        IsSearchDialogOpened = true;
                        window.ShowDialog();
                    }));
            }
        }

        // 👆👆👆👆👆👆👆👆👆👆 Commands


        /// 👈👈👈👈👈 Helper methods 👇👇👇👇

        // يملأ بنود الفاتورة من بيانات الصنف المختار مع الحفاظ على سعر الكتابة اليدوية
        private void FillDetailFromItem(SellBillDetailDto dt, ItemDto item, string barcode)
        {
            dt.ItemId = item.ItemId;
            dt.ItemName = string.IsNullOrEmpty(dt.ItemName) ? item.ItemName : dt.ItemName;
            dt.Barcode = barcode;
            dt.IsSellTaxApplied = item.IsSellTaxApplied;
            dt.IsSellTaxIncluded = item.IsSellTaxIncluded;
            dt.MinSellPrice = item.MinSellPrice;
            // سعر الشراء المعروض للصنف
            dt.BuyPrice = item.DisplayBuyPrice;
            // Both BuyPrice and ItemCoast take the item's displayed buy price.
            dt.ItemCoast = item.DisplayBuyPrice;
            dt.CurrentQuantity = item.CurrentQuantity;
            dt.Hasoffer = item.Hasoffer;
            dt.OfferQuantity = item.OfferQuantity;
            dt.OfferDisplaySellPrice = item.OfferDisplaySellPrice;

            // لو المستخدم كتب سعرًا يدويًا نحترمه، وإلا نستخدم سعر الصنف
            if (!string.IsNullOrEmpty(dt.UnitPriceStr) && double.TryParse(dt.UnitPriceStr, out double manualPrice))
                dt.ItemDisplayPrice = manualPrice;
            else
                dt.ItemDisplayPrice = item.DisplaySellPrice;
            // PriceBeforeOffer records the price actually used, manual or catalogue, so an offer
            // can later be compared against it.
            dt.PriceBeforeOffer = dt.ItemDisplayPrice;

            // باركود الوزن: الكمية المقروءة من الباركود تكون الأولوية على الافتراضي
            if (item.Quantity > 0)
                dt.Quantity = item.Quantity;
        }

        // يدمج صفوف الصنف المكرر في صف واحد
        private void MergeIfDuplicate(SellBillDetailDto dt)
        {
            // When BillSpritItems is set, repeated items stay as separate lines.
            if (BillSpritItems) return;

            // Lines count as duplicates only when both the item and the display price match. The
            // same item at a different price stays on its own line. The list includes dt itself.
            var duplicates = Bill.SellBillDetailDtos
                .Where(x => x.ItemId == dt.ItemId && x.ItemDisplayPrice == dt.ItemDisplayPrice)
                .ToList();

            if (duplicates.Count > 1)
            {
                // Example: three matching lines with quantities 1, 2 and 0.5 become the first line
                // with 3.5, and the other two are removed.
                SetLineQuantity(duplicates[0], duplicates.Sum(x => x.Quantity));
                for (int index = 1; index < duplicates.Count; index++)
                    Bill.SellBillDetailDtos.Remove(duplicates[index]);
            }
        }

        // تعديل كمية بند مع التقريب لثلاث منازل
        private void SetLineQuantity(SellBillDetailDto? line, double qty)
        {
            if (line == null) return;
            // Quantities are rounded to three decimals, so 1.23456 becomes 1.235. The text form
            // and the numeric value are both set so the grid and the totals agree.
            qty = System.Math.Round(qty, 3);
            line.QuantityStr = Num(qty);
            line.Quantity = qty;
        }

        public void DeleteSelectedItemPackage(SellBillDetailDto? e)
        {
            if (e != null)
                Bill.SellBillDetailDtos.Remove(e);
        }

        // يتفعل عند الضغط على Enter في window البحث
        public ItemDto AddItemTobillEnter
        {
            get { return _addItemTobillEnter; }
            set
            {
                if (value == null) return;
                SelectedItemPackageToAdd = value;
                ReadItemByBarcode(SelectedItemPackageToAdd.Barcode.Trim().ToString());
                // Resetting to null and raising the change makes the property read back empty
                // after each use, and lets bound controls see that.
                _addItemTobillEnter = null;
                RaisePropertyChanged("AddItemTobillEnter");
            }
        }


        // ينتقل للصنف التالي في نتائج البحث ويعود للأول عند النهاية
        internal void SelectNextItem()
        {
            // Moves forward through the results and wraps to the first item at the end. With no
            // selection, or a selection missing from the list, the index is -1, so the first item
            // is chosen. An empty list gives null.
            if (ItemPackagesSearchResult == null) return;
            int index = SelectedItemPackageToAdd != null ? ItemPackagesSearchResult.IndexOf(SelectedItemPackageToAdd) : -1;
            SelectedItemPackageToAdd = index + 1 < ItemPackagesSearchResult.Count
                ? ItemPackagesSearchResult[index + 1]
                : ItemPackagesSearchResult.FirstOrDefault();
        }


        // يتفعل عند الضغط على shift + Enter لعكس عرض البنود في window البحث
        internal void SelectPrevItem()
        {
            // Moves back one result without wrapping. At the first item, or with nothing selected
            // (treated as index 0), the selection stays as it is.
            if (ItemPackagesSearchResult == null) return;
            int index = SelectedItemPackageToAdd != null ? ItemPackagesSearchResult.IndexOf(SelectedItemPackageToAdd) : 0;
            if (index - 1 >= 0)
                SelectedItemPackageToAdd = ItemPackagesSearchResult[index - 1];
        }
        private void SetIsViewingBill(bool obj) => IsViewingBill = obj;
        private void FindClientByPhone(string obj) { }

        /// <summary>
        /// Runs when either search dialog closes. It clears the open flag and sends
        /// "BillDetailsEdit" so the bill details view refreshes after items were added or deleted.
        /// </summary>
        private void D_Closed(object sender, EventArgs e)
        {
            IsSearchDialogOpened = false;
            MessengerInstance.Send(true, "BillDetailsEdit");
        }
        public void PalySucssesAlarm_Sound()
        {
            SalesSounds.PlaySuccess();
        }

        private void ShowMessage(string msg)
        {
            // The three message helpers only post text to the default messenger under different
            // tokens. The listening view decides how each is displayed.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msg, "ShowMessage");
        }

        private void ShowMessageWarning(string msg)
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msg, "ShowMessageWarning");
        }
        private void ShowMessageError(string msg)
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msg, "ShowMessageError");
        }

        /// 👆👆👆👆 Helper methods


        /// 👈👈👈👈👈👈👈 Property 👇👇👇👇
        public SellBillDto Bill
        {
            get { return _bill; }
            set
            {
                // Only a different instance raises the change. Reassigning the same bill object
                // after editing it in place does not notify bindings.
                if (_bill == value) return;
                _bill = value;
                RaisePropertyChanged("Bill");
            }
        }

        public Customers SelectedClient
        {
            get { return _selectedClient; }
            set
            {
                // Unlike most setters here, this one always raises the change, even for the same
                // client.
                _selectedClient = value;
                RaisePropertyChanged("SelectedClient");
            }
        }

        public List<Customers> Clients
        {
            get => _clients;
            set
            {
                if (_clients == value) return;
                _clients = value;
                RaisePropertyChanged(nameof(Clients));
                // ClientsCount is derived from Clients, so it is re-raised together with it.
                RaisePropertyChanged(nameof(ClientsCount));
            }
        }

        // العدد الحقيقي للعملاء (بدون الصفوف الوهمية كالعميل العام)
        public int ClientsCount => Clients?.Count(c => c.Id > 0) ?? 0;


        public List<Employees> Employee
        {
            get => _employee;
            set
            {
                if (_employee == value) return;
                _employee = value;
                RaisePropertyChanged("Employee");
            }
        }

        public List<ItemDto> itemDtos
        {
            get => _itemDtos; 
            set
            {
                if (_itemDtos == value) return;
                _itemDtos = value;
                RaisePropertyChanged("itemDtos");
            }
        }

        /// <summary>
        /// Read-only alias that returns the same list instance as itemDtos.
        /// </summary>
        public List<ItemDto> AllItemDtos => itemDtos;


        public List<ItemDto> ListitemDtos
        {
            get => _listitemDtos;
            set
            {
                if (_listitemDtos == value) return;
                _listitemDtos = value;
                RaisePropertyChanged("ListitemDtos");
            }
        }

        public List<ItemDto> ItemPackagesSearchResult
        {
            get
            {
                return _itemPackagesSearchResult;
            }
            set
            {
                if (_itemPackagesSearchResult == value) return;
                _itemPackagesSearchResult = value;
                RaisePropertyChanged("ItemPackagesSearchResult");
            }
        }

        public ItemDto SelectedItemPackageToAdd
        {
            get { return _selectedItemPackageToAdd; }
            set
            {
                if (_selectedItemPackageToAdd == value) return;
                _selectedItemPackageToAdd = value;
                RaisePropertyChanged("SelectedItemPackageToAdd");
            }
        }


        public List<SellBillDto> sellBills
        {
            get => _sellBills;
            set
            {
                if (_sellBills == value) return;
                _sellBills = value;
                RaisePropertyChanged("sellBills");
            }
        }

        public SellBillDto LastSellBIll
        {
            get { return _lastSellBill; }
            set
            {
                if (_lastSellBill == value) return;
                _lastSellBill = value;
                RaisePropertyChanged("LastSellBIll");
            }
        }

        public List<ReturnSellBillDto> ReturnsellBills
        {
            get => _returnsellBills;
            set
            {
                if (_returnsellBills == value) return;
                _returnsellBills = value;
                RaisePropertyChanged("ReturnsellBills");
            }
        }

        /// <summary>
        /// Plain auto-property: assigning it raises no change notification, so bindings only see a
        /// new list if they re-read it.
        /// </summary>
        public List<SellBillDto> BillIds { get; set; }

        public List<MainCategories> MainCategories
        {
            get => _mainCategories;
            set
            {
                if (_mainCategories == value) return;
                _mainCategories = value;
                RaisePropertyChanged("MainCategories");
            }
        }

        public Branches branches
        {
            get { return _branches; }
            set
            {
                if (_branches == value) return;
                _branches = value;
                RaisePropertyChanged("branches");
            }
        }

        public List<EnumItem> PaymentTypes
        {
            get => _paymentTypes;
            set
            {
                if (_paymentTypes == value) return;
                _paymentTypes = value;
                RaisePropertyChanged("PaymentTypes");
                // InstallmentPaymentTypes is raised here as well because it is derived from
                // PaymentTypes.
                RaisePropertyChanged("InstallmentPaymentTypes");
            }
        }

        public System.Collections.IList Models
        {
            get => _models;
            set
            {
                if (_models == value) return;
                _models = value;
                RaisePropertyChanged(nameof(Models));
            }
        }

        public string? BillSearchKeyword
        {
            get => _billSearchKeyword;
            set
            {
                if (_billSearchKeyword == value) return;

                _billSearchKeyword = value;
                RaisePropertyChanged(nameof(BillSearchKeyword));
            }
        }

        public string? ItemDeleteSearchKeyword
        {
            get => _itemDeleteSearchKeyword;
            set
            {
                if (_itemDeleteSearchKeyword == value) return;

                _itemDeleteSearchKeyword = value;
                RaisePropertyChanged(nameof(ItemDeleteSearchKeyword));

                // Typing or scanning a barcode deletes immediately. The first line whose barcode
                // matches exactly is passed to the approval-gated delete. The call is not awaited,
                // so the setter returns before the approval finishes.
                if (!string.IsNullOrWhiteSpace(_itemDeleteSearchKeyword))
                {
                    var delres = Bill.SellBillDetailDtos.FirstOrDefault(x => x.Barcode == _itemDeleteSearchKeyword);
                    if (delres != null)
                        DeleteLineWithApprovalAsync(delres);
                }
            }
        }

        public int CountItems
        {
            get => _countItems;
            set
            {
                if (_countItems == value) return;

                _countItems = value;
                RaisePropertyChanged(nameof(CountItems));
            }
        }

        public double CountQuantity
        {
            get => _countQuantity;
            set
            {
                if (_countQuantity == value) return;

                _countQuantity = value;
                RaisePropertyChanged(nameof(CountQuantity));
            }
        }

        //IsValidBill : السماح بتخزين الفاتوره في حاله الدفع بالاجل بدون الزام
        public bool IsValidBill
        {
            // A bill with two or more lines is always valid. With zero or one line, the stored
            // flag decides, which lets such a bill be saved when the flag has been set.
            get => Bill.SellBillDetailDtos.Count > 1 || _isValidBill;
            set
            {
                if (_isValidBill == value) return;

                _isValidBill = value;
                RaisePropertyChanged(nameof(IsValidBill));
            }
        }


        public bool IsSupplier
        {
            get { return _isSupplier; }
            set
            {
                if (_isSupplier == value) return;

                _isSupplier = value;
                RaisePropertyChanged(nameof(IsSupplier));
                // IsSupplier and IsClient both write Bill.SideType (2 for supplier, 1 for client).
                // Whichever flag changed last decides the side, and the other flag is not updated
                // here.
                Bill.SideType = value ? 2 : 1;
            }
        }

        public bool IsClient
        {
            get { return _isClient; }
            set
            {
                if (_isClient == value) return;

                _isClient = value;
                RaisePropertyChanged(nameof(IsClient));
                Bill.SideType = value ? 1 : 2;
            }
        }

        public bool EditPrice
        {
            get { return _editPrice; }
            set
            {
                if (_editPrice == value) return;

                _editPrice = value;
                RaisePropertyChanged(nameof(EditPrice));
            }
        }

        public bool EnableText
        {
            get { return _enableText; }
            set
            {
                if (_enableText == value) return;

                _enableText = value;
                RaisePropertyChanged(nameof(EnableText));
            }
        }


        public bool IsPrinting
        {
            get { return _isPrinting; }
            set
            {
                if (_isPrinting == value) return;

                _isPrinting = value;
                RaisePropertyChanged(nameof(IsPrinting));
            }
        }

        public bool IsExecutingSave
        {
            get { return _isExecutingSave; }
            set
            {
                if (_isExecutingSave == value) return;

                _isExecutingSave = value;
                RaisePropertyChanged(nameof(IsExecutingSave));

            }
        }

        public bool IsSaving
        {
            get { return _isSaving; }
            // There is no equality check, so every assignment notifies and makes the save command
            // re-query whether it can run.
            set { _isSaving = value; RaisePropertyChanged(nameof(IsSaving)); _saveBillCommand?.RaiseCanExecuteChanged(); }
        }

        public bool IsSyncing
        {
            get { return _isSyncing; }
            // SyncStatusText depends on IsSyncing and HasSyncError, so both setters re-raise it.
            set { _isSyncing = value; RaisePropertyChanged(nameof(IsSyncing)); RaisePropertyChanged(nameof(SyncStatusText)); }
        }
        public bool HasSyncError
        {
            get { return _hasSyncError; }
            set { _hasSyncError = value; RaisePropertyChanged(nameof(HasSyncError)); RaisePropertyChanged(nameof(SyncStatusText)); }
        }

        public ObservableCollection<ItemDto> FilteredItemDtos
        {
            get { return _filteredItemDtos; }
            set { _filteredItemDtos = value; RaisePropertyChanged("FilteredItemDtos"); }
        }

        public bool IsItemSearchOpen
        {
            get { return _isItemSearchOpen; }
            set { _isItemSearchOpen = value; RaisePropertyChanged("IsItemSearchOpen"); }
        }

        public string ItemSearchKeyword
        {
            get { return _itemSearchKeyword; }
            set
            {
                if (_itemSearchKeyword == value) return;
                _itemSearchKeyword = value;
                RaisePropertyChanged("ItemSearchKeyword");
                // Each change to the keyword re-runs the item filter immediately, so the search
                // results follow the typing key by key.
                FilterItemsForSearch();
            }
        }

        /// 👆👆👆👆👆👆👆 Property


    }
}
