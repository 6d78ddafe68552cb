/*
 * Runs the purchase-bill screen: it holds one bill, rebuilds each line's amounts and the bill
 * totals after every change, and saves or suspends the bill through the bill repository.
 * LoadDataAsync fills the lookup lists (payment methods, suppliers, active items, branch,
 * employees, bill numbers) and then starts an empty bill. Lines arrive by barcode, from the inline
 * item search or from the item popup, and each add, removal or payment change goes through
 * FixBill, which also broadcasts "BuyBillDetailsEdit". The item and supplier popups use this same
 * instance as their DataContext, so popup state lives in these fields. Until LoadDataAsync has
 * run, branches is null, so FixBill treats VAT as off and new bills get branch id 0.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.Configuration;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Views.BuyBill;
using SyteLix.Wpf.Views.SalesModules;
using System.Collections.ObjectModel;
using System.Media;
using System.Windows;

namespace SyteLix.Wpf.ViewModel
{
    public class BuyBillModuleVM : ViewModelBase
    {
        private readonly IStockItemRepository _stockItemRepository;
        private readonly ISetupRepository _setupRepository;
        private readonly IEmployeeRepository _employeeRepository;
        private readonly IBuyBillRepository _buyBillRepository;
        private readonly IBranchRepository _branchRepository;
        private readonly StoreProxy _storeProxy;
        /// <summary>
        /// Payment-method id that marks a bill as credit. SelectedPaymentTypeId, IsCredit and the
        /// save checks all compare against it.
        /// </summary>
        private const int CreditPayType = 2;
        /// <summary>
        /// VAT fraction used both to strip tax from tax-inclusive prices and to add tax to
        /// discounted line amounts.
        /// </summary>
        private const double VatRate = 0.15;

        public BuyBillModuleVM(
            IStockItemRepository stockItemRepository,
            ISetupRepository setupRepository,
            IEmployeeRepository employeeRepository,
            IBuyBillRepository buyBillRepository,
            IBranchRepository branchRepository,
            StoreProxy storeProxy)
        {
            // Each repository is required. A null one fails here in the constructor rather than
            // later inside a command.
            _stockItemRepository = stockItemRepository ?? throw new ArgumentNullException(nameof(stockItemRepository));
            _setupRepository = setupRepository ?? throw new ArgumentNullException(nameof(setupRepository));
            _employeeRepository = employeeRepository ?? throw new ArgumentNullException(nameof(employeeRepository));
            _buyBillRepository = buyBillRepository ?? throw new ArgumentNullException(nameof(buyBillRepository));
            _branchRepository = branchRepository ?? throw new ArgumentNullException(nameof(branchRepository));

            InitTimer();

            // Any bool sent with this token recomputes the bill. The payload is ignored.
            MessengerInstance.Register<bool>(this, "FixBuyBillDetails", _ => FixBill());

            _storeProxy = storeProxy;
        }

        /// <summary>
        /// Falls back to 0 when no user is signed in, so new bills then carry employee id 0.
        /// </summary>
        public long CurrentUserId => SessionService.CurrentUser?.Id ?? 0;

        /// <summary>
        /// Prefers the full name, then the user name, then an empty string.
        /// </summary>
        public string CurrentUserName => SessionService.CurrentUser?.FullName ?? SessionService.CurrentUser?.UserName ?? "";

        /// <summary>
        /// Starts a one-second UI-thread timer whose only job is to make the bound date and time
        /// labels re-read DateTime.Now.
        /// </summary>
        private void InitTimer()
        {
            _timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _timer.Tick += (s, e) =>
            {
                RaisePropertyChanged(nameof(CurrentDate));
                RaisePropertyChanged(nameof(CurrentTime));
            };

            _timer.Start();
        }
        /// <summary>
        /// Order matters: NewBillCommand runs last because it reads branches and the current user
        /// to stamp the new bill. If any await throws, the remaining steps, including the new bill,
        /// are skipped and only a warning is shown.
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                PaymentTypes = EnumHelper.ToList<PayMethods>();
                await ReloadSuppliersAsync();
                itemDtos = await _stockItemRepository.GetAllActiveAsync();
                // Replaces the collection instance. FilterItemsForSearch later clears and refills
                // whatever instance is current.
                FilteredItemDtos = new ObservableCollection<ItemDto>(itemDtos);
                branches = await _branchRepository.GetBranchAsync();
                Employee = await _employeeRepository.GetAllAsync();
                purchaseBills = await _buyBillRepository.GetPurchaseBillNumbersAsync();
                NewBillCommand.Execute(null);
            }
            catch (Exception ex)
            {
                ShowMessageWarning(ex.Message);
            }
        }

        /// <summary>
        /// Inserts a placeholder with Id 0 at the top so a supplier picker can show "no supplier".
        /// SearchSuppliers filters out Id 0 so the placeholder never appears as a search hit.
        /// </summary>
        private async Task ReloadSuppliersAsync()
        {
            var list = (await _setupRepository.GetSuppliers())?.ToList() ?? new List<Suppliers>();
            list.Insert(0, new Suppliers { Id = 0, SupplierName = "- مورد -" });
            Suppliers = list;
        }
        /// <summary>
        /// Starts a fresh bill stamped with the current user, the loaded branch and payment method
        /// id 1. The Bill setter then refreshes the payment-state properties. Counters are reset
        /// here because FixBill is not called for the empty bill.
        /// </summary>
        public RelayCommand NewBillCommand => _newBillCommand ??= new RelayCommand(() =>
        {
            CountItems = 0;
            CountQuantity = 0;

            Bill = new BuyBillDto
            {
                BillDate = DateTime.Now,
                EmpId = CurrentUserId,
                EmpName = CurrentUserName,
                BranchId = branches?.Id ?? 0,
                BranchName = branches?.BranchName,
                PayMethodId = IdToPayMethod(1),
            };

            MessengerInstance.Send(true, "BuyBillDetailsEdit");
        });
        /// <summary>
        /// The async lambda runs as fire-and-forget. LoadDataAsync catches its own exceptions, so
        /// failures surface as warnings.
        /// </summary>
        public RelayCommand RefreshCommand => _refreshCommand ??= new RelayCommand(async () =>
        {
            await LoadDataAsync();
        });
        /// <summary>
        /// This is an async void method because it is called from UI handlers. Exceptions from the
        /// lookup are caught here and shown as a warning.
        /// </summary>
        public async void ReadItemByBarcode(string barcode)
        {
            // An empty scan adds nothing but still recomputes and re-broadcasts the bill.
            if (string.IsNullOrEmpty(barcode))
            {
                FixBill();
                return;
            }

            try
            {
                // The barcode is trimmed for the lookup but stored untrimmed on the line by
                // FillDetailFromItem.
                var itemDto = await _stockItemRepository.GetItemPackageByCodeAsync(barcode.Trim(), false);

                if (itemDto == null)
                {
                    ShowMessageWarning("الصنف غير موجود");
                    SystemSounds.Hand.Play();
                    return;
                }

                // Each scan appends a new line, even when the same item is already on the bill.
                // Lines are not merged.
                var newDetail = new BuyBillDetailDto();
                FillDetailFromItem(newDetail, itemDto, barcode);

                Bill.BuyBillDetailDtos.Add(newDetail);
                FixBill();
            }
            catch (Exception ex)
            {
                ShowMessageWarning(ex.Message);
            }
        }

        /// <summary>
        /// Called from the popup's add command. Does nothing until the popup search has selected an
        /// item.
        /// </summary>
        public void AddItemTobill()
        {
            if (SelectedItemPackageToAdd == null)
                return;

            AddItemDtoToBill(SelectedItemPackageToAdd);
        }

        private void AddItemDtoToBill(ItemDto item)
        {
            if (item == null)
                return;

            var newDetail = new BuyBillDetailDto();
            // Items without a barcode are recorded on the line under their item code.
            FillDetailFromItem(newDetail, item, item.Barcode ?? item.ItemCode);

            Bill.BuyBillDetailDtos.Add(newDetail);
            FixBill();
        }

        /// <summary>
        /// Copies the item's display buy price into the display, average and last-buy price fields.
        /// Only QuantityStr is set to "1". The numeric Quantity is filled from it by the next
        /// FixBill parse.
        /// </summary>
        private void FillDetailFromItem(BuyBillDetailDto dt, ItemDto item, string barcode)
        {
            dt.ItemId = item.ItemId;
            dt.ItemName = item.ItemName;
            dt.Barcode = barcode;
            dt.IsBuyTaxApplied = item.IsBuyTaxApplied;
            dt.IsBuyTaxIncluded = item.IsBuyTaxIncluded;
            dt.ItemDisplayPrice = item.DisplayBuyPrice;
            dt.AvgBuyPrice = item.DisplayBuyPrice;
            dt.LastBuyPrice = item.DisplayBuyPrice;
            dt.CurrentQuantity = item.CurrentQuantity;
            dt.QuantityStr = "1";
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the line is removed and all totals are recomputed.
        /// </summary>
        public void DeleteSelectedItem(BuyBillDetailDto e)
        {
            if (e == null)
                return;

            Bill.BuyBillDetailDtos.Remove(e);
            FixBill();
        }
        /// <summary>
        /// Resets the popup state before opening it. The keyword backing field is written directly
        /// so the setter's search does not run on an empty string. ShowDialog blocks until the
        /// popup closes, and only then is the detail-edit message sent.
        /// </summary>
        public RelayCommand<Window> SearchItemsCommand => _searchItemsCommand ??= new RelayCommand<Window>((Window owner) =>
        {
            _popupItemSearchKeyword = string.Empty;
            RaisePropertyChanged(nameof(PopupItemSearchKeyword));
            ItemPackagesSearchResult = null;
            SelectedItemPackageToAdd = null;
            IsItemSearchOpen = false;

            var popup = new SearchItems
            {
                DataContext = this,
                Owner = owner ?? System.Windows.Application.Current.MainWindow
            };

            popup.ShowDialog();
            MessengerInstance.Send(true, "BuyBillDetailsEdit");
        });

        /// <summary>
        /// Every change to the keyword re-runs the popup search immediately.
        /// </summary>
        public string PopupItemSearchKeyword
        {
            get => _popupItemSearchKeyword;
            set
            {
                if (_popupItemSearchKeyword == value)
                    return;

                _popupItemSearchKeyword = value;
                RaisePropertyChanged(nameof(PopupItemSearchKeyword));
                SearchPopupItems(value);
            }
        }

        public List<ItemDto> ItemPackagesSearchResult
        {
            get => _itemPackagesSearchResult;
            set
            {
                if (_itemPackagesSearchResult == value)
                    return;

                _itemPackagesSearchResult = value;
                RaisePropertyChanged(nameof(ItemPackagesSearchResult));
            }
        }

        /// <summary>
        /// Matches the keyword case-insensitively against name, barcode or item code and keeps at
        /// most 200 hits. The first hit is preselected so Enter can add it straight away. For
        /// example, "abc" matches an item coded "XABC1".
        /// </summary>
        private void SearchPopupItems(string keyword)
        {
            keyword = keyword?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(keyword) || itemDtos == null)
            {
                ItemPackagesSearchResult = null;
                SelectedItemPackageToAdd = null;
                return;
            }

            ItemPackagesSearchResult = itemDtos
                .Where(x =>
                    (x.ItemName?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.Barcode?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.ItemCode?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false))
                .Take(200)
                .ToList();

            SelectedItemPackageToAdd = ItemPackagesSearchResult.FirstOrDefault();
        }

        /// <summary>
        /// Moves the highlight down and wraps to the first hit after the last one. With no
        /// selection, or a selection not in the list, IndexOf gives -1, so index 0 is chosen.
        /// </summary>
        public void SelectNextItem()
        {
            if (ItemPackagesSearchResult == null || ItemPackagesSearchResult.Count == 0)
                return;

            int idx = SelectedItemPackageToAdd != null
                ? ItemPackagesSearchResult.IndexOf(SelectedItemPackageToAdd)
                : -1;

            SelectedItemPackageToAdd = idx + 1 < ItemPackagesSearchResult.Count
                ? ItemPackagesSearchResult[idx + 1]
                : ItemPackagesSearchResult.FirstOrDefault();
        }

        /// <summary>
        /// Moves the highlight up without wrapping: at index 0 nothing changes. With no selection
        /// idx starts at 0, so nothing is selected. A selection missing from the list gives -1 - 1
        /// = -2, which is also ignored.
        /// </summary>
        public void SelectPrevItem()
        {
            if (ItemPackagesSearchResult == null || ItemPackagesSearchResult.Count == 0)
                return;

            int idx = SelectedItemPackageToAdd != null
                ? ItemPackagesSearchResult.IndexOf(SelectedItemPackageToAdd)
                : 0;

            if (idx - 1 >= 0)
                SelectedItemPackageToAdd = ItemPackagesSearchResult[idx - 1];
        }
        /// <summary>
        /// The window argument is ignored. CanExecute only needs a highlighted search hit.
        /// </summary>
        public RelayCommand<Window> AddItemWndwCommand => _addItemWndwCommand ??= new RelayCommand<Window>(_ => AddItemTobill(),
               (Window owner) => SelectedItemPackageToAdd != null);
        public RelayCommand<Window> CancelAddItemWndwCommand => _cancelAddItemWndwCommand ??= new RelayCommand<Window>((Window p) =>
        {
            p?.Close();
        });
        /// <summary>
        /// Rebuilds every line and the bill totals from QuantityStr, display price, discount and
        /// VAT settings. Worked example with VAT on and a tax-inclusive price of 115, quantity "2"
        /// and discount 10: PriceNoTax = 115/1.15 = 100, priceNoTaxTotal = 200, priceAfterDiscount
        /// = 190, Tax = 28.5, SubTotal = 218.5. The discount is taken off before tax, so tax is
        /// charged on the discounted amount.
        /// </summary>
        public void FixBill()
        {
            double totalBeforeTax = 0;
            double totalTax = 0;
            double grandTotal = 0;

            // A null branch counts as VAT disabled, so every line's tax becomes 0 and prices are
            // used as entered.
            bool branchVat = branches?.enableVat ?? false;

            foreach (var dt in Bill.BuyBillDetailDtos)
            {
                // If QuantityStr does not parse, for example an empty box while typing, the line
                // keeps its previous Quantity instead of dropping to 0.
                if (double.TryParse(dt.QuantityStr, out double q))
                    dt.Quantity = q;

                bool applyTax = dt.IsBuyTaxApplied && branchVat;

                // Only tax-inclusive prices are divided down. Tax-exclusive prices, or lines
                // without VAT, use the display price unchanged.
                dt.PriceNoTax = applyTax && dt.IsBuyTaxIncluded
                    ? Math.Round(dt.ItemDisplayPrice / (1.0 + VatRate), 4)
                    : dt.ItemDisplayPrice;

                dt.priceNoTaxTotal = Math.Round(dt.Quantity * dt.PriceNoTax, 3);
                dt.priceAfterDiscount = Math.Round(dt.priceNoTaxTotal - dt.Discount, 3);

                dt.Tax = applyTax
                    ? Math.Round(dt.priceAfterDiscount * VatRate, 3)
                    : 0;

                dt.PriceWithTax = Math.Round(dt.priceAfterDiscount + dt.Tax, 3);
                // PriceWithTax and SubTotal hold the same sum, rounded to 3 and 2 decimals
                // respectively. The grand total adds up the 2-decimal SubTotals.
                dt.SubTotal = Math.Round(dt.priceAfterDiscount + dt.Tax, 2);

                totalBeforeTax += dt.priceAfterDiscount;
                totalTax += dt.Tax;
                grandTotal += dt.SubTotal;
            }

            Bill.TotalBeforTax = Math.Round(totalBeforeTax, 2);
            Bill.Tax = Math.Round(totalTax, 2);
            Bill.Total = Math.Round(grandTotal, 2);

            // For non-credit methods the bill is always fully paid. For credit, any paid amount
            // the user entered is kept but capped at the total. For example, a total of 218.5 with
            // 300 entered gives a paid amount of 218.5 and a remaining amount of 0.
            if (!IsCredit)
            {
                Bill.PayedAmount = Bill.Total;
            }
            else if (Bill.PayedAmount > Bill.Total)
            {
                Bill.PayedAmount = Bill.Total;
            }

            Bill.RemainAmount = Math.Round(Bill.Total - Bill.PayedAmount, 2);

            CountItems = Bill.BuyBillDetailDtos.Count;
            CountQuantity = Bill.BuyBillDetailDtos.Sum(x => x.Quantity);

            // A bill counts as valid for saving as soon as it has at least one line. Changing
            // IsValidBill refreshes the Save button.
            IsValidBill = CountItems > 0;
            MessengerInstance.Send(true, "BuyBillDetailsEdit");
        }

        public List<EnumItem> PaymentTypes
        {
            get => _paymentTypes;
            set
            {
                if (_paymentTypes == value) return;

                _paymentTypes = value;
                RaisePropertyChanged(nameof(PaymentTypes));
            }
        }

        /// <summary>
        /// Derived from the bill's stored payment-method string rather than a field, so it follows
        /// whatever Bill is loaded. It returns 0 when there is no bill or the string is not a known
        /// method.
        /// </summary>
        public int SelectedPaymentTypeId
        {
            get => PayMethodToId(Bill?.PayMethodId);
            set
            {
                if (Bill == null) return;
                // Switching to credit clears the paid amount to 0. FixBill then leaves it at 0, so
                // the whole total shows as remaining.
                if (SelectedPaymentTypeId == value) return;

                Bill.PayMethodId = IdToPayMethod(value);

                if (value == CreditPayType)
                {
                    Bill.PayedAmount = 0;
                }
                RaisePaymentState();
                FixBill();
            }
        }

        public bool IsCredit => SelectedPaymentTypeId == CreditPayType;

        /// <summary>
        /// Stores the enum member name when the id is defined and the plain number otherwise.
        /// PayMethodToId reverses this conversion.
        /// </summary>
        private static string IdToPayMethod(int id)
        {
            return Enum.IsDefined(typeof(PayMethods), id)
                ? ((PayMethods)id).ToString()
                : id.ToString();
        }

        private static int PayMethodToId(string payMethod)
        {
            if (string.IsNullOrWhiteSpace(payMethod))
                return 0;

            // The parse ignores case and surrounding spaces. Any string it cannot parse maps to 0,
            // which ValidateBeforeSave rejects.
            if (!Enum.TryParse(payMethod.Trim(), true, out PayMethods pm))
                return 0;

            return (int)pm;
        }

        /// <summary>
        /// The paid amount is editable only for credit bills. For other methods FixBill overwrites
        /// it with the total.
        /// </summary>
        public bool IsPaidReadOnly => !IsCredit;

        /// <summary>
        /// These three values are all derived from Bill.PayMethodId, so they are raised together
        /// whenever the method or the whole bill changes.
        /// </summary>
        private void RaisePaymentState()
        {
            RaisePropertyChanged(nameof(SelectedPaymentTypeId));
            RaisePropertyChanged(nameof(IsCredit));
            RaisePropertyChanged(nameof(IsPaidReadOnly));
        }
        /// <summary>
        /// Runs the checks in order and stops at the first failure with a warning. It assumes
        /// FixBill has just run, so PayedAmount is already capped at Total.
        /// </summary>
        private bool ValidateBeforeSave()
        {
            if (!Bill.BuyBillDetailDtos.Any())
            {
                ShowMessageWarning("لا يمكن حفظ فاتورة بدون أصناف");
                return false;
            }

            if (SelectedPaymentTypeId <= 0)
            {
                ShowMessageWarning("اختر طريقة الدفع");
                return false;
            }

            // A credit bill must name a real supplier. The Id 0 placeholder does not count.
            if (IsCredit && Bill.SupplierId <= 0)
            {
                SystemSounds.Hand.Play();
                ShowMessageWarning("يجب اختيار المورد في الفاتورة الآجلة");
                return false;
            }

            if (Bill.PayedAmount < 0 || Bill.PayedAmount > Bill.Total)
            {
                ShowMessageWarning("المبلغ المدفوع غير صحيح");
                return false;
            }

            return true;
        }
        /// <summary>
        /// The _isSaving flag blocks a second save or suspend while awaits are pending. FixBill
        /// runs first so validation and the saved bill use current totals.
        /// </summary>
        public RelayCommand SaveBillCommand => _saveBillCommand ??= new RelayCommand(async () =>
        {
            if (_isSaving)
                return;

            FixBill();

            if (!ValidateBeforeSave())
                return;

            _isSaving = true;
            // Disables Save through CanExecute for the duration of the save.
            IsValidBill = false;

            try
            {
                // The settings file is re-read on every save, so changes to the sync keys apply
                // without restarting.
                var config = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile("appsettings.json")
                    .Build();

                // Server mode is on only when Sync:Work trims to exactly "1".
                bool isServer = (config["Sync:Work"] ?? "")
                                .Trim() == "1";

                long? billNumberForce = null;

                // Only a new bill (Id 0) in server mode asks the remote store for its last
                // purchase bill number. That number is passed to the repository unchanged as
                // billNumberForce.
                if (isServer && Bill.Id == 0)
                {
                    try
                    {
                        var remoteUrl = config["Sync:RemoteUrl"];
                        int branchId = int.Parse(config["Sync:BranchId"]);
                        long serverLast = await _storeProxy.GetLastBuyBillNumberAsync(remoteUrl, branchId);
                        billNumberForce = serverLast;
                    }
                    catch
                    {
                        // Any failure in the fetch, including a missing or non-numeric
                        // Sync:BranchId, leads to this prompt. The default button is No.
                        var ask = System.Windows.MessageBox.Show(
                            "غير قادر على جلب آخر رقم فاتورة من السيرفر.\nهل تريد حفظ الفاتورة برقم جديد من الجهاز؟",
                            "تعذر الاتصال بالسيرفر",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning,
                            System.Windows.MessageBoxResult.No,
                            System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);

                        // Declining aborts the save. The finally block still clears _isSaving and
                        // restores IsValidBill.
                        if (ask != System.Windows.MessageBoxResult.Yes)
                            return;

                        billNumberForce = null; // سيحسب محلياً
                    }
                }

                Bill.IsSusbend = false;

                // The returned id is written back so the bill counts as saved before the form is
                // reset.
                long savedBillId = await _buyBillRepository.SaveNewBillAsync(Bill, Bill.Id, billNumberForce);
                Bill.Id = savedBillId;

                // Bill numbers are reloaded so the just-saved bill can be looked up.
                purchaseBills = await _buyBillRepository.GetPurchaseBillNumbersAsync();

                ShowMessageSuccess("تم حفظ فاتورة الشراء بنجاح");
                NewBillCommand.Execute(null);
            }
            catch (Exception ex)
            {
                ShowMessageWarning(ex.Message);
            }
            finally
            {
                _isSaving = false;
                // Recomputed from the current Bill's lines. After a successful save that is the
                // new empty bill, so Save stays disabled.
                IsValidBill =
                    Bill.BuyBillDetailDtos.Any();
            }

        }, () => IsValidBill && Bill != null && Bill.BuyBillDetailDtos.Any());

        /// <summary>
        /// Saves the bill as suspended without running FixBill, without validation and without a
        /// forced bill number. It shares _isSaving with Save, so neither can start while the other
        /// is running.
        /// </summary>
        public RelayCommand SusbendCommand => _susbendCommand ??= new RelayCommand(async () =>
        {
            if (_isSaving)
                return;

            _isSaving = true;
            try
            {
                Bill.IsSusbend = true;

                await _buyBillRepository.SaveNewBillAsync(Bill, Bill.Id);
                ShowMessageSuccess("تم تعليق الفاتورة");

                NewBillCommand.Execute(null);
            }
            catch (Exception ex)
            {
                ShowMessageWarning(ex.Message);
            }
            finally
            {
                _isSaving = false;
            }

        }, () => IsValidBill);
        /// <summary>
        /// Replaces the current bill with a stored one. Numbers of 0 or below and unknown numbers
        /// leave the current bill untouched.
        /// </summary>
        public async Task SearchSelectedBill(long billNumber)
        {
            if (billNumber <= 0)
                return;

            var loaded = await _buyBillRepository.GetByBillNumberAsync(billNumber);

            if (loaded == null)
                return;

            Bill = loaded;

            // Only the counters are rebuilt. FixBill is not called, so the loaded line amounts and
            // totals are shown as stored.
            CountItems = Bill.BuyBillDetailDtos.Count;
            CountQuantity = Bill.BuyBillDetailDtos.Sum(x => x.Quantity);

            IsValidBill = true;

            await SyteLix.Wpf.Helpers.BillAuditUi.CheckPurchaseBillOnOpenAsync(loaded.Id);
        }
        /// <summary>
        /// Resets the supplier popup to search mode with an empty keyword before showing it
        /// modally. The keyword backing field is written directly so no search runs. Setting
        /// IsAddingNewSupplier to false through its setter also clears NewSupplierAutoActivated.
        /// </summary>
        public RelayCommand<Window> SupplierCommand => _supplierCommand ??= new RelayCommand<Window>((Window owner) =>
        {
            _supplierSearchVersion++;
            _supplierSearchKeyword = string.Empty;
            RaisePropertyChanged(nameof(SupplierSearchKeyword));
            SupplierSearchResult = new List<Suppliers>();
            SelectedSupplierResult = null;
            IsAddingNewSupplier = false;
            NewSupplierForm = new Suppliers();

            var popup = new SearchSupplierWindow
            {
                DataContext = this,
                Owner = owner ?? System.Windows.Application.Current.MainWindow
            };

            popup.ShowDialog();
        });

        /// <summary>
        /// Each keystroke re-runs the local supplier search.
        /// </summary>
        public string SupplierSearchKeyword
        {
            get => _supplierSearchKeyword;
            set
            {
                if (_supplierSearchKeyword == value) return;
                _supplierSearchKeyword = value;
                RaisePropertyChanged(nameof(SupplierSearchKeyword));
                SearchSuppliers(value);
            }
        }

        /// <summary>
        /// Filters the already-loaded Suppliers list and never queries the repository. Name
        /// matching ignores case, while phone and tax-number matching is exact substring. It also
        /// decides whether the add-new form opens or closes.
        /// </summary>
        private void SearchSuppliers(string keyword)
        {
            _supplierSearchVersion++;
            keyword = keyword?.Trim() ?? "";

            // Clearing the keyword closes add mode only if the search opened it. Add mode the user
            // opened stays open.
            if (string.IsNullOrWhiteSpace(keyword))
            {
                SupplierSearchResult = new List<Suppliers>();
                SelectedSupplierResult = null;
                if (NewSupplierAutoActivated)
                    IsAddingNewSupplier = false;
                return;
            }

            // Local search — instant, never stale
            var results = (Suppliers ?? new List<Suppliers>())
                .Where(s =>
                    s.Id > 0 &&
                    ((s.SupplierName?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                     (s.Phone?.Contains(keyword) ?? false) ||
                     (s.TaxNumber?.Contains(keyword) ?? false)))
                .Take(50)
                .ToList();

            SupplierSearchResult = results;

            if (results.Count == 0)
            {
                SelectedSupplierResult = null;
                if (!IsAddingNewSupplier)
                {
                    // No results and add mode is off → auto-activate add mode
                    _isAutoTogglingSupplier = true;
                    try { IsAddingNewSupplier = true; }
                    finally { _isAutoTogglingSupplier = false; }
                    NewSupplierAutoActivated = true;
                }
                else if (NewSupplierAutoActivated)
                {
                    // Keep add mode open and update form with the new keyword
                    FillNewSupplierFromKeyword(keyword);
                }
            }
            else
            {
                SelectedSupplierResult = results.First();
                // Once matches appear again, add mode is closed only if the search opened it. Add
                // mode the user opened is left alone.
                if (NewSupplierAutoActivated)
                    IsAddingNewSupplier = false;
            }
        }

        // ── Search vs add toggle ───────────────────────────────────────────────
        private void FillNewSupplierFromKeyword(string keyword)
        {
            bool isPhone = !string.IsNullOrEmpty(keyword) && keyword.All(char.IsDigit);
            NewSupplierForm = new Suppliers
            {
                Phone = isPhone ? keyword : (NewSupplierForm?.Phone ?? ""),
                SupplierName = isPhone ? (NewSupplierForm?.SupplierName ?? "") : keyword,
                TaxNumber = NewSupplierForm?.TaxNumber,
                Address = NewSupplierForm?.Address,
            };
        }

        public List<Suppliers> SupplierSearchResult
        {
            get => _supplierSearchResult;
            set { _supplierSearchResult = value; RaisePropertyChanged(nameof(SupplierSearchResult)); }
        }

        public Suppliers SelectedSupplierResult
        {
            get => _selectedSupplierResult;
            // Also refreshes the Select command's CanExecute, but only once that command has been
            // created.
            set { _selectedSupplierResult = value; RaisePropertyChanged(nameof(SelectedSupplierResult)); _selectSupplierCommand?.RaiseCanExecuteChanged(); }
        }

        public bool NewSupplierAutoActivated
        {
            get => _newSupplierAutoActivated;
            set { if (_newSupplierAutoActivated == value) return; _newSupplierAutoActivated = value; RaisePropertyChanged(nameof(NewSupplierAutoActivated)); }
        }

        /// <summary>
        /// A user toggle, meaning one made while _isAutoTogglingSupplier is false, clears
        /// NewSupplierAutoActivated, so the search stops opening and closing add mode by itself.
        /// </summary>
        public bool IsAddingNewSupplier
        {
            get => _isAddingNewSupplier;
            set
            {
                if (_isAddingNewSupplier == value) return;
                _isAddingNewSupplier = value;
                RaisePropertyChanged(nameof(IsAddingNewSupplier));
                RaisePropertyChanged(nameof(IsSupplierSearchMode));
                if (!_isAutoTogglingSupplier)
                    NewSupplierAutoActivated = false; // user manually toggled
                if (value)
                {
                    // Entering add mode — pre-fill from current search keyword
                    NewSupplierForm = new Suppliers();
                    FillNewSupplierFromKeyword(SupplierSearchKeyword?.Trim() ?? "");
                }
            }
        }

        public bool IsSupplierSearchMode => !IsAddingNewSupplier;

        public Suppliers NewSupplierForm
        {
            get => _newSupplierForm;
            set { _newSupplierForm = value; RaisePropertyChanged(nameof(NewSupplierForm)); }
        }
        /// <summary>
        /// Writes only the supplier id to the bill, closes the popup, and sends the detail-edit
        /// message.
        /// </summary>
        public RelayCommand<Window> SelectSupplierCommand => _selectSupplierCommand ??=
            new RelayCommand<Window>(win =>
            {
                if (SelectedSupplierResult == null) return;
                Bill.SupplierId = SelectedSupplierResult.Id;
                // The bill's fields don't notify: the screen re-reads the bill to show its supplier.
                RaisePropertyChanged(nameof(Bill));
                win?.Close();
                MessengerInstance.Send(true, "BuyBillDetailsEdit");
            }, _ => SelectedSupplierResult != null);

        public RelayCommand<Window> SaveSupplierCommand => _saveSupplierCommand ??=
            new RelayCommand<Window>(async win =>
            {
                // Guards against a second save while the duplicate check or the create call is
                // awaiting.
                if (_isSavingSupplier) return;

                var form = NewSupplierForm;
                string name = form?.SupplierName?.Trim() ?? "";
                string phone = form?.Phone?.Trim() ?? "";
                string tax = form?.TaxNumber?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(name)) { ShowMessageWarning("اسم المورد مطلوب"); return; }

                if (!string.IsNullOrEmpty(tax))
                {
                    // The tax number is optional, but when given it must be exactly 15 digits.
                    if (tax.Length != 15 || !tax.All(char.IsDigit))
                    { ShowMessageWarning("الرقم الضريبي يجب أن يكون 15 رقمًا"); return; }
                }

                _isSavingSupplier = true;
                try
                {
                    // The repository decides what counts as a duplicate from the trimmed name,
                    // phone and tax number. A match stops the save with a warning naming the
                    // existing supplier.
                    var existing = await _setupRepository.FindDuplicateSupplierAsync(name, phone, tax);
                    if (existing != null)
                    { ShowMessageWarning("المورد موجود مسبقًا: " + existing.SupplierName); return; }

                    var newSupplier = new Suppliers
                    {
                        GId = Guid.NewGuid(),
                        SupplierName = name,
                        Phone = phone,
                        TaxNumber = tax,
                        Address = form?.Address?.Trim(),
                        BranchId = branches?.Id ?? 0,
                        BranchName = branches?.BranchName,
                        Year = DateTime.Now.Year,
                        AddedBy = CurrentUserId.ToString(),
                        ModifiedBy = CurrentUserId.ToString(),
                        DeletedBy = ""
                    };

                    var saved = await _setupRepository.CreateSupplierAsync(newSupplier);

                    // Reload suppliers then fill Bill.SupplierId
                    await ReloadSuppliersAsync();
                    // Uses the id from the record the repository returns.
                    Bill.SupplierId = saved.Id;
                    RaisePropertyChanged(nameof(Bill));

                    win?.Close();
                    MessengerInstance.Send(true, "BuyBillDetailsEdit");
                }
                catch (Exception ex) { ShowMessageWarning(ex.Message); }
                finally { _isSavingSupplier = false; }
            });

        /// <summary>
        /// All three helpers send the text on the default messenger under a token that selects the
        /// message style.
        /// </summary>
        private void ShowMessage(string msg) => Messenger.Default.Send(msg, "ShowMessage");

        private void ShowMessageWarning(string msg) => Messenger.Default.Send(msg, "ShowMessageWarning");

        private void ShowMessageSuccess(string msg) => Messenger.Default.Send(msg, "ShowMessageSuccess");
        /// <summary>
        /// Replacing the bill also raises the payment-state properties, because those are computed
        /// from the new bill's PayMethodId.
        /// </summary>
        public BuyBillDto Bill
        {
            get => _bill;
            set
            {
                if (_bill == value) return;

                _bill = value;
                RaisePropertyChanged(nameof(Bill));
                RaisePaymentState();
            }
        }


        public List<Suppliers> Suppliers
        {
            get => _suppliers;
            set
            {
                if (_suppliers == value)
                    return;

                _suppliers = value;
                RaisePropertyChanged(nameof(Suppliers));
            }
        }
        public List<Employees> Employee
        {
            get => _employee;
            set
            {
                if (_employee == value)
                    return;

                _employee = value;
                RaisePropertyChanged(nameof(Employee));
            }
        }
        public List<ItemDto> itemDtos
        {
            get => _itemDtos;
            set
            {
                if (_itemDtos == value)
                    return;

                _itemDtos = value;
                RaisePropertyChanged(nameof(itemDtos));
            }
        }
        /// <summary>
        /// Holds the inline search matches. FilterItemsForSearch clears and refills it in place, so
        /// a bound list sees item changes.
        /// </summary>
        public ObservableCollection<ItemDto> FilteredItemDtos
        {
            get => _filteredItemDtos;
            set
            {
                _filteredItemDtos = value;
                RaisePropertyChanged(nameof(FilteredItemDtos));
            }
        }
        public ItemDto SelectedItemPackageToAdd
        {
            get => _selectedItemPackageToAdd;
            set
            {
                if (_selectedItemPackageToAdd == value)
                    return;

                _selectedItemPackageToAdd = value;
                RaisePropertyChanged(nameof(SelectedItemPackageToAdd));
            }
        }
        public bool IsItemSearchOpen
        {
            get => _isItemSearchOpen;
            set
            {
                _isItemSearchOpen = value;
                RaisePropertyChanged(nameof(IsItemSearchOpen));
            }
        }
        /// <summary>
        /// Works as a one-shot trigger: assigning an item adds it through the barcode path, then
        /// resets the value to null so the same item can be chosen again. A null assignment is
        /// ignored.
        /// </summary>
        public ItemDto AddItemTobillEnter
        {
            get => _addItemTobillEnter;
            set
            {
                if (value == null) return;

                SelectedItemPackageToAdd = value;

                // The item's barcode is passed, not its item code. An item without a barcode
                // reaches ReadItemByBarcode as null, which only recomputes the bill. The lookup
                // runs as fire-and-forget, so the keyword below is cleared before the line
                // appears.
                ReadItemByBarcode(value.Barcode?.Trim());

                _addItemTobillEnter = null;
                RaisePropertyChanged(nameof(AddItemTobillEnter));
                // Clearing the keyword runs FilterItemsForSearch, which empties the suggestions
                // and closes the dropdown.
                ItemSearchKeyword = string.Empty;
            }
        }

        public string ItemSearchKeyword
        {
            get => _itemSearchKeyword;
            set
            {
                if (_itemSearchKeyword == value) return;

                _itemSearchKeyword = value;
                RaisePropertyChanged(nameof(ItemSearchKeyword));
                FilterItemsForSearch();
            }
        }

        /// <summary>
        /// Keeps at most 50 items whose name contains the keyword ignoring case or whose barcode
        /// contains it exactly. The dropdown opens only when at least one item matches.
        /// </summary>
        private void FilterItemsForSearch()
        {
            var keyword = ItemSearchKeyword?.Trim() ?? "";

            FilteredItemDtos.Clear();

            if (string.IsNullOrWhiteSpace(keyword) || itemDtos == null)
            {
                IsItemSearchOpen = false;
                return;
            }

            var filtered = itemDtos
                .Where(x =>
                    (!string.IsNullOrEmpty(x.ItemName) &&
                     x.ItemName.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(x.Barcode) &&
                     x.Barcode.Contains(keyword)))
                .Take(50);

            foreach (var item in filtered)
            {
                FilteredItemDtos.Add(item);
            }

            IsItemSearchOpen = FilteredItemDtos.Any();
        }
        public List<BuyBillDto> purchaseBills
        {
            get => _purchaseBills;
            set
            {
                if (_purchaseBills == value)
                    return;

                _purchaseBills = value;
                RaisePropertyChanged(nameof(purchaseBills));
            }
        }
        public Branches branches
        {
            get => _branches;
            set
            {
                if (_branches == value)
                    return;

                _branches = value;
                RaisePropertyChanged(nameof(branches));
            }
        }
        public int CountItems
        {
            get => _countItems;
            set
            {
                if (_countItems == value)
                    return;
                _countItems = value;
                RaisePropertyChanged(nameof(CountItems));
            }
        }
        public double CountQuantity
        {
            get => _countQuantity;
            set
            {
                if (_countQuantity == value)
                    return;
                _countQuantity = value;
                RaisePropertyChanged(nameof(CountQuantity));
            }
        }
        /// <summary>
        /// Only the Save command's CanExecute is refreshed here. Suspend reads this value too but
        /// is not refreshed by this setter.
        /// </summary>
        public bool IsValidBill
        {
            get => _isValidBill;
            set
            {
                if (_isValidBill == value)
                    return;
                _isValidBill = value;
                RaisePropertyChanged(nameof(IsValidBill));
                _saveBillCommand?.RaiseCanExecuteChanged();
            }
        }
        public string CurrentDate => DateTime.Now.ToString("yyyy/MM/dd");

        /// <summary>
        /// 12-hour clock with the culture's AM/PM designator, re-read every timer tick.
        /// </summary>
        public string CurrentTime => DateTime.Now.ToString("hh:mm:ss tt");
        #region Fields

        // ================= Timer =================
        private System.Windows.Threading.DispatcherTimer _timer;

        // ================= Commands =================
        private RelayCommand _newBillCommand;
        private RelayCommand _refreshCommand;
        private RelayCommand<Window> _searchItemsCommand;
        private List<ItemDto> _itemPackagesSearchResult;
        private RelayCommand<Window> _addItemWndwCommand;
        private RelayCommand<Window> _cancelAddItemWndwCommand;
        private List<EnumItem> _paymentTypes;
        private bool _isSaving;
        private RelayCommand _saveBillCommand;
        private RelayCommand _susbendCommand;
        private RelayCommand<Window> _supplierCommand;
        private int _supplierSearchVersion;
        /// <summary>
        /// True only while SearchSuppliers flips add mode itself.
        /// </summary>
        private bool _isAutoTogglingSupplier;
        private Suppliers _selectedSupplierResult;
        private bool _newSupplierAutoActivated;
        private bool _isAddingNewSupplier;
        private RelayCommand<Window> _selectSupplierCommand;
        private bool _isSavingSupplier;

        private RelayCommand<Window> _saveSupplierCommand;

        // ================= Lists =================
        private List<Suppliers> _suppliers;
        private List<Employees> _employee;
        private List<ItemDto> _itemDtos;

        // ================= Selected Item =================
        private ItemDto _selectedItemPackageToAdd;
        private bool _isItemSearchOpen;

        // ================= Barcode / Search =================
        private ItemDto _addItemTobillEnter;
        private string _itemSearchKeyword;
        /// <summary>
        /// Starts empty, so the popup search has no keyword before the user types.
        /// </summary>
        private string _popupItemSearchKeyword = "";
        private string _supplierSearchKeyword = "";
        private List<Suppliers> _supplierSearchResult = new List<Suppliers>();
        private Suppliers _newSupplierForm = new Suppliers();

        // ================= Bill =================
        private BuyBillDto _bill = new BuyBillDto();

        // ================= Purchase History =================
        private List<BuyBillDto> _purchaseBills;

        // ================= Branch =================
        private Branches _branches;

        // ================= Summary =================
        private int _countItems;
        private double _countQuantity;
        private bool _isValidBill;
        private ObservableCollection<ItemDto> _filteredItemDtos = new ObservableCollection<ItemDto>();

        #endregion

    }
}
