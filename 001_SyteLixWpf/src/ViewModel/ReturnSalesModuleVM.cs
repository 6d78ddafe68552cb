using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading.Tasks;

namespace SyteLix.Wpf.ViewModel
{
    public class ReturnSalesModuleVM : ViewModelBase
    {
        #region Repositories / Services

        private readonly IStockItemRepository _stockItemRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IEmployeeRepository _employeeRepository;
        private readonly IReturnSellBillRepository _returnSellBillRepository;
        private readonly IBranchRepository _branchRepository;
        private readonly IShiftSessionRepository _shiftSessionRepository;
        private readonly IPermissionRepository _permissionRepository;

        #endregion

        #region Constructor

        public ReturnSalesModuleVM(
            IStockItemRepository stockItemRepository,
            ICustomerRepository customerRepository,
            IEmployeeRepository employeeRepository,
            IReturnSellBillRepository returnSellBillRepository,
            IBranchRepository branchRepository,
            IShiftSessionRepository shiftSessionRepository,
            IPermissionRepository permissionRepository)
        {
            _stockItemRepository = stockItemRepository ?? throw new ArgumentNullException(nameof(stockItemRepository));
            _customerRepository = customerRepository ?? throw new ArgumentNullException(nameof(customerRepository));
            _employeeRepository = employeeRepository ?? throw new ArgumentNullException(nameof(employeeRepository));
            _returnSellBillRepository = returnSellBillRepository ?? throw new ArgumentNullException(nameof(returnSellBillRepository));
            _branchRepository = branchRepository ?? throw new ArgumentNullException(nameof(branchRepository));
            // This repository may be null. GetActiveShiftIdAsync then returns no shift.
            _shiftSessionRepository = shiftSessionRepository;
            _permissionRepository = permissionRepository ?? throw new ArgumentNullException(nameof(permissionRepository));
        }

        #endregion

        #region Properties

        /// <summary>
        /// The value is 0 when nobody is signed in. Shift lookup and permission loading treat 0 as
        /// no user.
        /// </summary>
        public long CurrentUserId => SessionService.CurrentUser?.Id ?? 0;
        public string CurrentUserName => SessionService.CurrentUser?.FullName ?? SessionService.CurrentUser?.UserName ?? "";

        #endregion

        #region Load

        public async Task LoadDataAsync()
        {
            PaymentTypes = EnumHelper.ToList<PayMethods>();
            branches = await _branchRepository.GetBranchAsync();
            Employee = await _employeeRepository.GetAllAsync();

            var clients = await _customerRepository.GetAllAsync();
            Clients = clients ?? new List<Customers>();
            // A placeholder with Id 0 is put at index 0 to stand for "no customer".
            Clients.Insert(0, new Customers { Id = 0, CustomerName = "- عميل -" });

            await RefreshReturnBillsAsync();
            await LoadReturnPermissionsAsync();
            // Loading always ends with a fresh, empty return bill.
            NewReturnBillCommand.Execute(null);
        }

        #endregion

        #region New / Search Bill

        private RelayCommand _newReturnBillCommand;
        public RelayCommand NewReturnBillCommand => _newReturnBillCommand ?? (_newReturnBillCommand = new RelayCommand(() =>
        {
            IsViewingSavedBill = false;
            // The selection is cleared silently so that doing so does not reopen a saved bill.
            SetSelectedReturnBillSilently(null);
            Bill = new ReturnSellBillDto
            {
                EmpId = CurrentUserId,
                EmpName = CurrentUserName,
                BranchId = branches?.Id ?? 0,
                StoreId = branches?.StoreId ?? 0
            };
            OriginalInvoiceTotal = 0;
            SearchBillNumber = 0;
            Barcode = "";
            IsDirectEntry = true;
            SelectedPaymentTypeId = (int)PayMethods.Cash;
            CountItems = 0;
            CountQuantity = 0;
            IsValidReturnBill = false;
            ResetDiscountState();
            OriginalDiscountPercent = 0;
            GrossTotal = 0;
            AppliedDiscount = 0;
            MessengerInstance.Send(true, "ReturnBillDetailsEdit");
        }));

        private RelayCommand _searchSellBillCommand;
        public RelayCommand SearchSellBillCommand => _searchSellBillCommand ?? (_searchSellBillCommand = new RelayCommand(async () =>
        {
            // Searching works only in invoice mode and while editing a new return.
            if (IsViewingSavedBill || IsDirectEntry) return;
            if (SearchBillNumber <= 0)
            {
                ShowMessageWarning("أدخل رقم فاتورة بيع صحيح");
                return;
            }

            var sellBill = await _returnSellBillRepository.GetSellBillForReturnAsync(SearchBillNumber);
            if (sellBill == null)
            {
                ShowMessageWarning("لم يتم العثور على فاتورة البيع");
                SystemSounds.Hand.Play();
                return;
            }

            await LoadOriginalBillAsync(sellBill);
        }));

