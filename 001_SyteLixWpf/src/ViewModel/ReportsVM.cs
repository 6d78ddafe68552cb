/*
 * Backs a reports screen with three views: sales bills, purchase bills and an inventory catalog.
 * SelectedMenu chooses which view is shown. ApplyFilterAsync fetches the sales and purchase lists
 * together for the date range and optional employee, then recomputes both sets of totals from the
 * new collections. The inventory catalog is fetched once into _allInventory and cached. Every
 * filter flag, the sort index and the search text rebuild InventoryReport from that cache through
 * ApplyInventoryFilter, which also refreshes the summary figures. LoadDataAsync must run first to
 * fill the employee list and set the range to today.
 */
using SyteLix.Data.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Context;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Views.Stock;

namespace SyteLix.Wpf.ViewModel
{
    /// <summary>
    /// Exposes raw lists and derived figures as bindable properties. The getters never compute the
    /// totals; the Recalculate methods push them in through the setters, each of which raises
    /// PropertyChanged.
    /// </summary>
    public class ReportsVM : ViewModelBase
    {
        #region Fields

        private readonly IReportsRepository _reportsRepository;
        private readonly IEmployeeRepository _employeeRepository;

        private RelayCommand _selectSalesCommand;
        private RelayCommand _selectPurchasesCommand;
        private RelayCommand _selectInventoryCommand;
        private RelayCommand _applyFilterCommand;
        private RelayCommand _recalcBuyPricesCommand;
        /// <summary>
        /// Receives the clicked row; a null parameter is ignored.
        /// </summary>
        private RelayCommand<BillListRow> _openBillCommand;
        /// <summary>
        /// The parameter is a range key: "yesterday", "week" or "month"; any other value, including
        /// null, means today.
        /// </summary>
        private RelayCommand<string> _quickRangeCommand;

        // كاش كتالوج المخزون، ومرشحاته (العرض يُبنى منه تلقائيًا عند تغيّر أي مرشح)
        private List<InventoryRow> _allInventory;
        /// <summary>
        /// Each flag narrows the inventory view and the flags combine with AND, so two that exclude
        /// each other leave the view empty. Examples are has-buy-price with no-buy-price, or
        /// has-sales with never-sold.
        /// </summary>
        private bool _filterHasBuyPrice;
        private bool _filterHasSellPrice;
        private bool _filterHasQuantity;
        private bool _filterNoBuyPrice;
        private bool _filterNegativeQuantity;
        private bool _filterSellBelowBuy;
        private bool _filterHasPurchases;
        private bool _filterHasSales;
        private bool _filterNeverSold;
        /// <summary>
        /// Position in InventorySortOptions. ApplyInventoryFilter maps positions 1 to 6 to their
        /// orderings and any other value to sorting by item name.
        /// </summary>
        private int _selectedInventorySort;

        /// <summary>
        /// The order of these entries must match the case numbers in ApplyInventoryFilter, because
        /// SelectedInventorySort is used as a position in this list.
        /// </summary>
        public List<string> InventorySortOptions { get; } = new List<string>
        {
            "اسم الصنف",
            "آخر فاتورة شراء (الأحدث)",
            "آخر فاتورة بيع (الأحدث)",
            "الأكثر شراءً (كمية)",
            "الأكثر مبيعًا (كمية)",
            "الكمية الحالية (الأعلى)",
            "الكمية الحالية (الأقل)",
        };

        private RelayCommand<InventoryRow> _openItemHistoryCommand;

        /// <summary>
        /// Null or whitespace means no text filter; the text is trimmed before matching.
        /// </summary>
        private string               _searchInventoryText;

        private RelayCommand         _clearInventoryFiltersCommand;

        private ReportsMenu _selectedMenu;

        /// <summary>
        /// Nullable ends of the range, passed unchanged to the sales and purchase queries.
        /// </summary>
        private DateTime? _fromDate;
        private DateTime? _toDate;

