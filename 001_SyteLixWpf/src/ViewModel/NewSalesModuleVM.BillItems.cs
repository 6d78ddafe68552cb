/*
 * Runs the sales screen's bill editing: it loads customers, items and branch data, starts a blank
 * bill, adds or refreshes lines from barcodes or search picks, loads saved bills by number, checks
 * bill rules before payment and opens the payment dialog. Every line change goes through FixBill,
 * which reprices each line with HandleItemChange, works out the gross total, checks and limits the
 * bill discount, and writes the totals back to Bill. Clients always holds a placeholder customer
 * with Id 0 at the front, which EnsureBillCustomerInListAsync may rename and
 * RestoreNoClientPlaceholder changes back. The view is told about changes through messenger tokens
 * such as "BillDetailsEdit", "ScrollToBillLine", "NewItemNotFound" and "GoToPriceCell".
 */
using System;
using System.Collections.Generic;
using System.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SyteLix.Data;
using SyteLix.Data.Dto;
using SyteLix.Wpf.Views.SalesModules;
using SyteLix.Data.Enums;
using SyteLix.Wpf.Helpers;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SyteLix.Wpf.ViewModel
{
    public partial class NewSalesModuleVM : ViewModelBase
    {
        /// <summary>
        /// Opens the payment dialog modally over owner, with this view model as its DataContext, so
        /// the window binds to the same bill state that FixBill keeps up to date.
        /// </summary>
        private void OpenPayWindow(System.Windows.Window owner)
        {
            // _isPayWindowOpen blocks a second dialog while one is already showing, for example
            // when the shortcut is pressed twice.
            if (Bill == null || _isPayWindowOpen) return;

            // A bill with PayMethod "2" skips the dialog; its Id is sent under the "PayBill" token
            // and nothing else here runs.
            if (Bill.PayMethod == "2")
            {
                MessengerInstance.Send(message: Bill.Id, token: "PayBill");
                return;
            }

            // Customer lookup, installment and mixed payment state are set up again before each
            // opening, so the dialog does not start from a previous payment's values.
            InitPayCustomerLookup();
            InitInstallment();
            InitMixedPayment();
            // ShowDialog blocks until the window closes, and the finally block clears the flag
            // even if the dialog throws, so the window can be opened again.
            _isPayWindowOpen = true;
            try
            {
                var wnd = new PayWindow { DataContext = this, Owner = owner };
                wnd.ShowDialog();
            }
            finally { _isPayWindowOpen = false; }
        }

        /// <summary>
        /// Returns the first rule break as a message, or null when the bill passes. The checks run
        /// in order: minimum price, then discount limit, then stock, so only one message comes back
        /// at a time.
        /// </summary>
        private string ValidateBillRules()
        {
            if (Bill?.SellBillDetailDtos == null) return null;

            // بيع بأقل من الحد الأدنى
            if (BlockBelowMinPrice)
            {
                // Lines with no minimum price or no price (zero or below) are not checked.
                var below = Bill.SellBillDetailDtos.FirstOrDefault(d =>
                    d.MinSellPrice > 0 && d.ItemDisplayPrice > 0 && d.ItemDisplayPrice < d.MinSellPrice);
                if (below != null)
                    return $"لا يمكن بيع ({below.ItemName}) بأقل من {below.MinSellPrice:N2}";
            }
            // حد الخصم
            if (LimitDiscount && Bill.Discount > 0)
            {
                // The limit is a percentage of GrossTotal with a 0.01 tolerance. Example: gross
                // 200 at 10% gives max 20, so a discount of 20.01 passes and 20.02 fails. With a
                // 0% limit any discount fails, and the message then says the user has no discount
                // right.
                double max = System.Math.Round(GrossTotal * (double)MaxDiscountPercent / 100, 2);
                if (Bill.Discount > max + 0.01)
                    return MaxDiscountPercent > 0
                        ? $"الخصم أكبر من المسموح لك ({MaxDiscountPercent:0.##}%)"
                        : "ليس لديك صلاحية خصم على الفاتورة";
            }
            // تجاوز المخزن — فواتير جديدة فقط
            if (CheckStock && Bill.Id == 0)
            {
                // Quantities are summed per item across all its lines, and negative stock counts
                // as zero. Example: two lines of the same item with quantities 3 and 4 against
                // stock 6 give 7 > 6, so the bill is rejected. Saved bills (Id not 0) skip this
                // check.
                var over = Bill.SellBillDetailDtos
                    .Where(d => d.ItemId > 0)
                    .GroupBy(d => d.ItemId)
                    .FirstOrDefault(g => g.Sum(d => d.Quantity) > System.Math.Max(g.First().CurrentQuantity, 0));
                if (over != null)
                    return $"كمية المخزن لا تسمح للصنف ({over.First().ItemName}) - المتوفر {System.Math.Max(over.First().CurrentQuantity, 0)}";
            }
            return null;
        }

        /// <summary>
        /// Full screen load: permissions, lookups, customers, items, branch, bill numbers,
        /// employees and approval state, then a fresh bill. A failed customer load only shows a
        /// message, but the other repository calls are not caught here; RefreshCommand catches
        /// them.
        /// </summary>
        public async Task LoadDataAsync()
        {
            IsCashierMode = CheckCashierPermission();
            LoadSalesPermissions();
            IsSearchDialogOpened = false;
            BillType = AppConfig.BillType;
            PaymentTypes = EnumHelper.ToList<PayMethods>();
            LoadDeliveryApps();
            try
            {
                var clients = await _customerRepository.GetAllAsync();
                Clients = clients ?? new List<SyteLix.Data.Entities.Customers>();
                // Inserts the placeholder customer with Id 0 at the front.
                // EnsureBillCustomerInListAsync and RestoreNoClientPlaceholder expect it to be
                // there.
                Clients.Insert(0, new Data.Entities.Customers { Id = 0, CustomerName = NoClientLabel });

            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }

            itemDtos = await _stockItemRepository.GetAllActiveAsync();
            // Only the first MaxItemSearchResults active items go into the filtered list, while
            // ListitemDtos keeps the full list.
            FilteredItemDtos = new ObservableCollection<ItemDto>((itemDtos ?? new List<ItemDto>()).Take(MaxItemSearchResults));
            branches = await _branchRepository.GetBranchAsync();
            ApplyBranchPrintType();
            ListitemDtos = itemDtos;
            await RefreshBillNumbersAsync();
            await LoadEmployeesAsync();
            await RefreshSalesApprovalAsync();
            Bill.EmpId = CurrentUserId;
            await Task.Delay(900);
            // Execute starts the async reset without awaiting it, so the checks below can run
            // before the new Bill is assigned.
            NewBillCommand.Execute(null);
            // With no branch or no active items the bill is marked invalid and line editing is
            // disabled through "BillDetailsEdit" false. A missing branch takes priority in the
            // message.
            if (branches == null || itemDtos == null || !itemDtos.Any())
            {
                SystemSounds.Hand.Play();
                string missing = branches == null
                    ? "⚠ التهيئة غير مكتملة: لا توجد بيانات للفرع. يرجى المزامنة أو إكمال إدخال بيانات الفرع."
                    : "⚠ التهيئة غير مكتملة: لا توجد أصناف فعالة. يرجى المزامنة أو إكمال إدخال بيانات الأصناف.";
                ShowMessageWarning(missing);
                IsValidBill = false;
                MessengerInstance.Send(message: false, token: "BillDetailsEdit");
                return;
            }
            MessengerInstance.Send(message: true, token: "BillDetailsEdit");
            Bill.EmpId = CurrentUserId;

        }
        /// <summary>
        /// Created once on first use. Calling Execute runs ResetToNewBillAsync without waiting for
        /// it to finish.
        /// </summary>
        public RelayCommand NewBillCommand => _newBillCommand ?? (_newBillCommand = new RelayCommand(async () => await ResetToNewBillAsync()));

        /// <summary>
        /// Clears everything tied to a loaded bill: the loaded customer marker goes to -1, the
        /// previous payment to 0, and the placeholder name is restored, so a new bill does not
        /// inherit them.
        /// </summary>
        private async Task ResetToNewBillAsync()
        {
            _loadedBillCustomerId = -1;
            _previouslyPaid = 0;
            RestoreNoClientPlaceholder();
            try
            {
                CountItems = 0;
                CountQuantity = 0;
                await LoadEmployeesAsync();
                ApplyBranchDefaultDiscount();
                GrossTotal = 0;
                AppliedDiscount = 0;
                // When RequirePaymentSelection is set, PaymentTypeID starts at 0 so the cashier
                // must pick one. branches.BranchName throws if branches is null, and the catch
                // then shows the missing-data warning instead of creating a bill.
                Bill = new SellBillDto
                {
                    PaymentTypeID = RequirePaymentSelection ? 0 : GetDefaultPaymentTypeId(),
                    EmpId = CurrentUserId,
                    EmpName = CurrentUserName,
                    BranchName = branches.BranchName,
                    MealPosition = MealLocal
                };
                CustomerDisplay.ShowTotal(0);
                MessengerInstance.Send(message: true, token: "BillDetailsEdit");
            }
            catch
            {
                ShowMessageWarning("لا يوجد بيانات اساسية للفاتورة");
            }
        }

        /// <summary>
        /// Reloads all screen data. Any exception from LoadDataAsync becomes one generic warning
        /// instead of reaching the command.
        /// </summary>
        public RelayCommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new RelayCommand(async () =>
                                                          {
                                                              try
                                                              {
                                                                  await LoadDataAsync();

                                                              }
                                                              catch
                                                              {

                                                                  ShowMessageWarning("لا يوجد بيانات اساسية للفاتورة");

                                                              }
                                                          }));

        /// <summary>
        /// Looks up at most 50 items by code or name and maps them to ItemDto for the search list.
        /// </summary>
        private async Task SearchItemsAsync(string keyword)
        {
            try
            {
                var results = await _stockItemRepository.SearchByCodeOrNameAsync(keyword, 50);
                // Id and ItemId both take the item id, and Barcode and ItemCode both take the item
                // code, so a pick from this list later adds to the bill through its code.
                ItemPackagesSearchResult = results.Select(x => new ItemDto
                {
                    Id = x.Id,
                    ItemId = x.Id,
                    Barcode = x.ItemCode,
                    ItemCode = x.ItemCode,
                    ItemName = x.ItemName,
                    CurrentQuantity = x.CurrentQuantity,
                    DisplaySellPrice = x.DisplaySellPrice,
                    DisplayBuyPrice = x.DisplayBuyPrice,
                    MinSellPrice = x.MinSellPrice,
                    IsSellTaxApplied = x.IsSellTaxApplied,
                    IsSellTaxIncluded = x.IsSellTaxIncluded,
                    Hasoffer = x.Hasoffer,
                    OfferDisplaySellPrice = x.OfferDisplaySellPrice,
                    OfferQuantity = x.OfferQuantity
                }).ToList();
                // Clears the selection so a pick from the old results cannot be added by mistake.
                SelectedItemPackageToAdd = null;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Runs as async void from the barcode box, so every failure is caught here and shown as an
        /// error. An empty barcode only recomputes the bill.
        /// </summary>
        public async void ReadItemByBarcode(string barcode)
        {
            if (string.IsNullOrEmpty(barcode))
            {
                FixBill(true);
                return;
            }
            try
            {
                // WeightItems and WeightBarcodeType are passed so the repository can read
                // weight-embedded barcodes.
                var itemDto = await _stockItemRepository.GetItemPackageByCodeAsync(barcode.Trim(), WeightItems, WeightBarcodeType);
                if (itemDto == null)
                {
                    SalesSounds.PlayWarning();
                    ShowMessageWarning("الصنف غير موجود");
                    MessengerInstance.Send(message: true, token: "NewItemNotFound");
                    return;
                }
                var dt = new SellBillDetailDto();
                FillDetailFromItem(dt, itemDto, barcode);
                // The line is added first and then merged, so if MergeIfDuplicate folds it into an
                // existing line, GetLineFor still finds the line that remains.
                Bill.SellBillDetailDtos.Add(dt);
                MergeIfDuplicate(dt);
                FixBill(true);
                ScrollToBillLine(dt);
                // A zero or negative price plays a warning and sends "GoToPriceCell" so the
                // cashier types a price; the success sound is skipped in that case.
                if (dt.ItemDisplayPrice <= 0)
                {
                    var line = GetLineFor(dt);
                    if (line != null && line.ItemDisplayPrice <= 0)
                    {
                        SalesSounds.PlayWarning();
                        ShowMessageWarning("الصنف (" + dt.ItemName + ") بدون سعر");
                        MessengerInstance.Send(message: true, token: "GoToPriceCell");
                        return;
                    }
                }
                SalesSounds.PlaySuccess();
            }
            catch (Exception ex)
            {
                SalesSounds.PlayError();
                ShowMessageError("خطأ في قراءة الصنف: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns dt when it is still in the bill. Otherwise it returns the last line with the
        /// same ItemId and display price, or null when there is no bill, no lines or no match.
        /// </summary>
        private SellBillDetailDto GetLineFor(SellBillDetailDto dt)
        {
            if (Bill?.SellBillDetailDtos == null || dt == null) return null;
            if (Bill.SellBillDetailDtos.Contains(dt)) return dt;
            return Bill.SellBillDetailDtos.LastOrDefault(x => x.ItemId == dt.ItemId && x.ItemDisplayPrice == dt.ItemDisplayPrice);
        }

        /// <summary>
        /// Asks the view to scroll to the line that actually holds the item.
        /// </summary>
        private void ScrollToBillLine(SellBillDetailDto dt)
        {
            var line = GetLineFor(dt);
            if (line != null)
                MessengerInstance.Send(token: "ScrollToBillLine", message: line);
        }

        /// <summary>
        /// Adds the item chosen in the search list. Lines whose Barcode is exactly "" are removed
        /// first; a null barcode is not removed.
        /// </summary>
        public void AddItemTobill()
        {
            if (SelectedItemPackageToAdd == null) return;
            var dt = new SellBillDetailDto();
            FillDetailFromItem(dt, SelectedItemPackageToAdd, SelectedItemPackageToAdd.Barcode);
            // أزل أي سطر فارغ وهمي موجود مسبقاً في الفاتورة
            foreach (var empty in Bill.SellBillDetailDtos.Where(x => x.Barcode == "").ToList())
                Bill.SellBillDetailDtos.Remove(empty);

            Bill.SellBillDetailDtos.Add(dt);
            MergeIfDuplicate(dt);
            FixBill(true);
            ScrollToBillLine(dt);
        }

        /// <summary>
        /// Called after a barcode is typed into a grid line. It refreshes that line in place from
        /// the stored item; an empty barcode only recomputes the totals.
        /// </summary>
        public async void UpdateBillDetailItem(SellBillDetailDto dt)
        {
            if (string.IsNullOrEmpty(dt.Barcode)) { FixBill(true); return; }
            ItemDto? itemDto;
            // A failed lookup shows the message and leaves the line unchanged.
            try { itemDto = await _stockItemRepository.GetItemPackageByCodeAsync(dt.Barcode.Trim(), WeightItems, WeightBarcodeType); }
            catch (Exception ex) { ShowMessage(ex.Message); return; }
            // When the item is found, the line's values are replaced, it is merged with any
            // matching line, and the bill is recomputed.
            if (itemDto != null)
            {
                FillDetailFromItem(dt, itemDto, dt.Barcode);
                MergeIfDuplicate(dt);
                FixBill(true);
                if (dt.ItemDisplayPrice <= 0)
                {
                    SalesSounds.PlayWarning();
                    ShowMessageWarning("الصنف (" + dt.ItemName + ") بدون سعر");
                }
                else
                {
                    SalesSounds.PlaySuccess();
                }
                return;
            }

            // When nothing is found, the code is looked up once more and the result is handled on
            // the UI synchronization context. If it is still null, the line's barcode is cleared,
            // the line is removed, and the view is told through "NewItemNotFound".
            await _stockItemRepository.GetItemPackageByCodeAsync(dt.Barcode.Trim(), WeightItems, WeightBarcodeType).ContinueWith((task) =>
            {
                if (task.Exception != null)
                {
                    ShowMessage(task.Exception.Message);
                    return;
                }
                var itemDT = task.Result;
                if (itemDT != null)
                {
                    FillDetailFromItem(dt, itemDT, dt.Barcode);
                    MergeIfDuplicate(dt);
                    FixBill(true);
                }
                else
                {
                    SalesSounds.PlayWarning();
                    ShowMessageWarning("الصنف غير موجود");
                    dt.Barcode = "";
                    Bill.SellBillDetailDtos.Remove(dt);
                    MessengerInstance.Send(message: true, token: "NewItemNotFound");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());

        }

        /// <summary>
        /// Makes sure Clients can show a loaded bill's customer, by rebuilding the list as a new
        /// copy. Any exception is swallowed and Clients is left unchanged.
        /// </summary>
        private async Task EnsureBillCustomerInListAsync(Data.Dto.SellBillDto bill)
        {
            try
            {
                var id = bill.CustomerId;
                var name = bill.CustomerName?.Trim();

                var list = new List<Data.Entities.Customers>(Clients ?? new List<Data.Entities.Customers>());
                // A bill with no registered customer (id 0 or below) but a typed name shows that
                // name on the Id 0 placeholder. Otherwise the placeholder keeps NoClientLabel.
                string placeholderName = id <= 0 && !string.IsNullOrEmpty(name) && name != NoClientLabel
                    ? name : NoClientLabel;
                // Any old placeholder is removed first so the list ends up with exactly one Id 0
                // entry, at index 0.
                list.RemoveAll(c => c.Id == 0);
                list.Insert(0, new Data.Entities.Customers { Id = 0, CustomerName = placeholderName });

                // A registered customer missing from the cached list triggers a full reload from
                // the repository. If the reload returns null, the cached copy is kept.
                if (id > 0 && !list.Any(c => c.Id == id))
                {
                    var all = await _customerRepository.GetAllAsync();
                    if (all != null)
                    {
                        list = new List<Data.Entities.Customers>(all);
                        list.Insert(0, new Data.Entities.Customers { Id = 0, CustomerName = placeholderName });
                    }
                    // If the customer is still not found, a local entry is added from the bill's
                    // name and phone, with a numbered label when there is no name, so the
                    // selection can bind.
                    if (!list.Any(c => c.Id == id))
                        list.Add(new Data.Entities.Customers { Id = id, CustomerName = string.IsNullOrEmpty(name) ? $"عميل رقم {id}" : name, Phone = bill.CustomerPhone });
                }

                Clients = list;
            }
            catch { }
        }

        /// <summary>
        /// Undoes the placeholder rename done for a loaded bill. It does nothing when there is no
        /// placeholder or when it already has NoClientLabel, and otherwise assigns a new list.
        /// </summary>
        private void RestoreNoClientPlaceholder()
        {
            var ph = Clients?.FirstOrDefault(c => c.Id == 0);
            if (ph == null || ph.CustomerName == NoClientLabel) return;
            var list = new List<Data.Entities.Customers>(Clients);
            list.RemoveAll(c => c.Id == 0);
            list.Insert(0, new Data.Entities.Customers { Id = 0, CustomerName = NoClientLabel });
            Clients = list;
        }

        /// <summary>
        /// Loads a saved bill by its number into the current Bill. Numbers of 0 or below are
        /// ignored.
        /// </summary>
        public async Task SearchSelectedBill(long billnumber)
        {
            if (billnumber <= 0) return;
            // If the current bill may not be replaced, only the typed number is reset to 0 and the
            // open bill stays.
            if (!await CanReplaceCurrentBillAsync()) { Bill.BillNumber = 0; return; }
            // IsViewingBill is true only while loading and is set back to false on every path
            // after this point.
            IsViewingBill = true;
            var orderOut = await _sellBillRepository.GetByBillNumberAsync(billnumber);

            // An unknown number is ignored silently.
            if (orderOut == null) { IsViewingBill = false; return; }

            if (!await CanOpenBillAsync(orderOut))
            {
                ShowMessageWarning("لا يمكنك فتح فاتورة من خارج ورديتك الحالية");
                SystemSounds.Hand.Play();
                IsViewingBill = false;
                NewBillCommand.Execute(null);
                return;
            }

            // The customer list is fixed up before CustomerId is set, so the selection can find
            // its entry.
            await EnsureBillCustomerInListAsync(orderOut);

            // Fields are copied one by one into the existing Bill instead of replacing the object.
            Bill.BillDate = orderOut.BillDate;
            Bill.BillNumber = orderOut.BillNumber;
            Bill.CustomerId = orderOut.CustomerId;
            Bill.EmpId = orderOut.EmpId;
            Bill.Discount = orderOut.Discount;
            Bill.PayMethod = orderOut.PayMethod;
            Bill.Tax = orderOut.Tax;
            Bill.TotalBeforTax = orderOut.TotalBeforTax;
            Bill.Total = orderOut.Total;
            Bill.Id = orderOut.Id;
            Bill.StoreId = orderOut.StoreId;
            Bill.PaymentTypeID = orderOut.PaymentTypeID;
            Bill.PayedAmount = orderOut.PayedAmount;
            Bill.RemainAmount = orderOut.RemainAmount;
            // A previous payment is kept only when something is still owed. Example: remain 50 and
            // paid 50.004 gives 50.00, while remain 0.005 gives 0.
            _previouslyPaid = orderOut.RemainAmount > 0.009 ? System.Math.Round(orderOut.PayedAmount, 2) : 0;
            Bill.TotalCoast = orderOut.TotalCoast;
            Bill.Statement = orderOut.Statement;
            // The saved lines are used directly and FixBill is not run, so the stored totals are
            // shown as saved.
            Bill.SellBillDetailDtos = orderOut.SellBillDetailDtos;
            Bill.totalBeforeDiscount = orderOut.totalBeforeDiscount;
            Bill.CustomerName = orderOut.CustomerName;
            Bill.CustomerPhone = orderOut.CustomerPhone;
            Bill.CustomerVatNo = orderOut.CustomerVatNo;
            // Records the customer the bill was loaded with; a new bill sets this back to -1.
            _loadedBillCustomerId = orderOut.CustomerId;
            Bill.MealPosition = string.IsNullOrWhiteSpace(orderOut.MealPosition) ? MealLocal : orderOut.MealPosition;
            Bill.AppID = orderOut.AppID;
            Bill.ApplicationName = orderOut.ApplicationName;
            Bill.OrderNo = orderOut.OrderNo;

            SetDiscountStateFromSavedBill(Convert.ToDouble(orderOut.Discount));
            // The gross is rebuilt from the saved values: total 90 plus discount 10 gives
            // GrossTotal 100.
            GrossTotal = Math.Round(Convert.ToDouble(orderOut.Total) + Convert.ToDouble(orderOut.Discount), 2);
            IsViewingBill = false;
            CountItems = Bill.SellBillDetailDtos.Count;
            CountQuantity = Bill.SellBillDetailDtos.Sum(x => x.Quantity);
            IsValidBill = true;
            UpdateCustomerDisplay();
        }

        /// <summary>
        /// Recomputes every line and the bill totals. The _isFixingBill guard stops nested calls
        /// caused by property changes made during the pass, and the finally block clears it even on
        /// error. The doit argument is not read.
        /// </summary>
        private void FixBill(bool doit)
        {
            if (_isFixingBill) return;
            _isFixingBill = true;
            try
            {
                ApplyLineRules();
                double totalBeforeDiscount = 0;
                double taxAmount = 0;
                double totalBeforeTax = 0;
                // VAT is off when no branch is loaded.
                bool enableVat = branches != null ? branches.enableVat : false;

                // خصم السطر لا يتجاوز الفرق عن الحد الأدنى للبيع
                if (Bill.SellBillDetailDtos.Any(d => d.Discount > 0))
                    Isavailabeldiscount(Bill);

                // Each line is repriced before it is summed. totalBeforeDiscount adds up quantity
                // times the untaxed price, and totalBeforeTax adds up the line SubTotals, which
                // include line tax.
                foreach (SellBillDetailDto itm in Bill.SellBillDetailDtos)
                {
                    HandleItemChange(itm, enableVat);

                    totalBeforeDiscount += (itm.Quantity * itm.PriceNoTax);
                    taxAmount += itm.Tax;
                    totalBeforeTax += itm.SubTotal;

                }
                // The rounded sum of SubTotals becomes GrossTotal and is the base for the discount
                // checks.
                var gross = Math.Round(totalBeforeTax, 2);
                GrossTotal = gross;

                // خصم الفاتورة مع التحقق من الصلاحية
                double discountValue = GetBillDiscountValue(gross);
                // A discount the user may not give is dropped with a warning and the discount
                // state is reset; only then is the remaining value limited to the allowed amount.
                if (discountValue > 0 && !IsBillDiscountAllowed(discountValue, gross))
                {
                    ShowMessageWarning("خصم غير مسموح به");
                    ResetDiscountState();
                    discountValue = 0;
                }
                discountValue = ClampDiscountToAllowed(discountValue, gross, out bool clamped);
                double appliedDiscount = 0;
                double billTax = taxAmount;
                double billTotal = totalBeforeTax;
                if (discountValue > 0)
                {
                    // The discount is treated as a target final total of gross minus discount, at
                    // 15% VAT or 0% when VAT is off. With 0% the applied discount equals the
                    // discount value.
                    var calc = CalculateInclusiveDiscount(
                        (decimal)totalBeforeDiscount, (decimal)gross,
                        (decimal)(gross - discountValue),
                        enableVat ? (decimal)0.15 : decimal.Zero);
                    appliedDiscount = Convert.ToDouble(calc.AppliedDiscount);
                    billTax = Convert.ToDouble(calc.VatAmount);
                    billTotal = Convert.ToDouble(calc.TotalAfterVat);
                }
                // DiscountAvg carries the percent only in percent mode; in value mode it is 0.
                Bill.DiscountAvg = _discountMode == DiscountMode.Percent ? _discountPercent : 0;
                // The discount text is not overwritten while the user is typing in the pay
                // window's box, so their input is not replaced as they type.
                if (!_discountTypingInPayBox)
                    Bill.SetDiscountTextSilently(Fmt(discountValue));
                Bill.totalDiscount = discountValue;
                Bill.totalBeforeDiscount = totalBeforeDiscount;
                Bill.Discount = appliedDiscount;
                Bill.Tax = billTax;
                Bill.Total = billTotal;
                AppliedDiscount = appliedDiscount;
                SyncDiscountInputs(discountValue, gross);
                // When the value was limited, the pay window inputs are filled again so they show
                // the amount actually applied.
                if (clamped)
                    FillDiscountInputsForWindow();
                CountItems = Bill.SellBillDetailDtos.Count;
                CountQuantity = Bill.SellBillDetailDtos.Sum(x => x.Quantity);
                IsValidBill = true;
            }
            finally { _isFixingBill = false; }
            // Customer display and the editing message run after the guard is cleared and are
            // skipped if the pass throws.
            UpdateCustomerDisplay();
            MessengerInstance.Send(message: true, token: "BillDetailsEdit");

        }

        /// <summary>
        /// Reprices one line. A line discount is cleared first, because discounts apply to the
        /// whole bill. Taxed lines use a fixed 15% rate, either included in or added to the display
        /// price, and the offer price is handled only in that branch.
        /// </summary>
        private void HandleItemChange(SellBillDetailDto itm, bool enableTax)
        {
            double taxAmount = 0;
            itm.EditPrice = EditPrice;

            // خصم السطر يُلغى؛ الخصم يُطبّق على مستوى الفاتورة
            if (itm.Discount != 0)
                itm.Discount = 0;

            if (itm.IsSellTaxApplied && enableTax)
            {
                // The offer price applies only when the line quantity equals the offer quantity
                // exactly. The display price then becomes the unit price of the bundle, for
                // example 3 units for 10.00 gives 3.333. The offer is applied only inside the
                // taxed branch. At any other quantity a line still at that price goes back to the
                // price it had before.
                if (itm.Hasoffer && itm.OfferQuantity == itm.Quantity)
                    itm.ItemDisplayPrice = Math.Round(itm.OfferDisplaySellPrice / itm.OfferQuantity, 3);
                else if (itm.Hasoffer && itm.ItemDisplayPrice == Math.Round(itm.OfferDisplaySellPrice / itm.OfferQuantity, 3))
                    itm.ItemDisplayPrice = itm.PriceBeforeOffer;

                if (itm.IsSellTaxIncluded)
                {
                    // Tax-included example: price 11.50, quantity 2 gives PriceNoTax 10.000, tax
                    // (11.50 − 10.000) × 2 = 3.000 and SubTotal 23.00.
                    itm.PriceNoTax = Math.Round(itm.ItemDisplayPrice * 100 / 115, 3);
                    taxAmount = Math.Round((itm.ItemDisplayPrice - itm.PriceNoTax) * itm.Quantity, 3);
                }
                else
                {
                    itm.PriceNoTax = itm.ItemDisplayPrice;
                    // Tax-added example: price 10, quantity 2 gives tax 3.000, priceNoTaxTotal 20
                    // and SubTotal 23.00.
                    taxAmount = Math.Round(itm.ItemDisplayPrice * 0.15 * itm.Quantity, 3);
                }

                itm.SellPriceTotal = Math.Round(itm.Quantity * itm.ItemDisplayPrice, 3);
                itm.priceNoTaxTotal = Math.Round(itm.Quantity * itm.PriceNoTax, 3);
                itm.priceAfterDiscount = Math.Round(itm.priceNoTaxTotal - itm.Discount, 3);

                if (itm.Discount > 0)
                    taxAmount = itm.priceAfterDiscount * 0.15;

                itm.Tax = taxAmount;
                itm.PriceWithTax = itm.priceNoTaxTotal;
                itm.SubTotal = Math.Round(itm.priceAfterDiscount + itm.Tax, 2);
            }
            else
            {
                // Untaxed lines, or any line when VAT is off, get no tax, and PriceNoTax equals
                // the display price.
                itm.PriceNoTax = itm.ItemDisplayPrice;
                itm.SellPriceTotal = Math.Round(itm.Quantity * itm.ItemDisplayPrice, 3);
                itm.priceNoTaxTotal = Math.Round(itm.Quantity * itm.PriceNoTax, 3);
                itm.priceAfterDiscount = Math.Round(itm.priceNoTaxTotal - itm.Discount, 3);
                itm.Tax = taxAmount;
                itm.PriceWithTax = itm.priceNoTaxTotal;
                itm.SubTotal = Math.Round(itm.priceAfterDiscount + itm.Tax, 2);
            }
        }

        /// <summary>
        /// Drops any line discount larger than the margin above the minimum price and warns.
        /// Example: price 12, minimum 10, quantity 3 gives room for 6, so a discount of 7 is set to
        /// 0. It returns false if any line was changed.
        /// </summary>
        private bool Isavailabeldiscount(Data.Dto.SellBillDto bill)
        {
            bool ok = true;
            foreach (SellBillDetailDto itm in Bill.SellBillDetailDtos)
            {
                if (itm.Discount > 0)
                {
                    double variance = (itm.ItemDisplayPrice - itm.MinSellPrice) * itm.Quantity;
                    if (itm.Discount > variance)
                    {
                        ShowMessageWarning("خصم غير مسموح به");
                        itm.Discount = 0;
                        ok = false;
                    }
                }
            }


            return ok;
        }
        /// <summary>
        /// Works backward from the total the customer should pay to the discount that yields it,
        /// with all four results rounded to 2 places.
        /// </summary>
        public static (decimal AppliedDiscount, decimal TotalBeforeVat, decimal VatAmount, decimal TotalAfterVat) CalculateInclusiveDiscount(
            decimal originalTotalBeforeVat, decimal originalTotalWithVat, decimal desiredFinalTotal, decimal vatRate)
        {
            // Example at rate 0.15: a gross of 115 with a target of 100 gives 86.96 before VAT,
            // 13.04 VAT, 100.00 after VAT and an applied discount of 15.00.
            var totalBeforeVat = desiredFinalTotal / (1 + vatRate);
            var vatAmount = totalBeforeVat * vatRate;
            var totalAfterVat = totalBeforeVat + vatAmount;
            var appliedDiscount = originalTotalWithVat - totalAfterVat;
            return (Math.Round(appliedDiscount, 2), Math.Round(totalBeforeVat, 2), Math.Round(vatAmount, 2), Math.Round(totalAfterVat, 2));
        }

        /// <summary>
        /// Read-only outside this class. It is set by FixBill, by a bill reset and by loading a
        /// saved bill.
        /// </summary>
        public double GrossTotal
        {
            get { return _grossTotal; }
            private set
            {
                // An exact double comparison skips repeated change notifications when the value
                // has not changed.
                if (_grossTotal == value) return;
                _grossTotal = value;
                RaisePropertyChanged("GrossTotal");
            }
        }

        public double AppliedDiscount
        {
            get { return _appliedDiscount; }
            private set
            {
                if (_appliedDiscount == value) return;
                _appliedDiscount = value;
                RaisePropertyChanged("AppliedDiscount");
            }
        }

        /// <summary>
        /// Bound discount-percent text. Typing switches the bill to percent mode and recomputes it.
        /// </summary>
        public string DiscountPercentInput
        {
            get { return _discountPercentInput; }
            set
            {
                if (_discountPercentInput == value) return;
                _discountPercentInput = value;
                RaisePropertyChanged("DiscountPercentInput");
                // While _isSyncingDiscount is set, the text is only stored and announced, so code
                // that writes these inputs does not change the mode or start FixBill again.
                if (_isSyncingDiscount) return;
                _discountMode = DiscountMode.Percent;
                // Input is clamped to 0–100, so "150" becomes 100 and "-5" becomes 0.
                _discountPercent = Math.Min(Math.Max(ParseNum(value), 0), 100);
                FixBill(true);
            }
        }

        /// <summary>
        /// Bound discount-amount text. Typing switches the bill to value mode and recomputes it.
        /// </summary>
        public string DiscountValueInput
        {
            get { return _discountValueInput; }
            set
            {
                if (_discountValueInput == value) return;
                _discountValueInput = value;
                RaisePropertyChanged("DiscountValueInput");
                if (_isSyncingDiscount) return;
                _discountMode = DiscountMode.Value;
                // Only negative amounts are clamped here. Limits based on the gross total are
                // applied later in FixBill.
                _discountValue = Math.Max(ParseNum(value), 0);
                FixBill(true);
            }
        }

    }
}