        private async Task LoadOriginalBillAsync(SellBillDto originalBill)
        {
            Dictionary<long, double> returned;
            // If the lookup throws, every line opens as if nothing of it had been returned before.
            try { returned = await _returnSellBillRepository.GetReturnedQuantitiesForSellBillAsync(originalBill.Id); }
            catch { returned = new Dictionary<long, double>(); }

            IsViewingSavedBill = false;
            SetSelectedReturnBillSilently(null);
            Bill = new ReturnSellBillDto
            {
                SellBillId = originalBill.Id,
                BillNumber = originalBill.BillNumber,
                CustomerId = originalBill.CustomerId,
                CustomerName = originalBill.CustomerName,
                CustomerPhone = originalBill.CustomerPhone,
                BranchId = originalBill.BranchId,
                StoreId = originalBill.StoreId,
                EmpId = CurrentUserId,
                EmpName = CurrentUserName,
                PayMethodAr = "مرتجع مبيعات"
            };
            OriginalInvoiceTotal = originalBill.Total;
            SelectedPaymentTypeId = (int)PayMethods.Cash;

            foreach (var d in originalBill.SellBillDetailDtos)
            {
                // Returns are kept per item: what was returned is shared out over the item's lines
                // in order, so two lines of one item don't each count all of it.
                returned.TryGetValue(d.ItemId, out double prevOfItem);
                // Worked example: 5 units of an item were already returned and the item sits on
                // two lines of 3 and 4. The first line gets prev = 3 and leaves 2 in the
                // dictionary, and the second line gets prev = 2.
                double prev = Math.Min(prevOfItem, d.Quantity);
                returned[d.ItemId] = prevOfItem - prev;
                var returnDetail = new ReturnSellBillDetailDto
                {
                    ItemId = d.ItemId,
                    Barcode = d.Barcode,
                    ItemName = d.ItemName,
                    PackageName = d.PackageName,
                    OriginalQuantity = d.Quantity,
                    PreviousReturnedQuantity = prev,
                    ReturnQuantity = 0,
                    ItemDisplayPrice = d.ItemDisplayPrice,
                    PriceNoTax = d.PriceNoTax,
                    PriceWithTax = d.PriceWithTax,
                    IsSellTaxIncluded = d.IsSellTaxIncluded,
                    IsSellTaxApplied = d.IsSellTaxApplied,
                    BuyPrice = d.BuyPrice,
                    ItemCoast = d.ItemCoast,
                    OriginalLineDiscount = d.Discount
                };
                AttachDetailWatcher(returnDetail);
                Bill.Details.Add(returnDetail);
            }

            double subTotal = originalBill.Total + originalBill.Discount;
            // The percent is worked out against the pre-discount subtotal of the original bill.
            // Example: Total 90 and Discount 10 give a subtotal of 100 and pct = 10, so the return
            // carries the same share of discount.
            double pct = subTotal > 0 && originalBill.Discount > 0 ? originalBill.Discount / subTotal * 100 : 0;
            // The order matters here. ResetDiscountState clears the mode and the inputs, the mode
            // is then set, and FixReturnBill computes AppliedDiscount. FillDiscountInputs comes
            // last because it reads AppliedDiscount.
            ResetDiscountState();
            OriginalDiscountPercent = pct;
            // The original bill's discount percent is applied to the return from the start and
            // capped at 100.
            if (pct > 0) { _discountMode = DiscountMode.Percent; _discountPercent = Math.Min(pct, 100); }
            FixReturnBill();
            FillDiscountInputs();

            // This is only a warning. The bill still loads, with every line capped at 0.
            if (Bill.Details.All(x => x.MaxReturnableQuantity <= 0))
                ShowMessageWarning("كل أصناف هذه الفاتورة تم إرجاعها مسبقًا");

            MessengerInstance.Send(true, "ReturnBillDetailsEdit");
        }

        #endregion

        #region Returns navigation

        private bool _suppressReturnBillLoad;

        private List<ReturnSellBillDto> _returnBills = new List<ReturnSellBillDto>();
        public List<ReturnSellBillDto> ReturnBills
        {
            get => _returnBills;
            set { if (_returnBills == value) return; _returnBills = value; RaisePropertyChanged(nameof(ReturnBills)); }
        }

        private ReturnSellBillDto _selectedReturnBill;
        public ReturnSellBillDto SelectedReturnBill
        {
            get => _selectedReturnBill;
            set
            {
                if (_selectedReturnBill == value) return;
                _selectedReturnBill = value;
                RaisePropertyChanged(nameof(SelectedReturnBill));
                // Selecting a bill from the list opens it, unless the selection was set through
                // SetSelectedReturnBillSilently.
                if (!_suppressReturnBillLoad && value != null)
                    OpenSavedReturnBillAsync(value.Id);
            }
        }

        private void SetSelectedReturnBillSilently(ReturnSellBillDto value)
        {
            // The flag lets code clear or set the selection without loading a bill. The finally
            // block resets it even if a handler throws.
            _suppressReturnBillLoad = true;
            try { SelectedReturnBill = value; }
            finally { _suppressReturnBillLoad = false; }
        }

        private async Task RefreshReturnBillsAsync()
        {
            try
            {
                var list = await _returnSellBillRepository.GetReturnBillNumbersAsync();
                ReturnBills = list?.OrderByDescending(x => x.ReturnBillNumber).ToList() ?? new List<ReturnSellBillDto>();
            }
            catch (Exception ex)
            {
                ReturnBills = new List<ReturnSellBillDto>();
                ShowMessage(ex.Message);
            }
        }

        private async Task OpenSavedReturnBillAsync(long returnBillId)
        {
            ReturnSellBillDto dto;
            try { dto = await _returnSellBillRepository.GetReturnBillByIdAsync(returnBillId); }
            catch (Exception ex) { ShowMessageWarning(ex.Message); return; }
            if (dto == null) { ShowMessageWarning("لم يتم العثور على المرتجع"); return; }

            IsViewingSavedBill = true;
            Bill = dto;
            SelectedPaymentTypeId = PayMethodToId(dto.PayMethodId);

            ResetDiscountState();
            OriginalDiscountPercent = 0;
            // A saved bill's gross total is rebuilt as Total + Discount. The discount inputs are
            // cleared, and the setters ignore input while IsViewingSavedBill is set.
            GrossTotal = Math.Round(dto.Total + dto.Discount, 2);
            AppliedDiscount = dto.Discount;

            OriginalInvoiceTotal = 0;
            // The original invoice total is fetched on a best-effort basis. A missing bill number,
            // a missing invoice or an error leaves it at 0.
            if (dto.BillNumber > 0)
            {
                try { var o = await _returnSellBillRepository.GetSellBillForReturnAsync(dto.BillNumber); OriginalInvoiceTotal = o?.Total ?? 0; }
                catch { }
            }

            CountItems = Bill.Details.Count(x => x.ReturnQuantity > 0);
            CountQuantity = Bill.Details.Sum(x => x.ReturnQuantity);
            // A saved bill can only be viewed or reprinted, never saved again.
            IsValidReturnBill = false;
        }

