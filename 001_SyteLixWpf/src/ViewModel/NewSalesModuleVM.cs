/*
 * Drives the sales screen as one part of the NewSalesModuleVM partial class: the constructor
 * stores the repositories and services, registers messenger handlers, starts a one-second clock
 * timer and opens the customer display on a fixed serial port. Cashier mode needs both an
 * application property and the logged-in user's flag. In that mode the bill-number list and the
 * employee list shrink to the current user and the active shift, and CanOpenBillAsync applies the
 * same shift rule to a single bill. Permission flags read from Application.Current.Properties feed
 * ClampDiscountToAllowed, ApplyLineRules and EnsurePaymentSelected. These adjust the current Bill
 * in place and warn the user instead of throwing.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using ClosedXML.Excel;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using MimeKit.Cryptography;
using Newtonsoft.Json;
using Ninject;
using SyteLix.Data;
using SyteLix.Data.Entities;
using SyteLix.Data.Dto; 
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Helpers;
using ZXing;
using ZXing.Common;
using System;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using calculator = System.Windows.Controls.Primitives;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using ZXing;
using ZXing.Common;


namespace SyteLix.Wpf.ViewModel
{
    // -فيو مودل المبيعات الأساسية

    public partial class NewSalesModuleVM : ViewModelBase
    {
        /// <summary>
        /// The constructor null-checks only the first five of these. The terminal, setup,
        /// shift-session and permission dependencies are stored as given and may be null, and
        /// GetCurrentShiftIdAsync allows for this by returning null when the shift repository is
        /// absent.
        /// </summary>
        private readonly IStockItemRepository _stockItemRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IEmployeeRepository _employeeRepository;
        private readonly ISellBillRepository _sellBillRepository;
        private readonly IBranchRepository _branchRepository;
        private readonly SyteLix.Wpf.MadaIntegration.ITerminalPaymentService _terminalService;
        private readonly SyteLix.Data.Repositories.Local.ISetupRepository _setupRepository;
        private readonly IShiftSessionRepository _shiftSessionRepository;
        private readonly IPermissionRepository _permissionRepository;

        private bool _checkStock;
        private bool _blockBelowMinPrice;
        private bool _limitDiscount;
        private double _maxDiscountPercent;
        private bool _requirePaymentSelection;
        private bool _isPayWindowOpen;
        private RelayCommand _newBillCommand;
        private RelayCommand _refreshCommand;
        private const string NoClientLabel = "- عميل -";
        private DiscountMode _discountMode;
        private double _discountPercent;
        private double _discountValue;
        private bool _isSyncingDiscount;
        private bool _isFixingBill;
        private double _grossTotal;
        private double _appliedDiscount;
        private bool _isSavingBillCore;
        private long _lastPrintedBillId;
        private const int ReprintGuardSeconds = 5;
        private bool _isBillSaving;
        private RelayCommand _saveBillCommand;
        private RelayCommand<object> _printBill;
        private RelayCommand _susbendCommand;
        private SuspendedPeriod _suspendedPeriod;
        private bool _isDeletingSuspended;
        private SellBillDto _selectedSuspendedBill;
        private RelayCommand _loadSuspendedBillsCommand;
        private RelayCommand _refreshSuspendedBillsCommand;
        private RelayCommand _clearSuspendedSearchCommand;
        private RelayCommand _cycleSuspendedPeriodCommand;
        private RelayCommand _deleteSuspendedBillCommand;
        private RelayCommand<SellBillDto> _deleteSuspendedRowCommand;
        private RelayCommand<Window> _searchBillCommand;
        private RelayCommand<Window> _discountCommand;
        private RelayCommand<Window> _addDiscountWndwCommand;
        private RelayCommand<Window> _cancelDiscountWndwCommand;
        private RelayCommand<Window> _payCommand;
        private RelayCommand<Window> _cancelPayWndwCommand;
        private RelayCommand<Window> _payPrintBillCommand;
        private RelayCommand<Window> _addItemWndwCommand;
        private RelayCommand<Window> _cancelAddItemWndwCommand;
        private RelayCommand<Window> _deleteitemWndwCommand;
        private RelayCommand _priceSelectCommand;
        private RelayCommand _quantitySelectCommand;
        private RelayCommand<Window> _searchItemsCommand;
        private RelayCommand<Window> _searchToDeleteCommand;
        private ItemDto _addItemTobillEnter;
        private Customers _selectedClient;
        private List<Customers> _clients;
        private List<Employees> _employee;
        private List<ItemDto> _itemDtos;
        private List<ItemDto> _listitemDtos;
        private List<ItemDto> _itemPackagesSearchResult;
        private ItemDto _selectedItemPackageToAdd;
        private List<SellBillDto> _sellBills;
        private SellBillDto _lastSellBill;
        private List<ReturnSellBillDto> _returnsellBills;
        private List<MainCategories> _mainCategories;
        private Branches _branches;
        private List<SyteLix.Wpf.Helpers.EnumItem> _paymentTypes;
        private IList _models;
        private int _countItems;
        private double _countQuantity;
        private bool _isValidBill;
        private bool _isSupplier;
        private bool _editPrice;
        private bool _enableText;
        private bool _isPrinting;
        private bool _isExecutingSave;
        private bool _isSaving;
        private bool _isSyncing;
        private bool _hasSyncError;
        private bool _isItemSearchOpen;
        private const int MaxItemSearchResults = 30;
        private string _itemSearchKeyword;
        private ICommand _printCodeCommand;
        private string _billType;
        private DispatcherTimer _timer;
        private SellBillSearchResultDto _selectedBillSearchResult;
        private string _billSearchDialogKeyword;
        private RelayCommand _searchBillsCommand;
        private RelayCommand<Window> _selectSearchedBillCommand;
        private int _clientSearchVersion;
        private bool _isAutoToggling;
        private bool _newClientAutoActivated;
        private bool _isAddingNewClient;
        private Customers _selectedClientPackageToAdd;
        private RelayCommand<Window> _addClientWndwCommand;
        private bool _isSavingNewClient;
        private RelayCommand<Window> _saveClientCommand;
        private RelayCommand<Window> _clientCommand;
        private const int PayPhoneMinDigits = 3;
        private const int PayPhoneDbCheckDelayMs = 400;
        private int _payLookupVersion;
        private string _payLinkedPhoneKey;
        private string _payLinkedName;
        private int _payCustomerLookupState;
        private RelayCommand<Window> _deliverBillCommand;
        private bool _isDeliveringBill;
        private RelayCommand<Window> _confirmDeliveryCommand;
        private MainCategories _selectedCategory;
        private RelayCommand<MainCategories> _selectCategoryCommand;
        private RelayCommand<ItemDto> _addItemFromTileCommand;
        private RelayCommand<SellBillDetailDto> _openItemAdditionsCommand;
        private RelayCommand<SellBillDetailDto> _increaseItemQuantityCommand;
        private RelayCommand<SellBillDetailDto> _decreaseItemQuantityCommand;
        private RelayCommand<SellBillDetailDto> _editItemQuantityCommand;
        private bool _isEditingQuantity;
        public const string MealLocal = "محلي";
        public const string MealTakeaway = "سفري";
        public const string MealDelivery = "توصيل";
        private string _popupItemSearchKeyword;
        private bool _isPrintA4;
        /// <summary>
        /// Payment type codes are all positive, and EnsurePaymentSelected treats any PaymentTypeID
        /// above zero as a chosen payment method.
        /// </summary>
        private const int PayCash = 1;
        private const int PayAjel = 2;
        private const int PayNetwork = 3;
        private const int PayMixed = 4;
        private int _payTabIndex;
        private double _previouslyPaid;
        private RelayCommand<Window> _saveInstallmentCommand;
        private RelayCommand<Window> _printInstallmentBillCommand;
        private RelayCommand<Window> _printInstallmentSanadCommand;
        private const string SalesWithApprovalKey = "SalesWithApproval";
        private bool _requiresSalesApproval;
        private RelayCommand _requestNewBillCommand;
        private RelayCommand<SellBillDetailDto> _editItemPriceCommand;
        private bool _isEditingPrice;

        /// <summary>
        /// Starts as true, the same default LoadSalesPermissions passes for "CanEditPrice", so
        /// price editing stays allowed until permissions are read or when the property is missing.
        /// </summary>
        private bool _canEditPrice = true;


        private long _loadedBillCustomerId = -1;
        private string _discountPercentInput = "";
        private string _discountValueInput = "";
        private DateTime _lastPrintedAt = DateTime.MinValue;

        public ObservableCollection<SellBillDto> SuspendedBills { get; set; } = new();

        private List<SellBillDto> _allSuspendedBills = new();
        private string _suspendedBillSearchText = "";
        private string _suspendedLastUpdate = "-";
         
        private SellBillDto _bill = new SellBillDto();
        private string _billSearchKeyword = "";
        private string _itemDeleteSearchKeyword = "";
        private bool _isClient = true;
        private ObservableCollection<SyteLix.Data.Dto.ItemDto> _filteredItemDtos = new();
        private ObservableCollection<SyteLix.Data.Dto.SellBillSearchResultDto> _billSearchResults
    = new ObservableCollection<SyteLix.Data.Dto.SellBillSearchResultDto>();
        private string _clientSearchKeyword = "";
        private Customers _newClientForm = new Customers();
    private List<Customers> _clientSearchResult = new List<Customers>();
        private List<MainCategories> _categories = new();
        private ObservableCollection<ItemDto> _categoryItems = new();
        private bool _showItemImages = true;
        private List<SyteLix.Data.Dto.DeliveryAppDto> _deliveryApps = new();
        private string _selectedPrintType = "DirectPrinter";
        private string _mixedCashStr = "";
        private int _installmentPaymentTypeID = 1;
        private string _installmentPaidStr = "";
        private string _installmentMadaStr = "";
        private string _installmentError = "";
        private readonly HashSet<SellBillDetailDto> _linesPendingApproval = new HashSet<SellBillDetailDto>();

        public NewSalesModuleVM(
            IStockItemRepository stockItemRepository,
            ICustomerRepository customerRepository,
            IEmployeeRepository employeeRepository,
            ISellBillRepository sellBillRepository,
            IReturnSellBillRepository returnSellBillRepository,
            IBranchRepository branchRepository,
            SyteLix.Wpf.MadaIntegration.ITerminalPaymentService terminalService,   // Mada terminal — optional DI dependency
            SyteLix.Data.Repositories.Local.ISetupRepository setupRepository,
            IShiftSessionRepository shiftSessionRepository,                          // cashier shift binding
            IPermissionRepository permissionRepository)                              // perm:SalesWithApproval gate
        {
            _stockItemRepository = stockItemRepository ?? throw new ArgumentNullException(nameof(stockItemRepository));
            _customerRepository = customerRepository ?? throw new ArgumentNullException(nameof(customerRepository));
            _employeeRepository = employeeRepository ?? throw new ArgumentNullException(nameof(employeeRepository));
            _sellBillRepository = sellBillRepository ?? throw new ArgumentNullException(nameof(sellBillRepository));
            _branchRepository = branchRepository ?? throw new ArgumentNullException(nameof(branchRepository));
            // These three calls run before the terminal, setup, shift-session and permission
            // fields below are assigned. Anything they reach during construction sees those fields
            // as null, so keep that order in mind when adding work here.
            RegisterMessengers();
            InitTimer();
            InitCustomerDisplay();
            _terminalService = terminalService;
            _setupRepository = setupRepository;
            _shiftSessionRepository = shiftSessionRepository;
            _permissionRepository = permissionRepository;
        }


        /// <summary>
        /// Falls back to 0 when no user is logged in; GetCurrentShiftIdAsync and LoadEmployeesAsync
        /// treat a value of 0 or less as no user.
        /// </summary>
        public long CurrentUserId => SyteLix.Wpf.Helpers.SessionService.CurrentUser?.Id ?? 0;
        /// <summary>
        /// Prefers FullName, then UserName, then an empty string, so bindings never receive null.
        /// </summary>
        public string CurrentUserName => SyteLix.Wpf.Helpers.SessionService.CurrentUser?.FullName ?? SyteLix.Wpf.Helpers.SessionService.CurrentUser?.UserName ?? "";

        /// <summary>تحديث كل ثانية للوقت العرض في القائمة الجانبية.</summary>
        private void InitTimer()
        {
            // A DispatcherTimer ticks on the dispatcher thread that created it, so raising the
            // change notifications for CurrentDate and CurrentTime here is done on the UI thread
            // without marshalling.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, __) =>
            {
                RaisePropertyChanged(nameof(CurrentDate));
                RaisePropertyChanged(nameof(CurrentTime));
            };
            _timer.Start();
        }

        /// <summary>
        /// يفتح شاشة العميل على الـ COM الثابت (COM3 / 9600) عند بداية البرنامج ويعرض رسالة الترحيب،
        /// ويضمن إغلاق الـ port عند خروج البرنامج.
        /// </summary>
        private const string CustomerDisplayPort = "COM3";   // fixed per installation
        private const int CustomerDisplayBaudRate = 9600;

        /// <summary>
        /// The StatusChanged handler is attached before Open, so a status change raised while the
        /// port is being opened still reaches the view.
        /// </summary>
        private void InitCustomerDisplay()
        {
            // ابحث بس على حالة التوصل (متصلة/منفصلة) ما بعد فتح البرنامج
            CustomerDisplay.StatusChanged += OnCustomerDisplayStatusChanged;
            // المنفذ والسرعة ثابتين لكل تجهيزة — افتح مباشرة بدون قائمة منسدلة
            CustomerDisplay.Open(CustomerDisplayPort, CustomerDisplayBaudRate);
            CustomerDisplay.ShowWelcome();

            // Application.Current can be null when no WPF application object exists. In that case
            // no Exit hook is added and the port is not closed from here.
            if (Application.Current != null)
            {
                Application.Current.Exit += (_, __) =>
                {
                    // The handler is detached before Close, so the close does not trigger a UI
                    // notification while the application is shutting down.
                    CustomerDisplay.StatusChanged -= OnCustomerDisplayStatusChanged;
                    CustomerDisplay.Close();
                };
            }
        }

        // ================= شاشة العميل — حالة التوصل =================
        public CustomerDisplayStatus CustomerDisplayState => CustomerDisplay.Status;
        public string CustomerDisplayMessage => CustomerDisplay.StatusMessage;

        /// <summary>
        /// Does not assume it runs on the UI thread. It queues the two notifications on the
        /// dispatcher, skips them once shutdown has begun, and swallows any exception, so a display
        /// event during exit cannot crash the app.
        /// </summary>
        private void OnCustomerDisplayStatusChanged()
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted) return;
                dispatcher.BeginInvoke(new System.Action(() =>
                {
                    RaisePropertyChanged(nameof(CustomerDisplayState));
                    RaisePropertyChanged(nameof(CustomerDisplayMessage));
                }));
            }
            catch { /* dispatcher may be gone — ignore */ }
        }


        private RelayCommand _reconnectCustomerDisplayCommand;
        /// <summary>
        /// Created lazily on first read through ??=, then reused for the life of the view model.
        /// </summary>
        public RelayCommand ReconnectCustomerDisplayCommand => _reconnectCustomerDisplayCommand ??=
            new RelayCommand(() => CustomerDisplay.Reconnect());

        private void UpdateCustomerDisplay()
        {
            // Shows a total of 0 when there is no current bill.
            CustomerDisplay.ShowTotal(Bill?.Total ?? 0);
        }

        /// <summary>تسجيل جميع الـ Messengers لاستقبال الرسائل من أماكن مختلفة.</summary>
        private void RegisterMessengers()
        {
            // Each handler fires only for messages sent with its matching token string and type,
            // and each is registered with this view model as the recipient.
            MessengerInstance.Register<bool>(this, "IsViewingBill", SetIsViewingBill);
            MessengerInstance.Register<bool>(this, "FixSalesBillDetails", FixBill);
            MessengerInstance.Register<string>(this, "FindClientByPhone", FindClientByPhone);
            MessengerInstance.Register<bool>(this, "BranchUpdated", OnBranchUpdated);

            // typing in the payment window's discount box → mirror live into the main screen
            MessengerInstance.Register<SyteLix.Data.Dto.SellBillDto>(this, "BillDiscountTyped", OnPayBoxDiscountTyped);
        }

        private void OnPayBoxDiscountTyped(SellBillDto bill)
        {
            // Compares object references rather than Ids. A pay window holding a different bill
            // instance cannot overwrite the discount of the bill on screen.
            if (!ReferenceEquals(bill, Bill)) return;
            // The flag marks the DiscountValueInput assignment as coming from the payment window's
            // box. The finally block clears it even if the setter throws, so later typing in the
            // main screen is not mistaken for pay-box input.
            _discountTypingInPayBox = true;
            try
            {
                DiscountValueInput = bill.DiscountStr ?? "";
            }
            finally
            {
                _discountTypingInPayBox = false;
            }
        }

        /// <summary>
        /// Runs as async void from a messenger callback, so every exception is caught and shown
        /// here; an unhandled one would surface on the dispatcher instead.
        /// </summary>
        private async void OnBranchUpdated(bool updated)
        {
            try
            {
                branches = await _branchRepository.GetBranchAsync();
                ApplyBranchPrintType();
                // Only a bill that is unsaved (Id 0) and has no lines is replaced by a fresh one.
                // A saved bill or one with items is left untouched, so nothing entered is lost.
                if (Bill != null && Bill.Id == 0 && !Bill.SellBillDetailDtos.Any())
                    NewBillCommand.Execute(null);
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        // ── كاشير مقفول: الموظف تلقائي من الجلسة + الفواتير تنحصر على الورديّة الحالية ──
        private bool _isCashierMode;
        /// <summary>
        /// The setter is private and also raises CanChangeEmployee, because that property is
        /// computed from this one and would otherwise show a stale value.
        /// </summary>
        public bool IsCashierMode
        {
            get => _isCashierMode;
            private set
            {
                if (_isCashierMode == value) return;
                _isCashierMode = value;
                RaisePropertyChanged(nameof(IsCashierMode));
                RaisePropertyChanged(nameof(CanChangeEmployee));
            }
        }

        // true while the payment window's discount box is being mirrored into DiscountValueInput
        private bool _discountTypingInPayBox;

        /// <summary>كاشير؟ العلم تشغيلي (يبرمج من الأدمن) + صلاحية CashierMode في ملف المستخدم.</summary>
        private static bool CheckCashierPermission()
        {
            // Both conditions must hold: the application property must be a boxed true (a missing
            // key or any other value fails), and the logged-in user must have CashierMode set. Any
            // exception yields false, which means non-cashier mode.
            try
            {
                return System.Windows.Application.Current?.Properties["CashierMode"] is true
                    && (SyteLix.Wpf.Helpers.FileHelper.GetCurrentLoggedInUser()?.CashierMode ?? false);
            }
            catch { return false; }
        }

        private async Task<long?> GetCurrentShiftIdAsync()
        {
            // Returns null when there is no user, no shift repository, no active shift, or the
            // lookup throws. Callers treat all of these cases as having no shift.
            if (CurrentUserId <= 0 || _shiftSessionRepository == null) return null;
            try
            {
                var s = await _shiftSessionRepository.GetActiveShiftForEmployeeAsync(CurrentUserId);
                return s?.Id;
            }
            catch { return null; }
        }

        /// <summary>تحميل أرقام الفواتير + فلترتها بالورديّة للكاشير.</summary>
        private async Task RefreshBillNumbersAsync()
        {
            // A null result from the repository is handled as an empty list.
            var all = await _sellBillRepository.GetSellbillNumbersAsync() ?? new List<SyteLix.Data.Dto.SellBillDto>();
            // Non-cashiers see every bill number. A cashier with no active shift sees none, rather
            // than all of them.
            // Row 0 is a placeholder (number 0), as Clients has: the bill navigation skips it.
            var placeholder = new SyteLix.Data.Dto.SellBillDto();
            // Example: a non-cashier with three bills gets four rows, with the empty placeholder
            // at index 0. A cashier on shift 7 gets the placeholder plus only the bills whose
            // ShiftSessionId is 7. A cashier with no active shift gets the placeholder alone.
            if (!IsCashierMode) { sellBills = all.Prepend(placeholder).ToList(); return; }
            var shiftId = await GetCurrentShiftIdAsync();
            sellBills = shiftId == null
                ? new List<SyteLix.Data.Dto.SellBillDto> { placeholder }
                : all.Where(b => b.ShiftSessionId == shiftId).Prepend(placeholder).ToList();
        }

        /// <summary>الكاشير ما يغيّر الموظف.</summary>
        public bool CanChangeEmployee => !IsCashierMode;

        /// <summary>تحميل قائمة الموظفين لفيو مودل المبيعات.</summary>
        private async Task LoadEmployeesAsync()
        {
            // The discount cap comes from the current user's employee record and is 0 when the
            // user is not found. With LimitDiscount on, a cap of 0 makes ClampDiscountToAllowed
            // reject any bill discount.
            var all = await _employeeRepository.GetAllAsync() ?? new List<Employees>();
            MaxDiscountPercent = all.FirstOrDefault(x => x.Id == CurrentUserId)?.MaxDiscount ?? 0; // سقف خصم الموظف

            if (!IsCashierMode) { Employee = all; return; }
            // In cashier mode the list holds only the current user. If the repository has no
            // matching record and a user is logged in, an entry is built from the session, so the
            // list is not left empty.
            var self = all.Where(x => x.Id == CurrentUserId).ToList();
            if (self.Count == 0 && CurrentUserId > 0)
                self.Add(new Employees { Id = CurrentUserId, EmpName = CurrentUserName });
            Employee = self;
            // Forces the open bill onto the cashier. Combined with CanChangeEmployee being false,
            // the employee on a cashier's bill cannot be changed from this screen.
            if (Bill != null) Bill.EmpId = CurrentUserId;
        }

        /// <summary>الكاشير يفتح فواتير ورديّته فقط (مقفول).</summary>
        private async Task<bool> CanOpenBillAsync(SyteLix.Data.Dto.SellBillDto bill)
        {
            // Non-cashiers and a null bill are always allowed. A cashier needs an active shift,
            // and the bill's ShiftSessionId must equal it, so without a shift no bill can be
            // opened.
            if (!IsCashierMode || bill == null) return true;
            var shiftId = await GetCurrentShiftIdAsync();
            return shiftId != null && bill.ShiftSessionId == shiftId;
        }

        // ================= صلاحيات البيع =================
        public bool CheckStock { get => _checkStock; private set { if (_checkStock == value) return; _checkStock = value; RaisePropertyChanged(nameof(CheckStock)); } }
        /// <summary>
        /// Also raises IsPriceReadOnly, which is the negation of this value and has no backing
        /// field of its own.
        /// </summary>
        public bool CanEditPrice { get => _canEditPrice; private set { if (_canEditPrice == value) return; _canEditPrice = value; RaisePropertyChanged(nameof(CanEditPrice)); RaisePropertyChanged(nameof(IsPriceReadOnly)); } }
        /// <summary>عرض فقط عند False — يمنع التعديل من الجذور (ما فقط الـ flyout).</summary>
        public bool IsPriceReadOnly => !CanEditPrice;
        public bool BlockBelowMinPrice { get => _blockBelowMinPrice; private set { if (_blockBelowMinPrice == value) return; _blockBelowMinPrice = value; RaisePropertyChanged(nameof(BlockBelowMinPrice)); } }
        public bool LimitDiscount { get => _limitDiscount; private set { if (_limitDiscount == value) return; _limitDiscount = value; RaisePropertyChanged(nameof(LimitDiscount)); } }
        public double MaxDiscountPercent { get => _maxDiscountPercent; private set { if (_maxDiscountPercent == value) return; _maxDiscountPercent = value; RaisePropertyChanged(nameof(MaxDiscountPercent)); } }

        // خصم الفاتورة لا يتجاوز النسبة المسموحة من الحساب:
        // يقوم يكتب 50 بحساب نسبته 10% → ينضبط على 10% ويطلع تنبيه.
        private double ClampDiscountToAllowed(double discountValue, double gross, out bool clamped)
        {
            // Example: gross 200 with MaxDiscountPercent 10 gives allowed = 20.00. A discount of
            // 15 is returned unchanged with clamped false. A discount of 50 plays the error sound,
            // warns, switches the mode to Percent at 10 and returns 20. The mode and percent are
            // written to the backing fields directly, so no property-changed notification is
            // raised here.
            clamped = false;
            // When limiting is off, or the value is zero or negative, the input is returned
            // unchanged and clamped stays false.
            if (!LimitDiscount || discountValue <= 0) return discountValue;  // مو مقيّد → بدون تأثير
            // The cap is rounded to two decimals before comparing, so 10% of 33.333 allows 3.33,
            // and 3.34 is clamped.
            double allowed = Math.Round(gross * MaxDiscountPercent / 100d, 2);
            if (discountValue <= allowed) return discountValue;

            clamped = true;
            System.Media.SystemSounds.Hand.Play();
            // A zero cap means no discount right at all. The whole discount state is reset and 0
            // is returned instead of switching to a percent mode.
            if (allowed <= 0)
            {
                ShowMessageWarning("ليس لديك صلاحية خصم على الفاتورة");
                ResetDiscountState();
                return 0;
            }
            ShowMessageWarning($"الخصم المسموح لك {MaxDiscountPercent:0.##}% فقط ({allowed:N2})");
            _discountMode = DiscountMode.Percent;
            _discountPercent = MaxDiscountPercent;
            return allowed;
        }

        // يقرأ الصلاحيات المحفوظة و يفرضها على الفيو مودل ما فقط على شاشة الأصناف
        private static bool ReadPermissionFlag(string key, bool defaultValue)
        {
            // The stored value must be a bool. A missing key, any other type, a null Application
            // or an exception all yield the given default.
            try { return System.Windows.Application.Current?.Properties[key] is bool b ? b : defaultValue; }
            catch { return defaultValue; }
        }

        private void LoadSalesPermissions()
        {
            // Every flag defaults to off except CanEditPrice, which defaults to on, so a fresh
            // install restricts nothing.
            CheckStock = ReadPermissionFlag("CheckStock", false);
            CanEditPrice = ReadPermissionFlag("CanEditPrice", true);
            BlockBelowMinPrice = ReadPermissionFlag("BlockBelowMinPrice", false);
            LimitDiscount = ReadPermissionFlag("LimitDiscount", false);
            RequirePaymentSelection = ReadPermissionFlag("RequirePaymentSelection", false);
            // EditPrice is copied from CanEditPrice, so without the permission the price button
            // and its flyout are disabled along with read-only price cells.
            EditPrice = CanEditPrice;   // يطفي زر "الأسعار" و فليوت الأسعار عندما ما فيه صلاحية
        }

        // يفرض قواعد الأسطر (الحد الأدنى للسعر) — يعيد السعر لحده بتنبيه.
        // ما يبيع بأقل من الحد الأدنى.
        private void ApplyLineRules()
        {
            // Does nothing when there is no bill or no line collection.
            if (Bill?.SellBillDetailDtos == null) return;

            // 1) الحد الأدنى للسعر
            if (BlockBelowMinPrice)
            {
                foreach (var line in Bill.SellBillDetailDtos)
                {
                    // Only lines where both the minimum and the display price are positive are
                    // checked, so a zero-priced line passes. Example: minimum 10 with price 8
                    // warns once for that line, then sets both the text and the numeric price to
                    // 10.
                    if (line.MinSellPrice > 0 && line.ItemDisplayPrice > 0
                        && line.ItemDisplayPrice < line.MinSellPrice)
                    {
                        ShowMessageWarning($"لا يمكن بيع ({line.ItemName}) بأقل من {line.MinSellPrice:N2}");
                        line.UnitPriceStr = line.MinSellPrice.ToString();
                        line.ItemDisplayPrice = line.MinSellPrice;
                    }
                }
            }

            // 2) الكمية المتوفرة بالمخزن (فواتير جديدة فقط)
            // القاعدة: ما لازم تكون كمية الفاتورة من نفس الصنف أكثر من المتوفر
            // بالمخزن.
            // لو تجاوز، ينقص فقط الزائد (ما يمسح السطر كله).
            if (CheckStock && Bill.Id == 0)
            {
                // Applies only to unsaved bills (Id 0). Lines are grouped by item, and lines with
                // ItemId 0 or less are skipped. The final ToList takes a snapshot, so removing
                // lines from Bill.SellBillDetailDtos inside the loop does not disturb the
                // enumeration.
                foreach (var sameItemLines in Bill.SellBillDetailDtos
                    .Where(d => d.ItemId > 0)
                    .GroupBy(d => d.ItemId)
                    .Select(g => g.ToList())
                    .ToList())
                {
                    // تجميع كل الأسطر لنفس الصنف حتى ما يقدر يتجاوز المخزن بإضافة نفس الصنف على عدة أسطر.
                    double available = Math.Max(sameItemLines[0].CurrentQuantity, 0);
                    // Availability is taken from the first line of each group and negative stock
                    // counts as 0. The quantities of all lines for the item are summed, so
                    // splitting an item across several lines cannot exceed stock.
                    double totalQty = sameItemLines.Sum(d => d.Quantity);
                    if (totalQty <= available) continue;   // ضمن المتاح → سليم

                    string name = sameItemLines[0].ItemName;
                    ShowMessageWarning(available > 0
                        ? $"كمية المخزن لا تسمح - المتوفر من ({name}) فقط {available}"
                        : $"الصنف ({name}) غير متوفر بالمخزن");
                    System.Media.SystemSounds.Hand.Play();

                    // نقص الزائد من الأسطر بالترتيب (آخرها أول). كل سطر ينقص للمتبقي بعده؛
                    // لو صار 0 يُمسح.
                    double excess = totalQty - available;
                    // Trims from the last line backwards. Example: available 5 with lines of 3 and
                    // 4 gives total 7 and excess 2; the last line drops to 2 and the loop stops.
                    // With available 0 and lines of 2 and 3, the excess is 5, and both lines reach
                    // 0 and are removed.
                    for (int i = sameItemLines.Count - 1; i >= 0 && excess > 0; i--)
                    {
                        var line = sameItemLines[i];
                        double reduce = Math.Min(line.Quantity, excess);
                        // Rounding to three decimals keeps floating-point leftovers such as
                        // 1.9999999 from producing a near-zero line that escapes removal.
                        double newQty = Math.Round(line.Quantity - reduce, 3);
                        excess -= reduce;
                        if (newQty <= 0) Bill.SellBillDetailDtos.Remove(line);
                        else SetLineQuantity(line, newQty);
                    }
                }
            }
        }

        public bool RequirePaymentSelection { get => _requirePaymentSelection; private set { if (_requirePaymentSelection == value) return; _requirePaymentSelection = value; RaisePropertyChanged(nameof(RequirePaymentSelection)); } }

        // يمنع إتمام الفاتورة بدون اختيار طريقة الدفع لما الإعداد مفعّل.
        // ما يكفي رسالة فقط (يجوز ما يشوفها الكاشير) — يفتح نافذة الدفع مباشرة.
        private bool EnsurePaymentSelected()
        {
            // Passes when the setting is off, there is no bill, or any positive PaymentTypeID is
            // set. Otherwise the caller gets false and must stop completing the bill.
            if (!RequirePaymentSelection || Bill == null || Bill.PaymentTypeID > 0) return true;

            System.Media.SystemSounds.Hand.Play();
            // If the payment window is already open, only a hint is shown. Otherwise the window is
            // opened through BeginInvoke, so it runs after the current call has returned false
            // instead of re-entering it.
            if (_isPayWindowOpen)
                ShowMessageWarning("اختر طريقة الدفع أولًا");           // نافذة الدفع مفتوحة → مجرد إرشاد
            else
            {
                ShowMessageWarning("اختر طريقة الدفع لإكمال الفاتورة"); // بداية الدفع
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() => OpenPayWindow(GetActiveWindow())));
            }
            return false;
        }




    }
}