        /// <summary>
        /// Index 0 is a placeholder entry with Id 0, inserted by LoadDataAsync to stand for all
        /// employees.
        /// </summary>
        private List<Employees> _employee;
        private Employees _selectedEmployee;

        /// <summary>
        /// Set around each load. The setter notifies even when the value is unchanged.
        /// </summary>
        private bool _isLoading;

        // Reports Totals
        private double _salesTotalBeforTax;
        private double _salesTotalTax;
        private double _salesTotal;
        private int _salesCount;
        private int _salesNeedReviewCount;

        private double _purchaseTotalBeforTax;
        private double _purchaseTotalTax;
        private double _purchaseTotal;
        private int _purchaseCount;
        private int _purchaseNeedReviewCount;
        //===========================================
        // Reports View
        private ObservableCollection<BillListRow> _salesReport = new ObservableCollection<BillListRow>();
        private ObservableCollection<BillListRow> _purchaseReport = new ObservableCollection<BillListRow>();
        /// <summary>
        /// The filtered and sorted view built from _allInventory; the cache, not this collection,
        /// holds the full catalog.
        /// </summary>
        private ObservableCollection<InventoryRow> _inventoryReport = new ObservableCollection<InventoryRow>();

        // ملخّص تقرير المخزون (الصف الأخير — يُحسب مع العرض)
        private int    _inventoryItemsCount;
        private double _inventoryTotalQuantity;
        private double _inventoryTotalCostValue;
        private double _inventoryTotalSellValue;
        private int    _inventoryNegativeStockCount;

        #endregion

        #region Constructor

        public ReportsVM(
            IReportsRepository reportsRepository,
            IEmployeeRepository employeeRepository)
        {
            // Null dependencies fail here at construction rather than at the first load.
            _reportsRepository = reportsRepository ?? throw new ArgumentNullException(nameof(reportsRepository));
            _employeeRepository = employeeRepository ?? throw new ArgumentNullException(nameof(employeeRepository));
        }

        #endregion

        #region Initialization

        /// <summary>
        /// A failure while fetching employees is sent to the ShowMessage channel; ApplyFilterAsync
        /// handles its own errors.
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                var employees = await _employeeRepository.GetAllAsync();
                Employee = employees ?? new List<Employees>();
                // The Id 0 placeholder goes first so it is the top choice. ApplyFilterAsync treats
                // Id 0 or below as no employee filter. Insert changes the list object returned by
                // the repository.
                Employee.Insert(0, new Employees() { Id = 0, EmpName = "- كل الموظفين -" });

                // Both ends are set to today, so the first load shows only today's bills.
                FromDate = DateTime.Today;
                ToDate = DateTime.Today;

                await ApplyFilterAsync();
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Switching to sales or purchases loads nothing, because both lists are already filled by
        /// the last ApplyFilterAsync.
        /// </summary>
        public RelayCommand SelectSalesCommand => _selectSalesCommand ??= new RelayCommand(() =>
        {
            SelectedMenu = ReportsMenu.Sales;
        });

        public RelayCommand SelectPurchasesCommand => _selectPurchasesCommand ??= new RelayCommand(() =>
        {
            SelectedMenu = ReportsMenu.Purchases;
        });

        public RelayCommand SelectInventoryCommand => _selectInventoryCommand ??= new RelayCommand(() =>
        {
            SelectedMenu = ReportsMenu.Inventory;
            // The task is discarded, so the command returns at once. With a cached catalog this
            // only rebuilds the view; otherwise it fetches the catalog first.
            _ = LoadInventoryAsync();
        });

        public RelayCommand ApplyFilterCommand => _applyFilterCommand ??= new RelayCommand(async () =>
        {
            await ApplyFilterAsync();
        });