        private void NavigateReturnBill(int direction)
        {
            if (ReturnBills == null || ReturnBills.Count == 0) { ShowMessageWarning("لا توجد مرتجعات سابقة"); return; }
            // ReturnBills is held in descending order for display, so it is re-sorted ascending
            // here to make direction +1 mean the next number.
            var ordered = ReturnBills.OrderBy(x => x.ReturnBillNumber).ToList();
            int currentIndex = SelectedReturnBill == null ? -1 : ordered.FindIndex(x => x.Id == SelectedReturnBill.Id);
            // With no current selection, either direction jumps to the highest return number.
            // Moving past either end beeps and does not wrap around.
            int next = currentIndex < 0 ? ordered.Count - 1 : currentIndex + direction;
            if (next < 0 || next >= ordered.Count) { SystemSounds.Beep.Play(); return; }
            SelectedReturnBill = ordered[next];
        }

        private RelayCommand _nextReturnBillCommand;
        public RelayCommand NextReturnBillCommand => _nextReturnBillCommand ?? (_nextReturnBillCommand = new RelayCommand(() => NavigateReturnBill(1)));

        private RelayCommand _prevReturnBillCommand;
        public RelayCommand PrevReturnBillCommand => _prevReturnBillCommand ?? (_prevReturnBillCommand = new RelayCommand(() => NavigateReturnBill(-1)));

        #endregion

        #region Barcode / Add Item

        private string _barcode = "";
        public string Barcode
        {
            get => _barcode;
            set { if (_barcode == value) return; _barcode = value; RaisePropertyChanged(nameof(Barcode)); }
        }

        private bool _isDirectEntry = true;
        public bool IsDirectEntry
        {
            get => _isDirectEntry;
            set
            {
                if (_isDirectEntry == value) return;
                _isDirectEntry = value;
                RaisePropertyChanged(nameof(IsDirectEntry));
                RaisePropertyChanged(nameof(IsFromInvoice));
            }
        }
        public bool IsFromInvoice { get => !IsDirectEntry; set => IsDirectEntry = !value; }

        public async void ReadItemByBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return;
            try { await AddItemByBarcodeAsync(barcode.Trim()); }
            catch (Exception ex) { ShowMessageWarning(ex.Message); }
            // The barcode box is cleared even when adding fails. Errors are caught here because
            // this method is async void.
            Barcode = "";
        }

        private RelayCommand _addItemCommand;
        public RelayCommand AddItemCommand => _addItemCommand ?? (_addItemCommand = new RelayCommand(async () =>
        {
            try { await AddItemByBarcodeAsync(Barcode?.Trim()); }
            catch (Exception ex) { ShowMessageWarning(ex.Message); }
            Barcode = "";
        }));

        private async Task AddItemByBarcodeAsync(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return;
            if (IsViewingSavedBill) { ShowMessageWarning("هذا مرتجع محفوظ - اضغط (مرتجع جديد) أولًا"); return; }

            // A barcode already on the bill adds one to the first matching line instead of
            // creating a new line.
            var existing = Bill.Details.FirstOrDefault(x => x.Barcode == barcode);
            if (existing != null)
            {
                // Only invoice lines, those with OriginalQuantity > 0, are capped at
                // MaxReturnableQuantity.
                if (existing.OriginalQuantity > 0 && existing.ReturnQuantity + 1 > existing.MaxReturnableQuantity)
                {
                    ShowMessageWarning($"لا يمكن إرجاع أكثر من الكمية المتاحة ({existing.MaxReturnableQuantity})");
                    SystemSounds.Hand.Play();
                    return;
                }
                existing.ReturnQuantity += 1;
                FixReturnBill();
                PalySucssesAlarm_Sound();
                return;
            }

            // In invoice mode only items already on the loaded invoice can be scanned. New lines
            // come only from direct entry.
            if (!IsDirectEntry)
            {
                ShowMessageWarning(Bill.SellBillId > 0 ? "هذا الصنف غير موجود ضمن الفاتورة الأصلية" : "ابحث عن فاتورة البيع أولًا، أو اختر (إدخال مباشر)");
                SystemSounds.Hand.Play();
                return;
            }

            var item = await _stockItemRepository.GetItemPackageByCodeAsync(barcode, false, 0);
            if (item == null)
            {
                ShowMessageWarning("الصنف غير موجود");
                SystemSounds.Hand.Play();
                return;
            }

            // OriginalQuantity 0 marks a line as a direct entry. RemoveOrResetLine,
            // ReturnAllCommand and the quantity caps all rely on this.
            var newDetail = new ReturnSellBillDetailDto
            {
                ItemId = item.ItemId,
                Barcode = barcode,
                ItemName = item.ItemName,
                OriginalQuantity = 0,
                PreviousReturnedQuantity = 0,
                ReturnQuantity = 1,
                ItemDisplayPrice = item.DisplaySellPrice,
                PriceNoTax = item.DisplaySellPrice,
                BuyPrice = item.DisplayBuyPrice,
                ItemCoast = item.DisplayBuyPrice,
                IsSellTaxApplied = item.IsSellTaxApplied,
                IsSellTaxIncluded = item.IsSellTaxIncluded
            };
            AttachDetailWatcher(newDetail);
            Bill.Details.Add(newDetail);
            FixReturnBill();
            PalySucssesAlarm_Sound();
        }

        #endregion

        #region Line quantity / delete / returnAll / clear

        private RelayCommand<ReturnSellBillDetailDto> _deleteReturnDetailCommand;
        public RelayCommand<ReturnSellBillDetailDto> DeleteReturnDetailCommand => _deleteReturnDetailCommand ?? (_deleteReturnDetailCommand = new RelayCommand<ReturnSellBillDetailDto>(row =>
        {
            if (row == null || IsViewingSavedBill) return;
            RemoveOrResetLine(row);
            FixReturnBill();
        }));

