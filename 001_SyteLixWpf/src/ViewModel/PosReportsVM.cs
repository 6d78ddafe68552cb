/*
 * Drives a two-tab point-of-sale reports screen in WPF. The shifts tab lists sessions in a time
 * window and shows details for the selected one, with actions to open, close, print and edit
 * opening cash. The period tab shows filtered sales, payments, categories, employees and returns
 * with totals. Every repository call goes through Db, which holds a one-slot SemaphoreSlim so
 * queries run one at a time. IsLoading blocks a second list load while one runs and disables three
 * commands. A request counter lets only the latest shift-detail load write its results, and both
 * print paths build their data from the bound collections.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SyteLix.Data.Dto;
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.@interface.ReportInterface;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Reports;
using SyteLix.Wpf.Views.Reports;
using SyteLix.Wpf.Views.Shifts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace SyteLix.Wpf.ViewModel
{
    /// <summary>
    /// شاشة تقارير نقاط البيع: تبويبة الورديات (تفاصيل كل وردية) + تبويبة "فترة".
    /// التحميل غير متزامن ومحمي بقفل Db().
    /// </summary>
    public class PosReportsVM : ViewModelBase
    {
        /// <summary>
        /// Serves two roles: it is the first pay-method option shown to the user, and
        /// LoadPeriodAsync maps it to a null PayMethod filter, which means no filtering. Changing
        /// the text here changes both the option and the check, so the two stay in step.
        /// </summary>
        private const string AllLabel = "الكل";

        /// <summary>
        /// Exposes the injected shift repository read-only to the view, alongside the sales
        /// repository below.
        /// </summary>
        public IShiftSessionRepository ShiftSessionRepositoryForUI => _shiftSessionRepository;
        public ISalesReportRepository SalesReportRepositoryForUI => _salesReportRepository;
        private readonly ISalesReportRepository _salesReportRepository;
        private readonly IBranchRepository _branchRepository;
        private readonly IShiftSessionRepository _shiftSessionRepository;

        // ---------- حالة عامة ----------
        private bool _isLoading;
        /// <summary>قفل تسلسل: كل استعلام يمر به حتى لا تتضارب الاستعلامات.</summary>
        private readonly SemaphoreSlim _dbLock = new(1, 1);

        /// <summary>
        /// The repositories are injected. Fields are set directly rather than through the
        /// properties wherever a setter would start a load, so building the instance triggers no
        /// reload except the final InitializeAsync call.
        /// </summary>
        public PosReportsVM(ISalesReportRepository salesReportRepository, IBranchRepository branchRepository, IShiftSessionRepository shiftSessionRepository)
        {
            _salesReportRepository = salesReportRepository;
            _branchRepository = branchRepository;
            _shiftSessionRepository = shiftSessionRepository;

            // Preset windows for the shifts tab, each pairing a number of hours with its display
            // label. SelectedRangeHours holds the hour value of the chosen option.
            ShiftRangeOptions = new ObservableCollection<ShiftRangeOption>
            {
                new ShiftRangeOption(12, "آخر 12 ساعة"),
                new ShiftRangeOption(24, "آخر 24 ساعة"),
                new ShiftRangeOption(48, "آخر 48 ساعة"),
                new ShiftRangeOption(72, "آخر 72 ساعة"),
            };
            // Assigns the backing field rather than SelectedRangeHours, because the property
            // setter would fill the range and start LoadShiftsTabAsync before the commands exist.
            // The next line fills the custom date and time fields so they show the same 48-hour
            // window.
            _selectedRangeHours = 48;
            FillCustomRangeFromHours(48);

            _fromDate = DateTime.Today;
            _toDate = DateTime.Today;

            // The three data labels must match the PayMethod text stored in the data, because the
            // filter passes the chosen string through as-is and ReturnsCashTotal and
            // ReturnsMadaTotal compare against the same literals.
            PayMethodOptions = new ObservableCollection<string> { AllLabel, "نقد", "شبكة", "آجل" };
            _selectedPayMethod = AllLabel;

            // Placeholder entry with Id 0 at index 0. LoadPeriodAsync treats any Id that is not
            // greater than 0 as "no employee filter", and ClearFilters resets to the first entry.
            // InitializeAsync appends the real employees after it.
            Employees.Add(new EmployeeLookupDto { Id = 0, Name = "كل الموظفين" });
            _selectedEmployee = Employees[0];

            // Placeholder with Id 0 meaning all shifts. LoadPeriodAsync rebuilds this list on each
            // load and always re-adds the same placeholder first, so index 0 is always present.
            PeriodShiftOptions.Add(new ShiftLookupItem(0, "كل الورديات"));
            _selectedPeriodShift = PeriodShiftOptions[0];

            // Uses the default collection view of PeriodSales so that the search box filters what
            // the grid shows while PeriodSales keeps every row. The period totals are summed from
            // PeriodSales itself, so typing a search does not change them.
            PeriodSalesView = CollectionViewSource.GetDefaultView(PeriodSales);
            PeriodSalesView.Filter = FilterInvoice;

            // Refresh, search and load-report are disabled while IsLoading is true. The IsLoading
            // setter re-raises CanExecuteChanged for exactly these three. The remaining commands
            // have no such guard.
            RefreshCommand = new RelayCommand(async () => await RefreshCurrentTabAsync(), () => !IsLoading);
            SearchShiftsCommand = new RelayCommand(async () => await LoadShiftsTabAsync(true), () => !IsLoading);
            ShowShiftDetailsCommand = new RelayCommand<ShiftSessionDto>(ShowShiftDetails);
            PrintShiftCommand = new RelayCommand(async () => await PrintShiftAsync());
            CloseShiftCommand = new RelayCommand(async () => await CloseShiftAsync());
            OpenShiftCommand = new RelayCommand(async () => await OpenShiftAsync());
            LoadReportCommand = new RelayCommand(async () => await LoadPeriodAsync(), () => !IsLoading);
            ClearCommand = new RelayCommand(ClearFilters);
            QuickRangeCommand = new RelayCommand<string>(async key => await ApplyQuickRangeAsync(key));
            PrintReportCommand = new RelayCommand(async () => await PrintReport());

            // Starts the first load without awaiting it, so the constructor returns before the
            // branch, the shifts or the employees arrive.
            InitializeAsync();
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // SetField returns false when the value is unchanged. Returning early then skips
                // three redundant CanExecuteChanged notifications.
                if (!SetField(ref _isLoading, value)) return;
                RefreshCommand?.RaiseCanExecuteChanged();
                SearchShiftsCommand?.RaiseCanExecuteChanged();
                LoadReportCommand?.RaiseCanExecuteChanged();
            }
        }



        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // Index 1 is the period tab. If a shifts load is running, LoadPeriodAsync returns
                // immediately because of IsLoading, and LoadShiftsTabAsync catches up by loading
                // the period at its end.
                if (!SetField(ref _selectedTabIndex, value)) return;
                // أول ما يفتح تبويب "فترة" نحمّل فلاتره وتقريره
                if (value == 1 && !_periodLoaded)
                    LoadPeriodAsync();
            }
        }

        public RelayCommand RefreshCommand { get; }
        public RelayCommand PrintReportCommand { get; }
        public Branches branches { get; set; }
        /// <summary>
        /// Runs three steps in order: the branch, the shifts for the default window, then the
        /// employee list. A failure loading the branch or the employees is swallowed, leaving
        /// branches null or Employees holding only the placeholder. PrintReport re-fetches the
        /// branch when branches is null.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                branches = await Db(() => _branchRepository.GetBranchAsync());
            }
            catch
            {
            }

            // ورديات آخر 48 ساعة (آخر وردية مفتوحة فتح الشاشة)
            await LoadShiftsTabAsync(false);

            // موظفو نقاط البيع في فلتر تبويب "فترة"
            try
            {
                // The query result is appended after the "all employees" placeholder rather than
                // replacing the list, so index 0 keeps meaning no filter.
                foreach (var e in await Db(() => _salesReportRepository.GetShiftEmployeesAsync()))
                    Employees.Add(e);
            }
            catch { }
        }
        /// <summary>
        /// Reloads whichever tab is visible. On the shifts tab it reuses the mode of the last
        /// successful shifts load: the custom range or the preset hours.
        /// </summary>
        private Task RefreshCurrentTabAsync()
                  => SelectedTabIndex == 1 ? LoadPeriodAsync() : LoadShiftsTabAsync(_useCustomRange);

        // ============================================================
        //  تبويبة ورديات آخر 48 ساعة + شريط العمليات
        // ============================================================

        /// <summary>يُطلق عند طلب عرض تفاصيل وردية لينتقل العرض لتبويب الورديات</summary>
        public event Action<ShiftSessionDto> ShiftDetailsRequested;

        // ---- قائمة الورديات ----
        public ObservableCollection<ShiftSessionDto> ShiftsList { get; } = new();
        public ObservableCollection<PosTodaySaleDto> ShiftInvoices { get; } = new();
        public ObservableCollection<PosReturnSalesDto> ShiftReturns { get; } = new();
        public ObservableCollection<PosCategorySalesDto> ShiftCategories { get; } = new();
        public ObservableCollection<PaymentBreakdownRow> ShiftPayments { get; } = new();
        public RelayCommand SearchShiftsCommand { get; }
        public RelayCommand<ShiftSessionDto> ShowShiftDetailsCommand { get; }
        public RelayCommand PrintShiftCommand { get; }
        public RelayCommand CloseShiftCommand { get; }
        public RelayCommand OpenShiftCommand { get; }

        /// <summary>
        /// The preset windows shown to the user; SelectedRangeHours holds the hours of the chosen
        /// one.
        /// </summary>
        public ObservableCollection<ShiftRangeOption> ShiftRangeOptions { get; }

        private int _selectedRangeHours;
        public int SelectedRangeHours
        {
            get => _selectedRangeHours;
            set
            {
                // Changing the preset first copies the new window into the custom date and time
                // fields, then reloads in preset mode. The call is not awaited, so the setter
                // returns before the load finishes.
                if (!SetField(ref _selectedRangeHours, value)) return;
                FillCustomRangeFromHours(value);
                LoadShiftsTabAsync(false);
            }
        }

        private DateTime? _shiftsFromDate;
        public DateTime? ShiftsFromDate { get => _shiftsFromDate; set => SetField(ref _shiftsFromDate, value); }

        /// <summary>
        /// Time strings as typed by the user; Combine parses them after NormalizeNumber and falls
        /// back to midnight if they cannot be parsed.
        /// </summary>
        private string _shiftsFromTime = "00:00";
        public string ShiftsFromTime { get => _shiftsFromTime; set => SetField(ref _shiftsFromTime, value); }

        private DateTime? _shiftsToDate;
        public DateTime? ShiftsToDate { get => _shiftsToDate; set => SetField(ref _shiftsToDate, value); }

        private string _shiftsToTime = "23:59";
        public string ShiftsToTime { get => _shiftsToTime; set => SetField(ref _shiftsToTime, value); }

        private string _shiftsRangeTitle = "";
        public string ShiftsRangeTitle
        {
            get => _shiftsRangeTitle;
            set => SetField(ref _shiftsRangeTitle, value);
        }



        private int _openShiftsCount;
        public int OpenShiftsCount { get => _openShiftsCount; set => SetField(ref _openShiftsCount, value); }
        private int _closedShiftsCount;
        public int ClosedShiftsCount { get => _closedShiftsCount; set => SetField(ref _closedShiftsCount, value); }

        // تجميع الورديات المعروضة حالياً
        private int _rangeBills;
        /// <summary>
        /// Range totals are summed in UpdateRangeTotals from the ShiftSessionDto rows as loaded by
        /// GetShiftsInRangeAsync.
        /// </summary>
        public int RangeBills { get => _rangeBills; set => SetField(ref _rangeBills, value); }
        private double _rangeCash;
        public double RangeCash { get => _rangeCash; set => SetField(ref _rangeCash, value); }
        private double _rangeMada;
        public double RangeMada { get => _rangeMada; set => SetField(ref _rangeMada, value); }
        private double _rangeAjel;
        public double RangeAjel { get => _rangeAjel; set => SetField(ref _rangeAjel, value); }
        private double _rangeCashReturns;
        public double RangeCashReturns { get => _rangeCashReturns; set => SetField(ref _rangeCashReturns, value); }
        private double _rangeMadaReturns;
        public double RangeMadaReturns { get => _rangeMadaReturns; set => SetField(ref _rangeMadaReturns, value); }
        private double _rangeTotal;
        public double RangeTotal { get => _rangeTotal; set => SetField(ref _rangeTotal, value); }
        private double _rangeNet;
        public double RangeNet { get => _rangeNet; set => SetField(ref _rangeNet, value); }

        private bool _hasOpenShift;
        public bool HasOpenShift { get => _hasOpenShift; set => SetField(ref _hasOpenShift, value); }

        /// <summary>
        /// Remembers whether the last successful shifts load used the custom range. Refresh, saving
        /// opening cash, and closing or opening a shift reload with the same mode.
        /// </summary>
        private bool _useCustomRange;
        /// <summary>
        /// Set only while Fill repopulates ShiftsList. Any SelectedShift assignment made in that
        /// window still updates the field and raises PropertyChanged, but skips the detail reload.
        /// </summary>
        private bool _isReloadingShifts;
        /// <summary>
        /// Incremented by each LoadShiftDetailsAsync call. A load that finds the counter moved on
        /// after an await drops its results.
        /// </summary>
        private int _detailsRequest;

        /// <summary>يملأ التواريخ والساعات من عدد الساعات المختار</summary>
        private void FillCustomRangeFromHours(int hours)
        {
            // Ends the window at the current time. For example, hours = 12 at 09:30 gives a
            // from-date of yesterday and a from-time of 21:30, and a to-date of today and a
            // to-time of 09:30. The "HH:mm" format uses the 24-hour clock.
            var to = DateTime.Now;
            var from = to.AddHours(-hours);
            ShiftsFromDate = from.Date;
            ShiftsFromTime = from.ToString("HH:mm");
            ShiftsToDate = to.Date;
            ShiftsToTime = to.ToString("HH:mm");
        }

        /// <summary>
        /// Builds a DateTime from a nullable date and a typed time. A missing date returns the
        /// fallback. A time that parses after normalization is added to midnight of that date, for
        /// example "٠٨:٣٠" becomes "08:30" and gives 08:30. An unparseable time yields midnight of
        /// the date.
        /// </summary>
        private static DateTime Combine(DateTime? date, string time, DateTime fallback)
        {
            if (!date.HasValue) return fallback;
            if (TimeSpan.TryParse(NormalizeNumber(time), System.Globalization.CultureInfo.InvariantCulture, out var ts))
                return date.Value.Date + ts;
            return date.Value.Date;
        }

        /// <summary>تحميل قائمة الورديات</summary>
        /// <param name="useCustomRange">true = من التواريخ/الساعات المخصّصة، false = آخر عدد الساعات المختار</param>
        private async Task LoadShiftsTabAsync(bool useCustomRange)
        {
            // Returns without a message if any load is running, so a second request while loading
            // is simply ignored.
            if (IsLoading) return;

            DateTime from, to;
            if (useCustomRange)
            {
                // Empty date pickers fall back to a 48-hour window ending now. The validation
                // below runs before _useCustomRange or IsLoading change, so rejecting a range
                // leaves the previous mode and list in place.
                from = Combine(ShiftsFromDate, ShiftsFromTime, DateTime.Now.AddHours(-48));
                to = Combine(ShiftsToDate, ShiftsToTime, DateTime.Now);
                if (to < from)
                {
                    MessageBox.Show("وقت النهاية قبل وقت البداية", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ShiftsRangeTitle = $"الورديات من {from:dd/MM hh:mm tt} إلى {to:dd/MM hh:mm tt}";
            }
            else
            {
                // Preset mode recomputes the window from the current time on every load. It also
                // refreshes the custom fields, so switching to a custom search later starts from
                // the window just shown.
                to = DateTime.Now;
                from = to.AddHours(-SelectedRangeHours);
                FillCustomRangeFromHours(SelectedRangeHours);
                ShiftsRangeTitle = $"ورديات آخر {SelectedRangeHours} ساعة";
            }
            // Stored only after the range passed validation, so refresh and the shift actions
            // repeat the last range that was actually used.
            _useCustomRange = useCustomRange;

            IsLoading = true;
            try
            {
                // Captures the selected Id before the list is replaced, so the same shift can be
                // reselected by Id even though the reloaded rows are new objects.
                var previousId = SelectedShift?.Id;
                var shifts = await Db(() => _salesReportRepository.GetShiftsInRangeAsync(from, to));

                // The flag suppresses the detail reload from any selection change made while the
                // list is cleared and refilled. The finally block ensures the flag is reset even
                // if Fill throws.
                _isReloadingShifts = true;
                try { Fill(ShiftsList, shifts); }
                finally { _isReloadingShifts = false; }

                // Totals are computed from the freshly filled list before any detail load changes
                // the selected row.
                UpdateRangeTotals();

                // اختر السابقة، وإلا أول مفتوحة، وإلا أحدث وردية
                var target = ShiftsList.FirstOrDefault(s => s.Id == previousId)
                          ?? ShiftsList.FirstOrDefault(s => s.IsOpen)
                          ?? ShiftsList.FirstOrDefault();
                // Clearing the field directly forces the SelectedShift setter past its equality
                // check, so details reload even when the target is the same instance. When target
                // is null the setter sees no change and returns early, which is why the block
                // below clears the details explicitly.
                _selectedShift = null; // لتتفعّل المراسلة بالتالي
                SelectedShift = target;
                if (target == null)
                {
                    // With no shift in range, editing is cancelled, the header bindings are
                    // cleared, and LoadShiftDetailsAsync(null) empties the tables and cards.
                    CancelOpeningCashEdit();
                    CurrentActiveShift = null;
                    _ = LoadShiftDetailsAsync(null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل الورديات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsLoading = false; }

            // Runs after IsLoading is reset. A switch to the period tab during this load was
            // ignored by LoadPeriodAsync's IsLoading check, so the deferred load happens here.
            if (SelectedTabIndex == 1 && !_periodLoaded)
                await LoadPeriodAsync();
        }

        /// <summary>
        /// Counts and sums across every shift in the list. Closed is derived as the total minus
        /// open: for example 5 shifts with 2 open give 3 closed, and HasOpenShift becomes true.
        /// </summary>
        private void UpdateRangeTotals()
                {
                    OpenShiftsCount = ShiftsList.Count(s => s.IsOpen);
                    ClosedShiftsCount = ShiftsList.Count - OpenShiftsCount;
                    HasOpenShift = OpenShiftsCount > 0;

                    RangeBills = ShiftsList.Sum(s => s.TotalSalesCount);
            RangeCash = ShiftsList.Sum(s => s.TotalCashSales);
            RangeMada = ShiftsList.Sum(s => s.TotalMadaSales);
            RangeAjel = ShiftsList.Sum(s => s.TotalAjelSales);
            RangeCashReturns = ShiftsList.Sum(s => s.TotalCashReturns);
            RangeMadaReturns = ShiftsList.Sum(s => s.TotalMadaReturns);
            RangeTotal = ShiftsList.Sum(s => s.TotalSalesAmount);
            RangeNet = ShiftsList.Sum(s => s.NetSalesAmount);
        }

        private ShiftSessionDto _selectedShift;
        public ShiftSessionDto SelectedShift
        {
            get => _selectedShift;
            set
            {
                // A reference or operator equality check on the DTO. Reassigning the current
                // instance does nothing unless the field was cleared first, which the reload and
                // open-shift paths do.
                if (_selectedShift == value) return;
                _selectedShift = value;
                RaisePropertyChanged(nameof(SelectedShift));
                // During a list reload only the notification goes out, and the caller decides
                // afterwards which shift to select.
                if (_isReloadingShifts) return;
                CancelOpeningCashEdit();
                // Any edit of opening cash is cancelled first so a half-typed value cannot be
                // saved against the newly selected shift. The detail load is started without being
                // awaited.
                CurrentActiveShift = value;
                LoadShiftDetailsAsync(value);
            }
        }

        private ShiftSessionDto _currentActiveShift;
        public ShiftSessionDto CurrentActiveShift
        {
            get => _currentActiveShift;
            set
            {
                // No equality check: each assignment re-raises the four derived properties, so the
                // header text and duration refresh even for the same shift.
                _currentActiveShift = value;
                RaisePropertyChanged(nameof(CurrentActiveShift));
                RaisePropertyChanged(nameof(ShiftTimeRangeText));
                RaisePropertyChanged(nameof(ShiftTimeRangeInline));
                RaisePropertyChanged(nameof(ShiftDurationText));
                RaisePropertyChanged(nameof(IsDisplayedShiftOpen));
            }
        }

        public bool IsDisplayedShiftOpen => CurrentActiveShift?.IsOpen ?? false;

        /// <summary>من متى إلى متى الوردية</summary>
        public string ShiftTimeRangeText
        {
            get
            {
                // An open shift, or a closed one with no CloseDate, shows the "until now" label in
                // place of an end time.
                var s = CurrentActiveShift;
                if (s == null) return "";
                var from = s.OpenDate.ToString("yyyy-MM-dd  hh:mm tt");
                var to = s.IsOpen || !s.CloseDate.HasValue ? "حتى الآن" : s.CloseDate.Value.ToString("yyyy-MM-dd  hh:mm tt");
                return "من " + from + "\nإلى " + to;
            }
        }

        /// <summary>نفس السطر بدون سطر جديد للعرض في شريط الأزرار العلوي</summary>
        public string ShiftTimeRangeInline => ShiftTimeRangeText.Replace("\n", "  ·  ");

        /// <summary>مدة الدوام</summary>
        public string ShiftDurationText
        {
            get
            {
                var s = CurrentActiveShift;
                if (s == null) return "";
                // The duration of an open shift is measured to the current time and is refreshed
                // only when a property change is raised. A negative span is clamped to zero. Hours
                // use TotalHours, so 26 h 30 min shows 26 and 30 rather than wrapping at 24. For
                // example, opened at 08:15 and read at 17:40 gives 9 and 25.
                var end = s.IsOpen || !s.CloseDate.HasValue ? DateTime.Now : s.CloseDate.Value;
                var span = end - s.OpenDate;
                if (span < TimeSpan.Zero) span = TimeSpan.Zero;
                return $"{(int)span.TotalHours} ساعة و {span.Minutes} دقيقة";
            }
        }

        private async Task LoadShiftDetailsAsync(ShiftSessionDto shift)
        {
            // Each call takes a new ticket before awaiting. If the user selects shift A (ticket 1)
            // and then shift B (ticket 2), A's queries finish to find 2 != 1 and return without
            // writing. A null shift also takes a ticket, which cancels any load still in flight.
            int request = ++_detailsRequest;
            if (shift == null)
            {
                ClearShiftDetails();
                return;
            }
            try
            {
                // The four queries run one after another through the lock. The ticket is checked
                // after each one so a stale load stops early instead of queuing more work.
                var summary = await Db(() => _salesReportRepository.GetShiftSalesSummaryAsync(shift.Id));
                if (request != _detailsRequest) return;

                var invoices = await Db(
                    () => _salesReportRepository.GetTodaySalesByShiftAsync(shift.Id));
                if (request != _detailsRequest) return;
                var returns = await Db(
                    () => _salesReportRepository.GetReturnSalesByShiftAsync(shift.Id));
                if (request != _detailsRequest) return;
                var categories = await Db(
                    () => _salesReportRepository.GetCategorySalesByShiftAsync(shift.Id));
                if (request != _detailsRequest) return;

                // بطاقة الملخص من نفس الرقم الموحّد
                shift.ApplySummary(summary);
                // The DTO is updated first so the list row and any later print use the same
                // summary that drives the cards.
                ApplyShiftSummary(shift, summary);

                Fill(ShiftInvoices, invoices);
                Fill(ShiftReturns, returns);
                Fill(ShiftCategories, categories);

                // The payment table is built from the summary rather than from the invoice list,
                // with sales and returns for each of the three pay-method labels.
                Fill(ShiftPayments, new[]
                {
                    new PaymentBreakdownRow { PayMethod="نقد", Sales=summary.CashAmount, Returns=summary.CashReturnsAmount },
                    new PaymentBreakdownRow { PayMethod="شبكة", Sales=summary.MadaAmount, Returns=summary.MadaReturnsAmount },
                    new PaymentBreakdownRow { PayMethod="آجل", Sales=summary.AjelAmount, Returns=summary.AjelReturnsAmount },
                });

                // Discount and the invoice total come from the invoice rows, while the average
                // bill comes from the summary. The average is guarded against zero: 10 bills
                // totalling 1250 give 125, and 0 bills give 0.
                ShiftDiscount = invoices.Sum(x => x.Discount);
                ShiftAverageBill = summary.TotalCount > 0 ? summary.TotalAmount / summary.TotalCount : 0;
                ShiftInvoicesTotal = invoices.Sum(x => x.Total);
                ShiftCategoryQty = categories.Sum(x => (double)x.Quantity);
                ShiftCategoryTotal = categories.Sum(x => (double)x.Total);
                ShiftReturnsListTotal = returns.Sum(x => (double)x.Total);

                // Re-raised here so an open shift's duration updates each time its details reload.
                RaisePropertyChanged(nameof(ShiftDurationText));
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل تفاصيل الوردية: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyShiftSummary(ShiftSessionDto shift, ShiftSummaryDto summary)
        {
            ShiftOpeningCash = shift.OpeningCash;
            ShiftTotalCount = summary.TotalCount;
            ShiftTotalAmount = summary.TotalAmount;
            ShiftCashSalesAmount = summary.CashAmount;
            ShiftMadaAmount = summary.MadaAmount;
            ShiftAjelAmount = summary.AjelAmount;
            ShiftReturnsAmount = summary.ReturnsAmount;
            ShiftReturnsCount = summary.ReturnsCount;
            ShiftCashReturnsAmount = summary.CashReturnsAmount;
            ShiftMadaReturnsAmount = summary.MadaReturnsAmount;
            ShiftAjelReturnsAmount = summary.AjelReturnsAmount;
            ShiftNetSales = summary.NetSales;
            ShiftNetMada = summary.NetMada;

            // A closed shift shows its stored expected and actual closing cash. The difference is
            // actual minus expected, with a missing actual counted as 0: expected 1500 and actual
            // 1480 give -20, and no actual gives -1500.
            if (!shift.IsOpen)
            {
                ShiftExpectedCash = shift.ExpectedClosingCash;
                ShiftActualCash = shift.ActualClosingCash;
                ShiftCashDifference = (shift.ActualClosingCash ?? 0) - shift.ExpectedClosingCash;
                ShiftStatusLabel = "مغلقة";
            }
            else
            {
                // An open shift has no closing count yet, so expected cash is projected as opening
                // cash plus the summary's NetCash, and the difference is left at 0.
                ShiftExpectedCash = shift.OpeningCash + summary.NetCash; // عرض فقط
                ShiftActualCash = null;
                ShiftCashDifference = 0;
                ShiftStatusLabel = "مفتوحة حاليًا";
            }
        }

        /// <summary>
        /// Resets every detail collection and card to empty or zero, and the actual cash to null so
        /// that no closing figure shows.
        /// </summary>
        private void ClearShiftDetails()
        {
            ShiftInvoices.Clear();
            ShiftReturns.Clear();
            ShiftCategories.Clear();
            ShiftPayments.Clear();
            ShiftTotalCount = ShiftReturnsCount = 0;
            ShiftTotalAmount = ShiftCashSalesAmount = ShiftMadaAmount = ShiftAjelAmount = 0;
            ShiftReturnsAmount = ShiftCashReturnsAmount = ShiftMadaReturnsAmount = ShiftAjelReturnsAmount = 0;
            ShiftNetSales = ShiftDiscount = ShiftAverageBill = 0;
            ShiftInvoicesTotal = ShiftCategoryQty = ShiftCategoryTotal = ShiftReturnsListTotal = 0;
            ShiftOpeningCash = ShiftExpectedCash = ShiftCashDifference = 0;
            ShiftActualCash = null;
            ShiftNetMada = 0;
            ShiftStatusLabel = "";
        }

        /// <summary>يختار الوردية في القائمة ويطلب من الخارج الانتقال لتبويب الورديات</summary>
        private void ShowShiftDetails(ShiftSessionDto shift)
        {
            // Assigning SelectedShift loads the details even when the shift is not in ShiftsList.
            // The event lets the view switch tabs afterwards.
            if (shift == null) return;
            SelectedShift = shift; // يحمّل التفاصيل أيضاً إن كان خارج نطاق القائمة
            ShiftDetailsRequested?.Invoke(shift);
        }

        // ---------- بطاقة ملخص الوردية ----------
        private double _shiftOpeningCash;
        public double ShiftOpeningCash { get => _shiftOpeningCash; set => SetField(ref _shiftOpeningCash, value); }
        private double _shiftExpectedCash;
        public double ShiftExpectedCash { get => _shiftExpectedCash; set => SetField(ref _shiftExpectedCash, value); }
        private double _shiftCashDifference;
        public double ShiftCashDifference { get => _shiftCashDifference; set => SetField(ref _shiftCashDifference, value); }

        private double? _shiftActualCash;
        public double? ShiftActualCash { get => _shiftActualCash; set => SetField(ref _shiftActualCash, value); }

        private string _shiftStatusLabel = "";
        public string ShiftStatusLabel { get => _shiftStatusLabel; set => SetField(ref _shiftStatusLabel, value); }

        private int _shiftTotalCount;
        public int ShiftTotalCount { get => _shiftTotalCount; set => SetField(ref _shiftTotalCount, value); }
        private int _shiftReturnsCount;
        public int ShiftReturnsCount { get => _shiftReturnsCount; set => SetField(ref _shiftReturnsCount, value); }
        private double _shiftTotalAmount;
        public double ShiftTotalAmount { get => _shiftTotalAmount; set => SetField(ref _shiftTotalAmount, value); }
        private double _shiftCashSalesAmount;
        public double ShiftCashSalesAmount { get => _shiftCashSalesAmount; set => SetField(ref _shiftCashSalesAmount, value); }
        private double _shiftMadaAmount;
        public double ShiftMadaAmount { get => _shiftMadaAmount; set => SetField(ref _shiftMadaAmount, value); }
        private double _shiftAjelAmount;
        public double ShiftAjelAmount { get => _shiftAjelAmount; set => SetField(ref _shiftAjelAmount, value); }
        private double _shiftReturnsAmount;
        public double ShiftReturnsAmount { get => _shiftReturnsAmount; set => SetField(ref _shiftReturnsAmount, value); }
        private double _shiftCashReturnsAmount;
        public double ShiftCashReturnsAmount { get => _shiftCashReturnsAmount; set => SetField(ref _shiftCashReturnsAmount, value); }
        private double _shiftMadaReturnsAmount;
        public double ShiftMadaReturnsAmount { get => _shiftMadaReturnsAmount; set => SetField(ref _shiftMadaReturnsAmount, value); }
        private double _shiftAjelReturnsAmount;
        public double ShiftAjelReturnsAmount { get => _shiftAjelReturnsAmount; set => SetField(ref _shiftAjelReturnsAmount, value); }
        private double _shiftNetSales;
        public double ShiftNetSales { get => _shiftNetSales; set => SetField(ref _shiftNetSales, value); }
        private double _shiftNetMada;
        public double ShiftNetMada { get => _shiftNetMada; set => SetField(ref _shiftNetMada, value); }
        private double _shiftDiscount;
        public double ShiftDiscount { get => _shiftDiscount; set => SetField(ref _shiftDiscount, value); }
        private double _shiftAverageBill;
        public double ShiftAverageBill { get => _shiftAverageBill; set => SetField(ref _shiftAverageBill, value); }
        private double _shiftInvoicesTotal;
        public double ShiftInvoicesTotal { get => _shiftInvoicesTotal; set => SetField(ref _shiftInvoicesTotal, value); }
        private double _shiftCategoryQty;
        public double ShiftCategoryQty { get => _shiftCategoryQty; set => SetField(ref _shiftCategoryQty, value); }
        private double _shiftCategoryTotal;
        public double ShiftCategoryTotal { get => _shiftCategoryTotal; set => SetField(ref _shiftCategoryTotal, value); }
        private double _shiftReturnsListTotal;
        public double ShiftReturnsListTotal { get => _shiftReturnsListTotal; set => SetField(ref _shiftReturnsListTotal, value); }

        // =============== العهدة / الصندوق ===============
        private bool _isEditingOpeningCash;
        public bool IsEditingOpeningCash { get => _isEditingOpeningCash; set => SetField(ref _isEditingOpeningCash, value); }

        private string _openingCashInput = "";
        public string OpeningCashInput { get => _openingCashInput; set => SetField(ref _openingCashInput, value); }

        private RelayCommand _editOpeningCashCommand;
        /// <summary>
        /// Created on first access. The edit starts from the current opening cash formatted with
        /// the invariant culture and up to two decimals, for example 300 becomes "300" and 250.5
        /// becomes "250.5", so it parses back with the same culture on save.
        /// </summary>
        public RelayCommand EditOpeningCashCommand => _editOpeningCashCommand ??= new RelayCommand(() =>
        {
            if (CurrentActiveShift == null) return;
            OpeningCashInput = ShiftOpeningCash.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            IsEditingOpeningCash = true;
        });

        private RelayCommand _saveOpeningCashCommand;
        public RelayCommand SaveOpeningCashCommand => _saveOpeningCashCommand ??= new RelayCommand(async () => await SaveOpeningCashAsync());

        private RelayCommand _cancelOpeningCashCommand;
        public RelayCommand CancelOpeningCashCommand => _cancelOpeningCashCommand ??= new RelayCommand(CancelOpeningCashEdit);

        /// <summary>
        /// Also called on every selection change and reload, so edit mode never outlives the shift
        /// it was opened for.
        /// </summary>
        private void CancelOpeningCashEdit()
        {
            IsEditingOpeningCash = false;
            OpeningCashInput = "";
        }

        private async Task SaveOpeningCashAsync()
        {
            var shift = CurrentActiveShift;
            if (shift == null) return;

            // The input is normalized before parsing, so Arabic-Indic digits, the Arabic decimal
            // separator, thousands separators and spaces are accepted. For example, "١٬٢٥٠٫٥"
            // becomes "1250.5". Values that fail to parse, and negative values, are rejected with
            // a warning.
            if (!double.TryParse(NormalizeNumber(OpeningCashInput),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var newValue) || newValue < 0)
            {
                MessageBox.Show("اكتب مبلغ صحيح للعهدة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A change smaller than 0.001 is treated as no change: edit mode closes and nothing is
            // written.
            if (Math.Abs(newValue - shift.OpeningCash) < 0.001)
            {
                CancelOpeningCashEdit();
                return;
            }
            // Only a closed shift asks for confirmation, because its expected cash and difference
            // depend on the opening amount. Any answer other than Yes leaves edit mode open.
            if (!shift.IsOpen && MessageBox.Show(
                    "الوردية مقفولة، تعديل العهدة بيغيّر الكاش المتوقع والفرق. متأكد؟",
                    "تأكيد", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // Db takes a query that returns a value, so the update is wrapped in a lambda that
                // returns true. The current user's full name is passed along and is null when
                // nobody is signed in.
                await Db(async () =>
                {
                    await _shiftSessionRepository.UpdateOpeningCashAsync(
                        shift.Id, newValue, SessionService.CurrentUser?.FullName);
                    return true;
                });
                CancelOpeningCashEdit();
                // The whole list reloads in the last-used mode, and the same shift is reselected
                // by Id with the new figures. If another load is running, this reload is skipped.
                await LoadShiftsTabAsync(_useCustomRange);
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء حفظ العهدة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task PrintShiftAsync()
        {
            var shift = CurrentActiveShift;
            if (shift == null)
            {
                MessageBox.Show("ما فيه وردية للطباعة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // The summary is fetched again right before printing and applied to the DTO, so
                // the printout reflects the latest figures rather than those from the last detail
                // load.
                var summary = await Db(
                    () => _salesReportRepository.GetShiftSalesSummaryAsync(shift.Id));
                shift.ApplySummary(summary);

                // An empty branch name is used when the branch never loaded.
                var report = new ShiftPrintReport(shift, branches?.BranchName ?? "");
                report.CreateDocument();
                report.Print("");
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء الطباعة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task CloseShiftAsync()
        {
            var shift = CurrentActiveShift;
            if (shift == null) { MessageBox.Show("ما فيه وردية محددة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!shift.IsOpen) { MessageBox.Show("هذي الوردية مقفولة أصلاً", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            // The dialog is owned by the active window. Only a true dialog result triggers a
            // reload, so cancelling leaves the list as it was.
            var wnd = new CloseShiftWindow(_shiftSessionRepository, _salesReportRepository, shift) { Owner = ActiveWindow() };
            if (wnd.ShowDialog() == true)
                await LoadShiftsTabAsync(_useCustomRange);
        }

        private async Task OpenShiftAsync()
        {
            // An Id of 0, meaning no signed-in user, is rejected before the dialog opens. The
            // branch falls back to Id 0 and an empty name when it has not loaded.
            var empId = SessionService.CurrentUser?.Id ?? 0;
            var empName = SessionService.CurrentUser?.FullName ?? "";
            if (empId <= 0)
            {
                MessageBox.Show("لازم تسجّل دخولك أولًا", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var wnd = new OpenShiftWindow(_shiftSessionRepository, empId, empName, branches?.Id ?? 0, branches?.BranchName ?? "") { Owner = ActiveWindow() };
            if (wnd.ShowDialog() == true)
            {
                // Clearing the selection makes the reload's previous Id null, so the selection
                // falls to the first open shift, which is normally the one just opened, rather
                // than the previously selected shift.
                _selectedShift = null;
                await LoadShiftsTabAsync(_useCustomRange);
            }
        }

        // ============================================================
        //  تبويبة "فترة"
        // ============================================================

        private bool _periodLoaded;

        // ---------- الفلاتر ----------
        public RelayCommand LoadReportCommand { get; }
        /// <summary>
        /// Resets the period filters to their defaults without reloading the report.
        /// </summary>
        public RelayCommand ClearCommand { get; }
        /// <summary>
        /// Receives a key string from the view. ApplyQuickRangeAsync sets the dates for known keys
        /// and ignores anything else.
        /// </summary>
        public RelayCommand<string> QuickRangeCommand { get; }

        private DateTime? _fromDate;
        public DateTime? FromDate { get => _fromDate; set => SetField(ref _fromDate, value); }

        private DateTime? _toDate;
        public DateTime? ToDate { get => _toDate; set => SetField(ref _toDate, value); }

        private string _reportPeriodText = "";
        public string ReportPeriodText { get => _reportPeriodText; set => SetField(ref _reportPeriodText, value); }

        public ObservableCollection<EmployeeLookupDto> Employees { get; } = new();

        private EmployeeLookupDto _selectedEmployee;
        public EmployeeLookupDto SelectedEmployee { get => _selectedEmployee; set => SetField(ref _selectedEmployee, value); }

        public ObservableCollection<string> PayMethodOptions { get; }
        private string _selectedPayMethod;
        /// <summary>القيم من الداتا نفسها: نقد / شبكة / آجل — "الكل" لا فلترة</summary>
        public string SelectedPayMethod { get => _selectedPayMethod; set => SetField(ref _selectedPayMethod, value); }

        /// <summary>
        /// Rebuilt on each period load from the shifts found in the chosen dates and employee, with
        /// the "all shifts" entry (Id 0) first.
        /// </summary>
        public ObservableCollection<ShiftLookupItem> PeriodShiftOptions { get; } = new();

        private ShiftLookupItem _selectedPeriodShift;
        public ShiftLookupItem SelectedPeriodShift { get => _selectedPeriodShift; set => SetField(ref _selectedPeriodShift, value); }

        // ---------- الإجماليات ----------
        private double _summaryTotalSales;
        public double SummaryTotalSales { get => _summaryTotalSales; set => SetField(ref _summaryTotalSales, value); }
        private double _summaryTotalDiscount;
        public double SummaryTotalDiscount { get => _summaryTotalDiscount; set => SetField(ref _summaryTotalDiscount, value); }
        private double _summaryNetSales;
        public double SummaryNetSales { get => _summaryNetSales; set => SetField(ref _summaryNetSales, value); }
        private double _summaryAverageBill;
        public double SummaryAverageBill { get => _summaryAverageBill; set => SetField(ref _summaryAverageBill, value); }
        private int _summaryBillCount;
        public int SummaryBillCount { get => _summaryBillCount; set => SetField(ref _summaryBillCount, value); }
        private int _summaryReturnCount;
        public int SummaryReturnCount { get => _summaryReturnCount; set => SetField(ref _summaryReturnCount, value); }

        private int _returnsTotalBills;
        public int ReturnsTotalBills { get => _returnsTotalBills; set => SetField(ref _returnsTotalBills, value); }
        private int _paymentTotalBills;
        public int PaymentTotalBills { get => _paymentTotalBills; set => SetField(ref _paymentTotalBills, value); }
        private int _employeesShiftCount;
        public int EmployeesShiftCount { get => _employeesShiftCount; set => SetField(ref _employeesShiftCount, value); }

        private double _returnsTotalSales;
        public double ReturnsTotalSales { get => _returnsTotalSales; set => SetField(ref _returnsTotalSales, value); }
        private double _paymentTotalSales;
        public double PaymentTotalSales { get => _paymentTotalSales; set => SetField(ref _paymentTotalSales, value); }
        private double _categoryTotalQty;
        public double CategoryTotalQty { get => _categoryTotalQty; set => SetField(ref _categoryTotalQty, value); }
        private double _categoryTotalSales;
        public double CategoryTotalSales { get => _categoryTotalSales; set => SetField(ref _categoryTotalSales, value); }
        private double _employeesReturnsTotal;
        public double EmployeesReturnsTotal { get => _employeesReturnsTotal; set => SetField(ref _employeesReturnsTotal, value); }
        private double _returnsCashTotal;
        public double ReturnsCashTotal { get => _returnsCashTotal; set => SetField(ref _returnsCashTotal, value); }
        private double _returnsMadaTotal;
        public double ReturnsMadaTotal { get => _returnsMadaTotal; set => SetField(ref _returnsMadaTotal, value); }

        // ---------- الجداول ----------
        public ObservableCollection<PosTodaySaleDto> PeriodSales { get; } = new();
        public ObservableCollection<PosPaymentSalesDto> PeriodPayments { get; } = new();
        public ObservableCollection<PosCategorySalesDto> PeriodCategories { get; } = new();
        public ObservableCollection<PosEmployeeSalesDto> PeriodEmployees { get; } = new();
        public ObservableCollection<PosReturnSalesDto> PeriodReturns { get; } = new();

        // ---------- بحث الفواتير ----------
        public ICollectionView PeriodSalesView { get; }

        private string _invoiceSearchText = "";
        public string InvoiceSearchText
        {
            get => _invoiceSearchText;
            // Re-runs FilterInvoice over the view only when the text actually changed.
            set { if (SetField(ref _invoiceSearchText, value)) PeriodSalesView.Refresh(); }
        }

        private bool FilterInvoice(object item)
        {
            // Matching is a substring test on the normalized bill number, so "12" matches bills
            // 12, 120 and 312. Blank text shows every row, and items that are not sale rows are
            // hidden once a search is active.
            if (string.IsNullOrWhiteSpace(InvoiceSearchText)) return true;
            var s = NormalizeNumber(InvoiceSearchText);
            return item is PosTodaySaleDto x && x.BillNumber.ToString().Contains(s);
        }

        private async Task ApplyQuickRangeAsync(string key)
        {
            var today = DateTime.Today;
            // Keys that are not recognized return before any load, leaving the dates untouched.
            switch (key)
            {
                case "Today":
                    FromDate = today; ToDate = today; break;
                case "Yesterday":
                    FromDate = today.AddDays(-1); ToDate = today.AddDays(-1); break;
                case "Week":
                    // DayOfWeek numbers Sunday as 0 and Saturday as 6, and adding 1 modulo 7
                    // counts days back to the most recent Saturday. On a Saturday diff is 0. On a
                    // Wednesday (3) diff is 4, which reaches back to Saturday.
                    int diff = ((int)today.DayOfWeek + 1) % 7;   // الأسبوع يبدأ من السبت
                    FromDate = today.AddDays(-diff); ToDate = today; break;
                case "Month":
                    FromDate = new DateTime(today.Year, today.Month, 1); ToDate = today; break;
                default:
                    return;
            }
            await LoadPeriodAsync();
        }

        // ============================================================
        //  التحميل
        // ============================================================

        private async Task LoadPeriodAsync()
        {
            // Shares the IsLoading guard with the shifts load, so the two tabs never load at once
            // and a call during either load does nothing.
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                // نطاق من اليوم الأول إلى اليوم الأخير (شاملين)؛ يُرسل للاستعلام كـ [من، إلى+1)
                DateTime from = (FromDate ?? DateTime.Today).Date;
                DateTime to = (ToDate ?? DateTime.Today).Date;
                // Dates entered in reverse order are swapped and written back to the pickers. For
                // example, From = 10th and To = 7th becomes 7th to 10th.
                if (to < from) { (from, to) = (to, from); FromDate = from; ToDate = to; }
                ReportPeriodText = from == to
                    ? from.ToString("dd/MM/yyyy")
                    : $"من {from:dd/MM/yyyy} إلى {to:dd/MM/yyyy}";

                // A lifted comparison: a null employee or the placeholder's Id 0 both give a null
                // filter.
                long? empId = SelectedEmployee?.Id > 0 ? SelectedEmployee.Id : null;
                // The shift choice is remembered by Id because the shift list is about to be
                // rebuilt.
                long keepShiftId = SelectedPeriodShift?.Id ?? 0;

                // (1) الورديات الموجودة في الفترة → قائمة اختيار الوردية
                var tempShifts = await Db(() => _salesReportRepository
                    .GetShiftsReportAsync(empId, null, from, to.AddDays(1)));

                PeriodShiftOptions.Clear();
                PeriodShiftOptions.Add(new ShiftLookupItem(0, "كل الورديات"));
                foreach (var s in tempShifts)
                    PeriodShiftOptions.Add(new ShiftLookupItem(s.Id, $"#{s.Id} — {s.EmpName}"));
                // If the remembered shift is not among the shifts found for the new dates or
                // employee, the choice falls back to "all shifts".
                SelectedPeriodShift = PeriodShiftOptions.FirstOrDefault(x => x.Id == keepShiftId)
                                      ?? PeriodShiftOptions[0];

                // (2) التقرير الرئيسي مطابق للوردية المختارة بالضبط
                var filter = new PosPeriodFilterDto
                {
                    From = from,
                    To = to.AddDays(1),                 // نهاية مفتوحة (To+1)
                    EmpId = empId,
                    ShiftId = SelectedPeriodShift.Id > 0 ? SelectedPeriodShift.Id : null,
                    PayMethod = SelectedPayMethod == AllLabel ? null : SelectedPayMethod,
                };

                // A single query returns all five tables, and each one is copied into its bound
                // collection below, with a null table leaving that grid empty.
                var r = await Db(() => _salesReportRepository.GetPeriodReportAsync(filter));

                Fill(PeriodSales, r.Sales);
                Fill(PeriodPayments, r.Payments);
                Fill(PeriodCategories, r.Categories);
                Fill(PeriodEmployees, r.Employees);
                Fill(PeriodReturns, r.Returns);

                // ---------- الإجماليات ----------
                SummaryTotalSales = PeriodSales.Sum(x => x.Total);
                SummaryBillCount = PeriodSales.Count;
                SummaryTotalDiscount = PeriodSales.Sum(x => x.Discount);
                ReturnsTotalBills = PeriodReturns.Count;
                ReturnsTotalSales = PeriodReturns.Sum(x => (double)x.Total);
                SummaryReturnCount = PeriodReturns.Count;
                // A bill's Total is already after its discount, so net is sales minus returns,
                // as on the shift tab.
                SummaryNetSales = SummaryTotalSales - ReturnsTotalSales;
                // Guarded against zero bills. For example, 4 bills totalling 600 give 150.
                SummaryAverageBill = SummaryBillCount > 0 ? SummaryTotalSales / SummaryBillCount : 0;

                PaymentTotalBills = PeriodPayments.Sum(x => x.BillCount);
                PaymentTotalSales = PeriodPayments.Sum(x => x.Total);

                CategoryTotalQty = PeriodCategories.Sum(x => (double)x.Quantity);
                CategoryTotalSales = PeriodCategories.Sum(x => (double)x.Total);

                EmployeesShiftCount = PeriodEmployees.Sum(x => x.ShiftCount);
                EmployeesReturnsTotal = PeriodEmployees.Sum(x => x.ReturnsTotal);

                // Returns are split by exact match on the stored pay-method text, so returns under
                // any other label count in ReturnsTotalSales but in neither of these two.
                ReturnsCashTotal = PeriodReturns.Where(x => x.PayMethod == "نقد").Sum(x => (double)x.Total);
                ReturnsMadaTotal = PeriodReturns.Where(x => x.PayMethod == "شبكة").Sum(x => (double)x.Total);

                // Set only after a load succeeds, so a failed first load leaves the tab to retry
                // on the next visit or print.
                _periodLoaded = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل التقرير: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsLoading = false; }
        }

        private async Task PrintReport()
        {
            // تأكيد تحميل التقرير قبل الطباعة
            if (!_periodLoaded)
                await LoadPeriodAsync();

            // The user picks sections by key. Each key turns on one or more named bands in the
            // report layout below.
            var sectionsDialog = new PrintSectionsDialog(new List<PrintSectionItem>
            {
                new() { Key = "Summary",      DisplayName = "الإجماليات (نقد / شبكة / عهدة)" },
                new() { Key = "Payment",      DisplayName = "المبيعات حسب طرق الدفع" },
                new() { Key = "CashierSales", DisplayName = "مبيعات الموظفين" },
                new() { Key = "ShiftSales",   DisplayName = "فواتير الوردية المختارة" },
                new() { Key = "TodaySales",   DisplayName = "فواتير الفترة - تفاصيل" },
                new() { Key = "ReturnSales",  DisplayName = "مرتجعات المبيعات" },
                new() { Key = "Category",     DisplayName = "المبيعات حسب الأقسام" },
            })
            { Owner = ActiveWindow() };

            // Closing or cancelling the dialog prints nothing.
            if (sectionsDialog.ShowDialog() != true) return;

            var selectedKeys = new HashSet<string>(sectionsDialog.SelectedKeys);

            try
            {
                // Fetches the branch again if InitializeAsync failed to load it, so the header can
                // show its name.
                if (branches == null)
                {
                    var branch = await Db(() => _branchRepository.GetBranchAsync());
                    branches = branch;
                }
                var paymentRows = PeriodPayments.ToList();
                var header = new { BranchName = branches?.BranchName ?? "" };
                // The period header takes the picker dates as they stand, or today when a picker
                // is empty. The other members are sent as fixed values.
                var period = new
                {
                    From = FromDate ?? DateTime.Today,
                    To = ToDate ?? DateTime.Today,
                    AllPayments = false,
                    Employee = "",
                    PayMethod = ""
                };

                var categories = PeriodCategories
                    .Select(x => new { Total = (double)x.Total, CategoryName = x.CategoryName })
                    .ToList();
                // These two lists are sent empty under their model names.
                var items = new List<object>();
                var overdue = new List<object>();
                var users = PeriodEmployees
                    .Select(x => new { CashierName = x.CashierName, BillCount = x.BillCount, Total = (double)x.Total })
                    .ToList();
                // This section is built from ShiftInvoices, the invoices of the shift selected on
                // the shifts tab, and not from the period data.
                var hour = ShiftInvoices
                    .Select(x => new
                    {
                        BillNumber = x.BillNumber,
                        Time = x.Time,
                        EmployeeName = x.EmployeeName,
                        Total = (double)x.Total
                    })
                    .ToList();
                var daily = PeriodSales
                    .Select(x => new
                    {
                        Time = x.Time,
                        BillNumber = x.BillNumber,
                        EmployeeName = x.EmployeeName,
                        PayMethod = x.PayMethod,
                        Total = (double)x.Total
                    })
                    .ToList();
                var returns = PeriodReturns
                    .Select(x => new
                    {
                        Time = x.Time,
                        ReturnBillNumber = x.ReturnBillNumber,
                        BillNumber = x.BillNumber,
                        EmployeeName = x.EmployeeName,
                        Total = (double)x.Total
                    })
                    .ToList();

                // The property names become the JSON member names that the report's bands bind to,
                // so renaming one here detaches its section in the layout.
                var model = new
                {
                    PaymentsTable = paymentRows,
                    Header = header,
                    Period = period,
                    PeriodWiseCategories = categories,
                    PeriodWisegeneralDiscounts = items,
                    PeriodWiseOverDue = overdue,
                    PeriodWiseUsers = users,
                    todaysales = hour,
                    TodayPaymentsSell = daily,
                    TodayReturnsSell = returns
                };

                // The layout is read from a Reports folder under the application's base directory.
                // A missing file raises an exception, which is caught below and shown as a print
                // error.
                string reportPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports", "PosReport.repx");
                if (!File.Exists(reportPath))
                    throw new FileNotFoundException("ملف تقرير نقاط البيع غير موجود", reportPath);

                var report = DevExpress.XtraReports.UI.XtraReport.FromFile(reportPath, true);

                // The anonymous model is serialized to JSON and loaded into a JsonDataSource, and
                // Fill populates the source before it is attached to the report.
                var json = System.Text.Json.JsonSerializer.Serialize(model);
                var jsonSource = new DevExpress.DataAccess.Json.JsonDataSource
                {
                    JsonSource = new DevExpress.DataAccess.Json.CustomJsonSource(json)
                };
                jsonSource.Fill();
                report.DataSource = jsonSource;

                // The Payment key turns on three bands together. ItemsSell and DetailReport2 are
                // always hidden whatever the user picked.
                SetBandVisible(report, "DetailReport6", selectedKeys.Contains("Summary"));   // Summary
                SetBandVisible(report, "DetailReport", selectedKeys.Contains("Payment"));
                SetBandVisible(report, "DetailReport3", selectedKeys.Contains("Payment"));
                SetBandVisible(report, "DetailReport4", selectedKeys.Contains("Payment"));

                SetBandVisible(report, "CategorySell", selectedKeys.Contains("Category"));   // Category
                SetBandVisible(report, "CashierSell", selectedKeys.Contains("CashierSales"));   // Users
                SetBandVisible(report, "ShiftSell", selectedKeys.Contains("ShiftSales"));   // Hour
                SetBandVisible(report, "TodaySell", selectedKeys.Contains("TodaySales"));   // Daily
                SetBandVisible(report, "ReturnSell", selectedKeys.Contains("ReturnSales"));  // Returns
                SetBandVisible(report, "ItemsSell", false);

                SetBandVisible(report, "DetailReport2", false);
                report.CreateDocument();
                report.Print("");
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء الطباعة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>ضبط إظهار الـ Band في التقرير إن وُجد</summary>
        private static void SetBandVisible(DevExpress.XtraReports.UI.XtraReport report, string bandName, bool visible)
        {
            // Looks the band up by name in the report's band collection. A name that is not found
            // leaves the layout untouched instead of throwing.
            var band = report.Bands[bandName];
            if (band != null)
                band.Visible = visible;
        }

        private void ClearFilters()
        {
            FromDate = DateTime.Today;
            ToDate = DateTime.Today;
            // The first entries are the "all" placeholders added at startup, so this resets both
            // filters to no filtering.
            SelectedEmployee = Employees.FirstOrDefault();
            SelectedPayMethod = AllLabel;
            SelectedPeriodShift = PeriodShiftOptions.FirstOrDefault();
            // Clearing the search text refreshes the invoice view through the property setter.
            InvoiceSearchText = "";
        }

        // ============================================================
        //  أدوات الداتا
        // ============================================================

        /// <summary>تنفيذ الاستعلام تحت القفل بحيث لا يعمل استعلامان في نفس الوقت</summary>
        private async Task<T> Db<T>(Func<Task<T>> query)
        {
            // The semaphore holds one slot, so a second caller waits asynchronously here until the
            // first query completes. The release in finally frees the slot even if the query
            // throws, which is then passed on to the caller.
            await _dbLock.WaitAsync();
            try
            {
                return await query();
            }
            finally
            {
                _dbLock.Release();
            }
        }

        private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            // Replaces the contents in place rather than swapping the collection, so bindings keep
            // the same instance. A null source leaves the collection empty.
            target.Clear();
            if (items == null) return;
            foreach (var item in items) target.Add(item);
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Compares with the type's default equality comparer and raises PropertyChanged only
            // on a real change. The bool result lets setters run their side effects only when the
            // value changed.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Prefers the window that currently has focus and falls back to the main window. The
        /// result is null when there is no current Application.
        /// </summary>
        private static System.Windows.Window ActiveWindow()
            => System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
               ?? System.Windows.Application.Current?.MainWindow;

        /// <summary>توحيد الأرقام: تحويل الأرقام العربية إلى إنجليزية وحذف الفواصل والفراغات</summary>
        private static string NormalizeNumber(string s)
        {
            // Blank or null input becomes the empty string, which then fails TimeSpan and double
            // parsing, and matches every row when searching.
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;

            var sb = new StringBuilder();
            var normalized = s.Trim();

            foreach (char ch in normalized)
            {
                // أرقام عربية شرقية ٠١٢٣٤٥٦٧٨٩
                if (ch >= '\u0660' && ch <= '\u0669')
                {
                    // Each digit maps by its offset from the range start. For example, U+0663 is 3
                    // above U+0660 and becomes '3'.
                    sb.Append((char)('0' + (ch - '\u0660')));
                    continue;
                }
                // Eastern Arabic-Indic numerals U+06F0–06F9 (Farsi/Urdu style)
                if (ch >= '\u06F0' && ch <= '\u06F9')
                {
                    sb.Append((char)('0' + (ch - '\u06F0')));
                    continue;
                }
                // Arabic decimal separator U+066B → ASCII .
                if (ch == '\u066B')
                {
                    sb.Append('.');
                    continue;
                }

                // Commas, the Arabic thousands separator and ordinary spaces are dropped, so "1,
                // 250" becomes "1250". Any other character is kept as-is.
                if (ch == ',' || ch == '\u066C' || ch == '\u0020') // ,  ٬ and space
                    continue;

                sb.Append(ch);
            }

            return sb.ToString();
        }
    }
}