        /// <summary>
        /// تحميل فواتير المبيعات والمشتريات حسب الفترة والموظف، ثم إعادة حساب الإجماليات.
        /// </summary>
        private async Task ApplyFilterAsync()
        {
            try
            {
                IsLoading = true;

                // A null empId means every employee; the placeholder Id 0 and any non-positive id
                // fall into this case.
                long? empId = null;
                if (SelectedEmployee != null && SelectedEmployee.Id > 0)
                    empId = SelectedEmployee.Id;

                // One context serves both queries and is disposed after the totals are computed.
                using (var ctx = BillAuditUi.CreateContext())
                {
                    var sales = await BillInspector.GetSalesListAsync(ctx, FromDate, ToDate, empId);
                    // Replacing the collection instead of adding to it fires a single notification
                    // for the whole list.
                    SalesReport = new ObservableCollection<BillListRow>(sales);

                    var purchases = await BillInspector.GetPurchaseListAsync(ctx, FromDate, ToDate, empId);
                    PurchaseReport = new ObservableCollection<BillListRow>(purchases);

                    // Totals run after both lists are assigned and read from the new collections,
                    // so they match what is shown.
                    RecalculateSalesTotals();
                    RecalculatePurchaseTotals();
                }
            }
            catch (Exception ex)
            {
                // Errors go to the messenger channel; IsLoading is cleared in finally either way.
                ShowMessage(ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// إعادة احتساب أسعار الشراء لكل الأصناف من فواتير الشراء المحفوظة — زر يدوي.
        /// </summary>
        public RelayCommand RecalcBuyPricesCommand => _recalcBuyPricesCommand ??= new RelayCommand(async () =>
        {
            // The default button is No. Any answer other than Yes, including closing the box,
            // returns before anything changes.
            if (MessageBox.Show(
                    "سيتم تحديث (آخر سعر شراء، متوسط سعر الشراء، سعر الشراء) لكل الأصناف من فواتير الشراء المحفوظة.\n\nمتابعة؟",
                    "إعادة احتساب أسعار الشراء", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes)
                return;

            try
            {
                IsLoading = true;
                // count is the number of items whose prices were updated, shown in the message
                // below.
                int count = await BillAuditUi.RecalculateBuyPricesAsync();
                // With the cache cleared, the next LoadInventoryAsync fetches fresh prices, either
                // right away or when the inventory view is next selected.
                _allInventory = null;       // إلغاء الكاش
                // Reloads only while inventory is visible. Otherwise SelectInventoryCommand
                // refetches later, because the cache is null.
                if (IsInventoryView)
                    await LoadInventoryAsync();
                MessageBox.Show($"تم تحديث أسعار الشراء لـ {count} صنف",
                    "تم", MessageBoxButton.OK, MessageBoxImage.Information,
                    MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            }
            catch (Exception ex)
            {
                // Failures from both the recalculation and the inventory reload end up here.
                MessageBox.Show("تعذر الاحتساب: " + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        });

        public RelayCommand<BillListRow> OpenBillCommand => _openBillCommand ??= new RelayCommand<BillListRow>(async (row) =>
        {
            if (row == null) return;
            // The row's Kind and Id are passed on to identify the bill to open.
            await BillAuditUi.OpenAsync(row.Kind, row.Id);
        });

        public RelayCommand<string> QuickRangeCommand => _quickRangeCommand ??= new RelayCommand<string>(async (range) =>
        {
            DateTime today = DateTime.Today;
            switch (range)
            {
                case "yesterday": FromDate = ToDate = today.AddDays(-1); break;
                // The week starts on Saturday (DayOfWeek value 6), and diff counts the days back
                // to it. On a Tuesday (2), (2-6+7)%7 = 3, so FromDate is three days back. On a
                // Saturday diff is 0; on a Friday it is 6.
                case "week": int diff = ((int)today.DayOfWeek - 6 + 7) % 7; FromDate = today.AddDays(-diff); ToDate = today; break;
                // The month range runs from the 1st of the current month to today.
                case "month": FromDate = new DateTime(today.Year, today.Month, 1); ToDate = today; break;
                default: FromDate = ToDate = today; break;
            }
            // Each quick range reloads at once, while editing the dates by hand waits for
            // ApplyFilterCommand.
            await ApplyFilterAsync();
        });

        /// <summary>
        /// تحميل كتالوج المخزون CSQL كاملًا (فيه كل الأصناف حتى اللي بدون حركة)
        /// + لوحة "آخر حركة شراء/بيع" من السجلات، ومن ثم يُبنى العرض تلقائيًا بالمرشحات.
        /// </summary>
        private async Task LoadInventoryAsync()
        {
            // A cache hit needs a non-empty list, so an empty catalog counts as not loaded and is
            // fetched again on every call.
            if (_allInventory != null && _allInventory.Count > 0)
            {
                ApplyInventoryFilter();          // كاش — لا إعادة تحميل عند كل ضغطة زر
                return;
            }
            try
            {
                IsLoading = true;
                // There is no catch here; a fetch failure propagates to the caller after IsLoading
                // is reset.
                using (var ctx = BillAuditUi.CreateContext())
                    _allInventory = await BillInspector.GetInventoryAsync(ctx);
            }
            finally
            {
                IsLoading = false;
            }
            // Builds the view from the freshly fetched catalog after the loading flag is cleared.
            ApplyInventoryFilter();
        }

        private void ApplyInventoryFilter()
        {
            // Filter setters can fire before the catalog is loaded. In that case only the flag is
            // stored, and it takes effect on the first load.
            if (_allInventory == null) return;

            string q = SearchInventoryText?.Trim() ?? "";

            // This is a lazy query, enumerated once when the collection is built below, so every
            // flag and the search text are read at that moment.
            IEnumerable<InventoryRow> list = _allInventory.Where(r =>
            {
                // Prices and quantity are converted to double so every comparison below uses one
                // type.
                double buy = Convert.ToDouble(r.DisplayBuyPrice);
                double sell = Convert.ToDouble(r.DisplaySellPrice);
                double qty = Convert.ToDouble(r.CurrentQuantity);
                // A value of zero counts as missing: an item with buy price 0 fails the
                // has-buy-price test and passes the no-buy-price test.
                if (FilterHasBuyPrice && buy <= 0) return false;
                if (FilterHasSellPrice && sell <= 0) return false;
                if (FilterHasQuantity && qty <= 0) return false;
                if (FilterNoBuyPrice && buy > 0) return false;
                if (FilterNegativeQuantity && qty >= 0) return false;
                // Only items with a known buy price qualify. Buy 10 with sell 8 is kept; buy 0
                // with sell 5 is dropped, and so is buy 10 with sell 10.
                if (FilterSellBelowBuy && !(buy > 0 && sell < buy)) return false;
                if (FilterHasPurchases && !r.HasPurchases) return false;
                if (FilterHasSales && !r.HasSales) return false;
                if (FilterNeverSold && r.HasSales) return false;
                // Case-insensitive substring match; a row passes if either its name or its code
                // contains the text. A null name or code is treated as an empty string.
                if (q.Length > 0
                    && !(Convert.ToString(r.ItemName) ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                    && !(Convert.ToString(r.ItemCode) ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;
            });

            // ترتيب العرض
            IOrderedEnumerable<InventoryRow> sorted;
            switch (SelectedInventorySort)
            {
                // Missing dates map to DateTime.MinValue, so items never bought or sold sink to
                // the end of a descending order. Ties fall back to the item name.
                case 1: sorted = list.OrderByDescending(r => r.LastPurchaseDate ?? DateTime.MinValue).ThenBy(r => r.ItemName); break;
                case 2: sorted = list.OrderByDescending(r => r.LastSaleDate ?? DateTime.MinValue).ThenBy(r => r.ItemName); break;
                case 3: sorted = list.OrderByDescending(r => r.PurchasedQty).ThenBy(r => r.ItemName); break;
                case 4: sorted = list.OrderByDescending(r => r.SoldQty).ThenBy(r => r.ItemName); break;
                case 5: sorted = list.OrderByDescending(r => r.CurrentQuantity).ThenBy(r => r.ItemName); break;
                case 6: sorted = list.OrderBy(r => r.CurrentQuantity).ThenBy(r => r.ItemName); break;
                // Covers index 0 and any value outside 1 to 6.
                default: sorted = list.OrderBy(r => r.ItemName); break;
            }
            list = sorted;

            // A new collection is built each time. The stats are computed after it because they
            // read InventoryReport.
            InventoryReport = new ObservableCollection<InventoryRow>(list);
            RecalculateInventoryStats();
            // InventoryFilterSummary is computed, so it has to be announced by hand after each
            // rebuild.
            RaisePropertyChanged(nameof(InventoryFilterSummary));
        }

        /// <summary>ملخّص: عدد المعروض من إجمالي الكتالوج.</summary>
        public string InventoryFilterSummary =>
            _allInventory == null ? "" :
            $"يعرض {InventoryReport.Count:N0} من {_allInventory.Count:N0} صنف";

        /// <summary>
        /// Each setter stores, notifies and rebuilds at once, with no equality check, so even
        /// setting the same value refilters the whole cached catalog.
        /// </summary>
        public bool FilterHasBuyPrice        { get => _filterHasBuyPrice;        set { _filterHasBuyPrice = value;        RaisePropertyChanged(nameof(FilterHasBuyPrice));        ApplyInventoryFilter(); } }
        public bool FilterHasSellPrice       { get => _filterHasSellPrice;       set { _filterHasSellPrice = value;       RaisePropertyChanged(nameof(FilterHasSellPrice));       ApplyInventoryFilter(); } }
        public bool FilterHasQuantity        { get => _filterHasQuantity;        set { _filterHasQuantity = value;        RaisePropertyChanged(nameof(FilterHasQuantity));        ApplyInventoryFilter(); } }
        public bool FilterNoBuyPrice         { get => _filterNoBuyPrice;         set { _filterNoBuyPrice = value;         RaisePropertyChanged(nameof(FilterNoBuyPrice));         ApplyInventoryFilter(); } }
        public bool FilterNegativeQuantity   { get => _filterNegativeQuantity;   set { _filterNegativeQuantity = value;   RaisePropertyChanged(nameof(FilterNegativeQuantity));   ApplyInventoryFilter(); } }
        public bool FilterSellBelowBuy       { get => _filterSellBelowBuy;       set { _filterSellBelowBuy = value;       RaisePropertyChanged(nameof(FilterSellBelowBuy));       ApplyInventoryFilter(); } }
        public bool FilterHasPurchases       { get => _filterHasPurchases;       set { _filterHasPurchases = value;       RaisePropertyChanged(nameof(FilterHasPurchases));       ApplyInventoryFilter(); } }
        public bool FilterHasSales           { get => _filterHasSales;           set { _filterHasSales = value;           RaisePropertyChanged(nameof(FilterHasSales));           ApplyInventoryFilter(); } }
        public bool FilterNeverSold          { get => _filterNeverSold;          set { _filterNeverSold = value;          RaisePropertyChanged(nameof(FilterNeverSold));          ApplyInventoryFilter(); } }
        public int  SelectedInventorySort    { get => _selectedInventorySort;    set { _selectedInventorySort = value;    RaisePropertyChanged(nameof(SelectedInventorySort));    ApplyInventoryFilter(); } }

        /// <summary>فتح حركة الصنف — من ملاحظة الحركة في تقرير المخزون.</summary>
        public RelayCommand<InventoryRow> OpenItemHistoryCommand => _openItemHistoryCommand ??=
            new RelayCommand<InventoryRow>(row =>
            {
                // Rows without a positive Id are ignored.
                if (row == null || row.Id <= 0) return;
                try
                {
                    // The context stays open while the dialog is shown, because ShowDialog blocks
                    // until it closes; the context is disposed afterwards.
                    using (var ctx = BillAuditUi.CreateContext())
                    {
                        // Owner is null when there is no current application or no main window.
                        new ItemHistoryWindow(new StockItemRepository(ctx), row.Id, row.ItemCode, row.ItemName, row.CurrentQuantity)
                        { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("تعذر فتح حركة الصنف: " + ex.Message, "خطأ",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

        /// <summary>البحث الحي باسم الصنف/الكود — يُعيد بناء العرض.</summary>
        public string SearchInventoryText
        {
            get { return _searchInventoryText; }
            // Each change rebuilds the view from the cache; no data is fetched.
            set { _searchInventoryText = value; RaisePropertyChanged(nameof(SearchInventoryText)); ApplyInventoryFilter(); }
        }

        /// <summary>مسح جميع مرشّحات المخزون وإعادة العرض دفعةً واحدة.</summary>
        public RelayCommand ClearInventoryFiltersCommand => _clearInventoryFiltersCommand ??=
            new RelayCommand(() =>
            {
                // Writing the backing fields instead of the properties avoids ten separate
                // rebuilds; the single ApplyInventoryFilter at the end does the work.
                _filterHasBuyPrice = _filterHasSellPrice = _filterHasQuantity = false;
                _filterNoBuyPrice = _filterNegativeQuantity = _filterSellBelowBuy = false;
                _filterHasPurchases = _filterHasSales = _filterNeverSold = false;
                _selectedInventorySort = 0;
                RaisePropertyChanged(nameof(FilterHasPurchases));
                RaisePropertyChanged(nameof(FilterHasSales));
                RaisePropertyChanged(nameof(FilterNeverSold));
                RaisePropertyChanged(nameof(SelectedInventorySort));
                // Empty string rather than null; both mean no search once trimmed.
                _searchInventoryText = "";
                RaisePropertyChanged(nameof(FilterHasBuyPrice));
                RaisePropertyChanged(nameof(FilterHasSellPrice));
                RaisePropertyChanged(nameof(FilterHasQuantity));
                RaisePropertyChanged(nameof(FilterNoBuyPrice));
                RaisePropertyChanged(nameof(FilterNegativeQuantity));
                RaisePropertyChanged(nameof(FilterSellBelowBuy));
                RaisePropertyChanged(nameof(SearchInventoryText));
                ApplyInventoryFilter();
            });

        /// <summary>ملخّص أعمدة المخزون — يُحدَّث عند كل بناء للعرض.</summary>
        private void RecalculateInventoryStats()
        {
            // Totals start from zero and are summed over the shown rows only, so they follow the
            // filters.
            InventoryItemsCount = InventoryReport.Count;
            InventoryTotalQuantity = 0;
            InventoryTotalCostValue = 0;
            InventoryTotalSellValue = 0;
            InventoryNegativeStockCount = 0;
            foreach (var r in InventoryReport)
            {
                InventoryTotalQuantity += r.CurrentQuantity;
                // Each row adds quantity times price: 5 at buy price 2 adds 10. A negative
                // quantity lowers the total: -3 at buy price 2 adds -6.
                InventoryTotalCostValue += r.CurrentQuantity * r.DisplayBuyPrice;
                InventoryTotalSellValue += r.CurrentQuantity * r.DisplaySellPrice;
                if (r.CurrentQuantity < 0) InventoryNegativeStockCount++;
            }
        }

        #endregion

        #region Calculations

        /// <summary>
        /// إعادة حساب إجماليات فواتير المبيعات المعروضة.
        /// </summary>
        private void RecalculateSalesTotals()
        {
            // Reset before summing, because the loop adds onto these properties.
            SalesTotalBeforTax = 0;
            SalesTotalTax = 0;
            SalesTotal = 0;

            foreach (var row in SalesReport)
            {
                SalesTotalBeforTax += row.TotalBeforTax;
                SalesTotalTax += row.Tax;
                SalesTotal += row.Total;
            }

            // Count of the rows shown, including any that need review.
            SalesCount = SalesReport.Count;
            // This counts Warning and Error, the audit levels that need a review.
            SalesNeedReviewCount = SalesReport.Count(r => (int)r.StockStatus >= (int)AuditLevel.Warning);
        }

        /// <summary>
        /// إعادة حساب إجماليات فواتير المشتريات المعروضة.
        /// </summary>
        private void RecalculatePurchaseTotals()
        {
            PurchaseTotalBeforTax = 0;
            PurchaseTotalTax = 0;
            PurchaseTotal = 0;

            foreach (var row in PurchaseReport)
            {
                PurchaseTotalBeforTax += row.TotalBeforTax;
                PurchaseTotalTax += row.Tax;
                PurchaseTotal += row.Total;
            }

            PurchaseCount = PurchaseReport.Count;
            // Uses the same threshold as the sales review count.
            PurchaseNeedReviewCount = PurchaseReport.Count(r => (int)r.StockStatus >= (int)AuditLevel.Warning);
        }
        #endregion

        #region Messaging

        private void ShowMessage(string msg)
        {
            // Only recipients registered for string messages with this exact token receive it.
            Messenger.Default.Send<string>(msg, "ShowMessage");
        }

        private void ShowMessageWarning(string msg)
        {
            // Same pattern as ShowMessage, on a separate token.
            Messenger.Default.Send<string>(msg, "ShowMessageWarning");
        }

        #endregion

        #region Properties

        public ReportsMenu SelectedMenu
        {
            get => _selectedMenu;
            set
            {
                // The early return skips notifications when the same menu is chosen again.
                if (_selectedMenu == value)
                    return;

                _selectedMenu = value;
                RaisePropertyChanged(nameof(SelectedMenu));
                // The three view flags are computed from SelectedMenu, so they are raised here
                // along with it.
                RaisePropertyChanged(nameof(IsSalesView));
                RaisePropertyChanged(nameof(IsPurchasesView));
                RaisePropertyChanged(nameof(IsInventoryView));
            }
        }

        public bool IsSalesView => SelectedMenu == ReportsMenu.Sales;
        public bool IsPurchasesView => SelectedMenu == ReportsMenu.Purchases;
        public bool IsInventoryView => SelectedMenu == ReportsMenu.Inventory;

        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                // Changing a date does not reload; the range is applied by ApplyFilterCommand or a
                // quick range.
                if (_fromDate == value) return;
                _fromDate = value;
                RaisePropertyChanged(nameof(FromDate));
            }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                if (_toDate == value) return;
                _toDate = value;
                RaisePropertyChanged(nameof(ToDate));
            }
        }

        public List<Employees> Employee
        {
            get => _employee;
            set
            {
                // The comparison is by reference, so assigning the same list after changing its
                // contents raises nothing.
                if (_employee == value) return;
                _employee = value;
                RaisePropertyChanged(nameof(Employee));
            }
        }

        public Employees SelectedEmployee
        {
            get => _selectedEmployee;
            set
            {
                // Selecting an employee does not reload by itself; ApplyFilterAsync reads it on
                // the next run.
                if (_selectedEmployee == value) return;
                _selectedEmployee = value;
                RaisePropertyChanged(nameof(SelectedEmployee));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        // ===============================
        // Sales Report
        // ===============================

        public ObservableCollection<BillListRow> SalesReport
        {
            get => _salesReport;
            set
            {
                // No equality check. RecalculateSalesTotals reads this property, so the list must
                // be assigned before the totals are recomputed.
                _salesReport = value;
                RaisePropertyChanged(nameof(SalesReport));
            }
        }

        public double SalesTotalBeforTax
        {
            get => _salesTotalBeforTax;
            set { _salesTotalBeforTax = value; RaisePropertyChanged(nameof(SalesTotalBeforTax)); }
        }

        public double SalesTotalTax
        {
            get => _salesTotalTax;
            set { _salesTotalTax = value; RaisePropertyChanged(nameof(SalesTotalTax)); }
        }

        public double SalesTotal
        {
            get => _salesTotal;
            set { _salesTotal = value; RaisePropertyChanged(nameof(SalesTotal)); }
        }

        public int SalesCount
        {
            get => _salesCount;
            set { _salesCount = value; RaisePropertyChanged(nameof(SalesCount)); }
        }

        public int SalesNeedReviewCount
        {
            get => _salesNeedReviewCount;
            set { _salesNeedReviewCount = value; RaisePropertyChanged(nameof(SalesNeedReviewCount)); }
        }

        // ===============================
        // Purchase Report
        // ===============================

        public ObservableCollection<BillListRow> PurchaseReport
        {
            get => _purchaseReport;
            set
            {
                // Same rule as SalesReport: assign before RecalculatePurchaseTotals runs.
                _purchaseReport = value;
                RaisePropertyChanged(nameof(PurchaseReport));
            }
        }

        public double PurchaseTotalBeforTax
        {
            get => _purchaseTotalBeforTax;
            set { _purchaseTotalBeforTax = value; RaisePropertyChanged(nameof(PurchaseTotalBeforTax)); }
        }

        public double PurchaseTotalTax
        {
            get => _purchaseTotalTax;
            set { _purchaseTotalTax = value; RaisePropertyChanged(nameof(PurchaseTotalTax)); }
        }

        public double PurchaseTotal
        {
            get => _purchaseTotal;
            set { _purchaseTotal = value; RaisePropertyChanged(nameof(PurchaseTotal)); }
        }

        public int PurchaseCount
        {
            get => _purchaseCount;
            set { _purchaseCount = value; RaisePropertyChanged(nameof(PurchaseCount)); }
        }

        public int PurchaseNeedReviewCount
        {
            get => _purchaseNeedReviewCount;
            set { _purchaseNeedReviewCount = value; RaisePropertyChanged(nameof(PurchaseNeedReviewCount)); }
        }

        // ===============================
        // Inventory Report
        // ===============================

        public ObservableCollection<InventoryRow> InventoryReport
        {
            get => _inventoryReport;
            set
            {
                // ApplyInventoryFilter assigns this before RecalculateInventoryStats reads it.
                _inventoryReport = value;
                RaisePropertyChanged(nameof(InventoryReport));
            }
        }

        /// <summary>عدد أصناف التقرير المعروضة (بعد المرشّحات).</summary>
        public int InventoryItemsCount
        {
            get => _inventoryItemsCount;
            set { _inventoryItemsCount = value; RaisePropertyChanged(nameof(InventoryItemsCount)); }
        }

        /// <summary>مجموع الكميات المعروضة حاليًا (CurrQTY).</summary>
        public double InventoryTotalQuantity
        {
            get => _inventoryTotalQuantity;
            set { _inventoryTotalQuantity = value; RaisePropertyChanged(nameof(InventoryTotalQuantity)); }
        }

        /// <summary>إجمالي قيمة المخزون بسعر الشراء = مجموع الكمية × سعر الشراء.</summary>
        public double InventoryTotalCostValue
        {
            get => _inventoryTotalCostValue;
            set { _inventoryTotalCostValue = value; RaisePropertyChanged(nameof(InventoryTotalCostValue)); }
        }

        /// <summary>إجمالي قيمة المخزون بسعر البيع = مجموع الكمية × سعر البيع.</summary>
        public double InventoryTotalSellValue
        {
            get => _inventoryTotalSellValue;
            set { _inventoryTotalSellValue = value; RaisePropertyChanged(nameof(InventoryTotalSellValue)); }
        }

        /// <summary>عدد الأصناف ذات الرصيد السالب (للتنبيه بفواتير بدون مخزون).</summary>
        public int InventoryNegativeStockCount
        {
            get => _inventoryNegativeStockCount;
            set { _inventoryNegativeStockCount = value; RaisePropertyChanged(nameof(InventoryNegativeStockCount)); }
        }
        #endregion
    }
}