        /// <summary>
        /// صنف من الفاتورة الأصلية: يصفر الكمية المرتجعة ويبقى الصنف.
        /// صنف مُدخل يدويًا: يُحذف نهائيًا.
        /// </summary>
        private void RemoveOrResetLine(ReturnSellBillDetailDto row)
        {
            // Invoice lines stay on the bill so their original and previous-return quantities
            // remain visible.
            if (row.OriginalQuantity > 0)
            {
                row.ReturnQuantity = 0;
            }
            else
            {
                // Unhooking before removal keeps a removed line from triggering recalculations
                // later.
                row.PropertyChanged -= DetailOnPropertyChanged;
                Bill.Details.Remove(row);
            }
        }

        private RelayCommand _returnAllCommand;
        public RelayCommand ReturnAllCommand => _returnAllCommand ?? (_returnAllCommand = new RelayCommand(() =>
        {
            if (IsViewingSavedBill) return;
            if (Bill.SellBillId <= 0) { ShowMessageWarning("ابحث عن فاتورة البيع أولًا"); return; }
            // Only invoice lines are filled to their maximum. Direct-entry lines keep their
            // quantities.
            foreach (var x in Bill.Details.Where(x => x.OriginalQuantity > 0))
                x.ReturnQuantity = x.MaxReturnableQuantity;
            FixReturnBill();
        }));

        private RelayCommand _clearReturnQuantitiesCommand;
        public RelayCommand ClearReturnQuantitiesCommand => _clearReturnQuantitiesCommand ?? (_clearReturnQuantitiesCommand = new RelayCommand(() =>
        {
            if (IsViewingSavedBill) return;
            // ToList takes a snapshot because RemoveOrResetLine removes direct-entry lines from
            // Details.
            foreach (var line in Bill.Details.ToList())
                RemoveOrResetLine(line);
            FixReturnBill();
        }));

        private void AttachDetailWatcher(ReturnSellBillDetailDto line)
        {
            line.PropertyChanged += DetailOnPropertyChanged;
        }

        private void DetailOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Setting ReturnQuantity below raises this handler again. The second pass finds the
            // clamped value in range and ends there.
            if (e.PropertyName != nameof(ReturnSellBillDetailDto.ReturnQuantity)) return;
            if (!(sender is ReturnSellBillDetailDto line)) return;

            // Negative quantities become 0. Lines with OriginalQuantity 0, which are direct
            // entries, have no upper limit.
            if (line.ReturnQuantity < 0) line.ReturnQuantity = 0;
            else if (line.OriginalQuantity > 0 && line.ReturnQuantity > line.MaxReturnableQuantity)
            {
                ShowMessageWarning($"الكمية المرتجعة أكبر من المسموح - أقصى كمية {line.MaxReturnableQuantity}");
                line.ReturnQuantity = line.MaxReturnableQuantity;
                SystemSounds.Hand.Play();
            }
            FixReturnBill();
        }

        #endregion

        #region Fix / totals

        private void FixReturnBill()
        {
            // With no branch loaded, tax is treated as enabled.
            bool taxEnabled = branches?.enableVat ?? true;

            var computed = new List<(ReturnSellBillDetailDto itm, bool taxed, double lineDiscount, double gross)>();
            double grossTotal = 0;

            foreach (var itm in Bill.Details)
            {
                // Lines with nothing to return are zeroed, so they carry no stale totals and get
                // no share of the bill discount.
                if (itm.ReturnQuantity <= 0)
                {
                    itm.Discount = 0; itm.Tax = 0; itm.SubTotal = 0;
                    itm.priceNoTaxTotal = 0; itm.priceAfterDiscount = 0; itm.ItemProfit = 0;
                    continue;
                }

                bool taxed = itm.IsSellTaxApplied && taxEnabled;
                var (lineDiscount, gross) = CalcLineBeforeBillDiscount(itm, taxed);
                computed.Add((itm, taxed, lineDiscount, gross));
                grossTotal += gross;
            }

            // GrossTotal is rounded before shares are worked out, so the shares add up to the
            // displayed total.
            grossTotal = Math.Round(grossTotal, 2);
            GrossTotal = grossTotal;

            double discountValue = grossTotal > 0 ? GetReturnDiscountValue(grossTotal) : 0;
            // A discount larger than the return gross is refused. The mode is reset to none and
            // the return is computed with no bill discount.
            if (discountValue > grossTotal && grossTotal > 0)
            {
                ShowMessageWarning("الخصم أكبر من إجمالي المرتجع");
                ResetDiscountState();
                discountValue = 0;
            }

            double allocated = 0, accTax = 0, accDiscount = 0, accTotal = 0;
            for (int i = 0; i < computed.Count; i++)
            {
                var c = computed[i];
                double share = 0;
                if (discountValue > 0)
                {
                    // The last line takes the remainder, so the rounded shares always add up to
                    // exactly discountValue. Example: grosses 33.33, 33.33 and 33.34 with a
                    // discount of 10 give 3.33, 3.33, and then 10 − 6.66 = 3.34 for the last line.
                    share = (i == computed.Count - 1)
                        ? Math.Round(discountValue - allocated, 2)
                        : Math.Round(discountValue * c.gross / grossTotal, 2);
                    allocated += share;
                }

                ApplyBillDiscount(c.itm, c.taxed, c.lineDiscount, c.gross, share);
                accTax += c.itm.Tax;
                accDiscount += c.itm.Discount;
                accTotal += c.itm.SubTotal;
            }

            Bill.Total = Math.Round(accTotal, 2);
            Bill.Tax = Math.Round(accTax, 2);
            // TotalBeforTax is taken from the already rounded Total and Tax, so the displayed
            // figures stay consistent.
            Bill.TotalBeforTax = Math.Round(Bill.Total - Bill.Tax, 2);
            Bill.Discount = Math.Round(accDiscount, 2);
            AppliedDiscount = discountValue;
            SyncDiscountInputs(discountValue, grossTotal);

            CountItems = Bill.Details.Count(x => x.ReturnQuantity > 0);
            CountQuantity = Bill.Details.Sum(x => x.ReturnQuantity);
            IsValidReturnBill = !IsViewingSavedBill && CountItems > 0;
        }

        private (double lineDiscount, double gross) CalcLineBeforeBillDiscount(ReturnSellBillDetailDto itm, bool taxed)
        {
            double lineDiscount = 0;
            if (itm.OriginalQuantity > 0 && itm.OriginalLineDiscount > 0)
                lineDiscount = Math.Round(itm.OriginalLineDiscount * (itm.ReturnQuantity / itm.OriginalQuantity), 3);

            // Dividing by 115 and multiplying by 100 removes the 1.15 factor from a tax-inclusive
            // price. Example: a display price of 115 gives PriceNoTax 100.
            itm.PriceNoTax = taxed && itm.IsSellTaxIncluded
                ? Math.Round((itm.ItemDisplayPrice * 100) / 115, 3)
                : itm.ItemDisplayPrice;

            itm.priceNoTaxTotal = Math.Round(itm.ReturnQuantity * itm.PriceNoTax, 3);
            itm.PriceWithTax = itm.priceNoTaxTotal;

            double gross;
            if (taxed && itm.IsSellTaxIncluded && lineDiscount == 0)
            {
                // With tax included and no line discount, gross is taken straight from the display
                // price. This keeps it at exactly price × quantity instead of going through the
                // 3-decimal PriceNoTax and multiplying back by 1.15.
                gross = itm.ItemDisplayPrice * itm.ReturnQuantity;
            }
            else
            {
                double afterLineDiscount = itm.priceNoTaxTotal - lineDiscount;
                gross = taxed ? afterLineDiscount * 1.15 : afterLineDiscount;
            }

            return (lineDiscount, Math.Round(gross, 2));
        }

        private void ApplyBillDiscount(ReturnSellBillDetailDto itm, bool taxed, double lineDiscount, double gross, double billDiscountShare)
        {
            double afterDiscount = Math.Round(gross - billDiscountShare, 2);
            // Splits the discounted line total back into net and tax. Example: afterDiscount 115
            // gives a net of 100 and a tax of 15, and when untaxed the whole amount is net.
            double netNoTax = taxed ? afterDiscount / 1.15 : afterDiscount;

            itm.priceAfterDiscount = Math.Round(netNoTax, 3);
            itm.Tax = taxed ? Math.Round(afterDiscount - netNoTax, 3) : 0;
            itm.Discount = Math.Round(lineDiscount + billDiscountShare, 2);
            itm.SubTotal = afterDiscount;
            // الربح = سعر الصنف بعد الخصم (قبل الضريبة) − تكلفة الصنف × كمية المرتجع
            itm.ItemProfit = Math.Round(itm.priceAfterDiscount - (itm.ItemCoast * itm.ReturnQuantity), 2);
        }

        #endregion

        #region Discount

        private enum DiscountMode { None, Percent, Value }
        private DiscountMode _discountMode = DiscountMode.None;
        private double _discountPercent;
        private double _discountValue;
        private bool _isSyncingDiscount;

        private double _grossTotal;
        public double GrossTotal
        {
            get => _grossTotal;
            private set { if (_grossTotal == value) return; _grossTotal = value; RaisePropertyChanged(nameof(GrossTotal)); }
        }

        private double _appliedDiscount;
        public double AppliedDiscount
        {
            get => _appliedDiscount;
            private set { if (_appliedDiscount == value) return; _appliedDiscount = value; RaisePropertyChanged(nameof(AppliedDiscount)); }
        }

        private double _originalDiscountPercent;
        public double OriginalDiscountPercent
        {
            get => _originalDiscountPercent;
            private set { if (_originalDiscountPercent == value) return; _originalDiscountPercent = value; RaisePropertyChanged(nameof(OriginalDiscountPercent)); RaisePropertyChanged(nameof(HasOriginalDiscount)); }
        }
        public bool HasOriginalDiscount => OriginalDiscountPercent > 0;

        private string _discountPercentInput = "";
        public string DiscountPercentInput
        {
            get => _discountPercentInput;
            set
            {
                if (_discountPercentInput == value) return;
                _discountPercentInput = value;
                RaisePropertyChanged(nameof(DiscountPercentInput));
                // While _isSyncingDiscount is set, the text is only stored. Without this guard,
                // SyncDiscountInputs writing this field from FixReturnBill would switch the mode
                // and start another recalculation.
                if (_isSyncingDiscount || IsViewingSavedBill) return;
                _discountMode = DiscountMode.Percent;
                // The percent is clamped to 0–100, and unparseable text counts as 0.
                _discountPercent = Math.Min(Math.Max(ParseNum(value), 0), 100);
                FixReturnBill();
            }
        }

        private string _discountValueInput = "";
        public string DiscountValueInput
        {
            get => _discountValueInput;
            set
            {
                if (_discountValueInput == value) return;
                _discountValueInput = value;
                RaisePropertyChanged(nameof(DiscountValueInput));
                // Guarded for the same reason as DiscountPercentInput. Over-large values are only
                // floored at 0 here, and FixReturnBill rejects a value above the gross total.
                if (_isSyncingDiscount || IsViewingSavedBill) return;
                _discountMode = DiscountMode.Value;
                _discountValue = Math.Max(ParseNum(value), 0);
                FixReturnBill();
            }
        }

        private RelayCommand _clearDiscountCommand;
        public RelayCommand ClearDiscountCommand => _clearDiscountCommand ?? (_clearDiscountCommand = new RelayCommand(() =>
        {
            if (IsViewingSavedBill) return;
            ResetDiscountState();
            FixReturnBill();
        }));

        private RelayCommand _restoreOriginalDiscountCommand;
        public RelayCommand RestoreOriginalDiscountCommand => _restoreOriginalDiscountCommand ?? (_restoreOriginalDiscountCommand = new RelayCommand(() =>
        {
            if (IsViewingSavedBill || OriginalDiscountPercent <= 0) return;
            ResetDiscountState();
            _discountMode = DiscountMode.Percent;
            _discountPercent = Math.Min(OriginalDiscountPercent, 100);
            FixReturnBill();
            FillDiscountInputs();
        }));

        private double GetReturnDiscountValue(double gross)
        {
            switch (_discountMode)
            {
                // Example: a gross of 200 at 10 percent gives 20.
                case DiscountMode.Percent: return Math.Round(gross * _discountPercent / 100.0, 2);
                case DiscountMode.Value: return Math.Round(_discountValue, 2);
                default: return 0;
            }
        }

        /// <summary>
        /// Only the field the user did not type into is rewritten, so the field being edited keeps
        /// its text. Example: in Value mode, 25 on a gross of 200 shows a percent of 12.5.
        /// </summary>
        private void SyncDiscountInputs(double discountValue, double gross)
        {
            _isSyncingDiscount = true;
            try
            {
                if (_discountMode == DiscountMode.Percent)
                    DiscountValueInput = Fmt(discountValue);
                else if (_discountMode == DiscountMode.Value)
                    DiscountPercentInput = gross > 0 && discountValue > 0 ? Fmt(discountValue / gross * 100) : "";
            }
            finally { _isSyncingDiscount = false; }
        }

        private void FillDiscountInputs()
        {
            _isSyncingDiscount = true;
            try
            {
                switch (_discountMode)
                {
                    case DiscountMode.Percent:
                        DiscountPercentInput = Fmt(_discountPercent);
                        DiscountValueInput = Fmt(AppliedDiscount);
                        break;
                    case DiscountMode.Value:
                        DiscountValueInput = Fmt(_discountValue);
                        DiscountPercentInput = GrossTotal > 0 && _discountValue > 0 ? Fmt(_discountValue / GrossTotal * 100) : "";
                        break;
                    default:
                        DiscountPercentInput = ""; DiscountValueInput = "";
                        break;
                }
            }
            finally { _isSyncingDiscount = false; }
        }

        private void ResetDiscountState()
        {
            _discountMode = DiscountMode.None;
            _discountPercent = 0;
            _discountValue = 0;
            _isSyncingDiscount = true;
            try { DiscountPercentInput = ""; DiscountValueInput = ""; }
            finally { _isSyncingDiscount = false; }
        }

        private static double ParseNum(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // The Arabic decimal sign and the comma become '.', and Arabic-Indic digits become
            // ASCII digits, before an invariant-culture parse. Text that still fails to parse
            // gives 0.
            text = text.Trim().Replace('٫', '.').Replace(',', '.')
                       .Replace('٠', '0').Replace('١', '1').Replace('٢', '2').Replace('٣', '3').Replace('٤', '4')
                       .Replace('٥', '5').Replace('٦', '6').Replace('٧', '7').Replace('٨', '8').Replace('٩', '9');
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        /// <summary>
        /// Values of zero or less show as an empty box. Otherwise at most two decimals are shown,
        /// for example 20 shows as "20" and 12.5 as "12.5".
        /// </summary>
        private static string Fmt(double v) => v <= 0 ? "" : Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        #endregion

        #region Save / Print

        private bool _isSaving;

        private RelayCommand _saveReturnBillCommand;
        public RelayCommand SaveReturnBillCommand => _saveReturnBillCommand ?? (_saveReturnBillCommand = new RelayCommand(async () =>
        {
            await SaveReturnBillCore(print: false);
        }, () => !IsViewingSavedBill && Bill != null && Bill.Details.Any(x => x.ReturnQuantity > 0)));

        private RelayCommand _printReturnBillCommand;
        public RelayCommand PrintReturnBillCommand => _printReturnBillCommand ?? (_printReturnBillCommand = new RelayCommand(async () =>
        {
            if (IsViewingSavedBill)
            {
                SendPrint(Bill);
                return;
            }
            await SaveReturnBillCore(print: true);
        }, () => Bill != null && (IsViewingSavedBill ? Bill.Id > 0 : Bill.Details.Any(x => x.ReturnQuantity > 0))));

        private const int DefaultRefundMethod = (int)PayMethods.Cash;

        private List<EnumItem> _paymentTypes;
        public List<EnumItem> PaymentTypes
        {
            get => _paymentTypes;
            set { if (_paymentTypes == value) return; _paymentTypes = value; RaisePropertyChanged(nameof(PaymentTypes)); }
        }

        private int _selectedPaymentTypeId = (int)PayMethods.Cash;
        public int SelectedPaymentTypeId
        {
            get => _selectedPaymentTypeId;
            set { if (_selectedPaymentTypeId == value) return; _selectedPaymentTypeId = value; RaisePropertyChanged(nameof(SelectedPaymentTypeId)); }
        }

        /// <summary>
        /// Returns the Display attribute Name of the enum member, or the member name when there is
        /// none.
        /// </summary>
        private static string GetPayMethodAr(int id)
        {
            var e = (PayMethods)id;
            return typeof(PayMethods).GetMember(e.ToString()).FirstOrDefault()?
                .GetCustomAttribute<DisplayAttribute>(false)?.Name ?? e.ToString();
        }

        /// <summary>
        /// An empty or unknown name falls back to Cash, matched without regard to case.
        /// </summary>
        private static int PayMethodToId(string payMethod)
        {
            return string.IsNullOrWhiteSpace(payMethod) || !Enum.TryParse(payMethod.Trim(), true, out PayMethods pm)
                ? DefaultRefundMethod : (int)pm;
        }

        private async Task SaveReturnBillCore(bool print)
        {
            // _isSaving stops a second save while one is running. Setting IsValidReturnBill to
            // false also disables the save and print commands through RaiseCommandsState.
            if (_isSaving || IsViewingSavedBill) return;
            if (!Bill.Details.Any(x => x.ReturnQuantity > 0)) { ShowMessageWarning("لا توجد أصناف لإرجاعها"); return; }

            if (SelectedPaymentTypeId <= 0)
            {
                ShowMessageWarning("اختر طريقة الاسترداد");
                return;
            }

            _isSaving = true;
            IsValidReturnBill = false;
            try
            {
                // Approval is checked again at save time, and permissions are reloaded inside, so
                // changes made since the screen loaded still apply.
                var approval = await EnsureReturnApprovalAsync();
                if (!approval.Approved) return;

                Bill.EmpId = CurrentUserId;
                Bill.EmpName = CurrentUserName;
                Bill.BillDate = DateTime.Now;
                Bill.ShiftSessionId = await GetActiveShiftIdAsync();

                // The pay method is stored as the enum name, and PayMethodToId parses it back when
                // a saved bill is opened.
                Bill.PayMethodId = ((PayMethods)SelectedPaymentTypeId).ToString();
                Bill.PayMethodAr = GetPayMethodAr(SelectedPaymentTypeId);

                long returnBillId = await _returnSellBillRepository.SaveReturnSellBillAsync(Bill, CurrentUserId);
                // An id of 0 or less counts as a failed save. The bill stays on screen unchanged.
                if (returnBillId <= 0)
                {
                    ShowMessageWarning("تعذّر حفظ فاتورة المرتجع");
                    return;
                }

                Bill.Id = returnBillId;
                ReturnSellBillDto saved = null;
                // The bill is read back to get the return number assigned on save. If that read
                // fails, the number falls back to the one already on Bill.
                try { saved = await _returnSellBillRepository.GetReturnBillByIdAsync(returnBillId); } catch { }
                long billNo = saved?.ReturnBillNumber ?? Bill.ReturnBillNumber;

                ShowMessageSuccess(approval.ApproverId.HasValue
                    ? $"تم حفظ فاتورة المرتجع رقم {billNo} بموافقة {approval.ApproverName}"
                    : $"تم حفظ فاتورة المرتجع رقم {billNo} بنجاح");

                if (print) SendPrint(saved ?? Bill);

                await RefreshReturnBillsAsync();
                // After a successful save a blank bill is started. The finally block then works
                // out IsValidReturnBill on that blank bill.
                NewReturnBillCommand.Execute(null);
            }
            catch (Exception ex)
            {
                ShowMessageWarning(ex.Message);
            }
            finally
            {
                _isSaving = false;
                IsValidReturnBill = !IsViewingSavedBill && Bill.Details.Any(x => x.ReturnQuantity > 0);
            }
        }

        private void SendPrint(ReturnSellBillDto bill)
        {
            Messenger.Default.Send(new PrintReturnBillPayload
            {
                Branch = branches,
                ReturnBill = bill,
                IsPrintA4 = IsPrintA4
            }, "PrintOutReturnBill");
        }

        #endregion

        #region Bill / counters

        private List<Customers> _clients;
        private List<Employees> _employee;
        private Branches _branches;
        private ReturnSellBillDto _bill = new ReturnSellBillDto();

        public ReturnSellBillDto Bill
        {
            get => _bill;
            // The save and print CanExecute checks read Bill, so they are refreshed on every new
            // bill.
            set { if (_bill == value) return; _bill = value; RaisePropertyChanged(nameof(Bill)); RaiseCommandsState(); }
        }

        private double _originalInvoiceTotal;
        public double OriginalInvoiceTotal
        {
            get => _originalInvoiceTotal;
            set { if (_originalInvoiceTotal == value) return; _originalInvoiceTotal = value; RaisePropertyChanged(nameof(OriginalInvoiceTotal)); }
        }

        private long _searchBillNumber;
        public long SearchBillNumber
        {
            get => _searchBillNumber;
            set { if (_searchBillNumber == value) return; _searchBillNumber = value; RaisePropertyChanged(nameof(SearchBillNumber)); }
        }

        private bool _isViewingSavedBill;
        public bool IsViewingSavedBill
        {
            get => _isViewingSavedBill;
            set
            {
                if (_isViewingSavedBill == value) return;
                _isViewingSavedBill = value;
                RaisePropertyChanged(nameof(IsViewingSavedBill));
                RaisePropertyChanged(nameof(CanEdit));
                RaiseCommandsState();
            }
        }
        public bool CanEdit => !IsViewingSavedBill;

        private bool _isPrintA4;
        public bool IsPrintA4
        {
            get => _isPrintA4;
            set { if (_isPrintA4 == value) return; _isPrintA4 = value; RaisePropertyChanged(nameof(IsPrintA4)); }
        }

        public List<Customers> Clients
        {
            get => _clients;
            set { if (_clients == value) return; _clients = value; RaisePropertyChanged(nameof(Clients)); }
        }
        public List<Employees> Employee
        {
            get => _employee;
            set { if (_employee == value) return; _employee = value; RaisePropertyChanged(nameof(Employee)); }
        }
        public Branches branches
        {
            get => _branches;
            set { if (_branches == value) return; _branches = value; RaisePropertyChanged(nameof(branches)); }
        }

        private int _countItems;
        public int CountItems { get => _countItems; set { if (_countItems == value) return; _countItems = value; RaisePropertyChanged(nameof(CountItems)); } }

        private double _countQuantity;
        public double CountQuantity { get => _countQuantity; set { if (_countQuantity == value) return; _countQuantity = value; RaisePropertyChanged(nameof(CountQuantity)); } }

        private bool _isValidReturnBill;
        public bool IsValidReturnBill
        {
            get => _isValidReturnBill;
            set { if (_isValidReturnBill == value) return; _isValidReturnBill = value; RaisePropertyChanged(nameof(IsValidReturnBill)); RaiseCommandsState(); }
        }

        private void RaiseCommandsState()
        {
            _saveReturnBillCommand?.RaiseCanExecuteChanged();
            _printReturnBillCommand?.RaiseCanExecuteChanged();
        }

        #endregion

        #region Helpers

        public void PalySucssesAlarm_Sound()
        {
            // The sound is played through the application dispatcher, so it works no matter which
            // thread calls this.
            System.Windows.Application.Current.Dispatcher.Invoke(() => { SystemSounds.Asterisk.Play(); });
        }

        private async Task<long?> GetActiveShiftIdAsync()
        {
            if (CurrentUserId <= 0 || _shiftSessionRepository == null) return null;
            try { return (await _shiftSessionRepository.GetActiveShiftForEmployeeAsync(CurrentUserId))?.Id; }
            catch { return null; }
        }

        public async Task<SyteLix.Data.Dto.CustomersDto> GetCustomerInfoForPrintAsync(long? customerId)
        {
            // A null or non-positive id, a missing customer, or any error returns null.
            if (!customerId.HasValue || customerId.Value <= 0) return null;
            try
            {
                var c = await _customerRepository.GetById(customerId);
                if (c == null) return null;
                return new SyteLix.Data.Dto.CustomersDto
                {
                    Id = c.Id,
                    CustomerName = c.CustomerName,
                    TaxNumber = c.TaxNumber,
                    Phone = c.Phone,
                    Email = c.Email,
                    Address = c.Address,
                    BuildingNo = c.BuildingNo,
                    StreetName = c.StreetName,
                    Neighborhood = c.Neighborhood,
                    City = c.City,
                    Country = c.Country,
                    PostalCode = c.PostalCode,
                    AdditionalNo = c.AdditionalNo
                };
            }
            catch { return null; }
        }

        private void ShowMessage(string msg) => Messenger.Default.Send(msg, "ShowMessage");
        private void ShowMessageWarning(string msg) => Messenger.Default.Send(msg, "ShowMessageWarning");
        private void ShowMessageSuccess(string msg) => Messenger.Default.Send(msg, "ShowMessageSuccess");

        #endregion

        #region Permissions

        private const string SupervisorKey = "Supervisor";
        private const string ReturnWithApprovalKey = "ReturnWithApproval";

        private bool _requiresSupervisorApproval;
        public bool RequiresSupervisorApproval
        {
            get => _requiresSupervisorApproval;
            private set { if (_requiresSupervisorApproval == value) return; _requiresSupervisorApproval = value; RaisePropertyChanged(nameof(RequiresSupervisorApproval)); }
        }

        private async Task LoadReturnPermissionsAsync()
        {
            // A user named "admin", in any letter case, never needs approval.
            if (IsAdmin(SessionService.CurrentUser?.UserName)) { RequiresSupervisorApproval = false; return; }
            HashSet<string> keys;
            try { keys = CurrentUserId > 0 ? await _permissionRepository.GetAllowedPermissionKeysAsync(CurrentUserId) ?? new HashSet<string>() : new HashSet<string>(); }
            catch { RequiresSupervisorApproval = true; return; }
            // Approval is needed only when the user holds ReturnWithApproval and does not hold
            // Supervisor. With no user id the key set is empty, so no approval is needed.
            RequiresSupervisorApproval = keys.Contains(ReturnWithApprovalKey) && !keys.Contains(SupervisorKey);
        }

        private async Task<(bool Approved, long? ApproverId, string ApproverName)> EnsureReturnApprovalAsync()
        {
            await LoadReturnPermissionsAsync();
            if (!RequiresSupervisorApproval) return (true, null, null);

            var summary = new SyteLix.Wpf.Views.Common.ReturnApprovalSummary
            {
                ReturnType = Bill.SellBillId > 0 ? $"من فاتورة بيع رقم {Bill.BillNumber}" : "إدخال مباشر (بدون فاتورة)",
                ItemsCount = CountItems,
                Quantity = CountQuantity,
                Discount = Bill.Discount,
                Total = Bill.Total,
                RefundMethod = GetPayMethodAr(SelectedPaymentTypeId)
            };

            var request = new SyteLix.Wpf.Views.Common.ApprovalRequest
            {
                Title = "اعتماد مرتجع مبيعات",
                Rows =
                {
                    new("نوع المرتجع", summary.ReturnType ?? ""),
                    new("عدد الأصناف", summary.ItemsCount.ToString()),
                    new("الكمية", summary.Quantity.ToString("0.##")),
                    new("الخصم", summary.Discount.ToString("N2")),
                    new("طريقة الاسترداد", summary.RefundMethod ?? "")
                },
                TotalLabel = "قيمة المرتجع",
                Total = summary.Total
            };
            var win = new SyteLix.Wpf.Views.Common.ManagerApprovalWindow(request, VerifyApproverAsync)
            {
                Owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
            };
            if (win.ShowDialog() == true)
                return (true, win.ApproverId, win.ApproverName);

            ShowMessageWarning("لم يُحفظ المرتجع: لم تتم موافقة المشرف");
            return (false, null, null);
        }

        private async Task<SyteLix.Wpf.Views.Common.ApproverCheckResult> VerifyApproverAsync(string password)
        {
            var all = await _employeeRepository.GetAllAsync() ?? new List<Employees>();
            // The current user is left out of the matches, so nobody approves their own return.
            // The first matching supervisor is returned.
            var matches = all
                .Where(e => e.Id != CurrentUserId)
                .Where(e => PasswordMatches(e, password))
                .ToList();

            if (matches.Count == 0)
                return SyteLix.Wpf.Views.Common.ApproverCheckResult.Fail("كلمة السر غير صحيحة");

            foreach (var emp in matches)
            {
                // A match counts as supervisor if its user name is admin or it holds the
                // Supervisor key. GetKeysAsync returns an empty set on failure, so that match does
                // not count.
                bool isSup = IsAdmin(emp.UserName) || (await GetKeysAsync(emp.Id)).Contains(SupervisorKey);
                if (isSup)
                    return SyteLix.Wpf.Views.Common.ApproverCheckResult.Ok(
                        emp.Id,
                        string.IsNullOrWhiteSpace(emp.EmpName) ? emp.UserName : emp.EmpName);
            }
            return SyteLix.Wpf.Views.Common.ApproverCheckResult.Fail("كلمة السر لا تخص مشرفًا");
        }

        private static bool PasswordMatches(Employees emp, string password)
        {
            return !string.IsNullOrEmpty(emp.Password) && emp.Password == password;
        }

        private static bool IsAdmin(string userName)
        {
            return string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<HashSet<string>> GetKeysAsync(long userId)
        {
            // Ids of 0 or less and lookup errors both give an empty key set.
            if (userId <= 0) return new HashSet<string>();
            try { return await _permissionRepository.GetAllowedPermissionKeysAsync(userId) ?? new HashSet<string>(); }
            catch { return new HashSet<string>(); }
        }

        #endregion
    }
}
