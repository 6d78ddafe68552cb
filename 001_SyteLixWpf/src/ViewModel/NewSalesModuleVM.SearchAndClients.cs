using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Extensions.Configuration;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.MadaIntegration;
using SyteLix.Wpf.Views.SalesModules;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SyteLix.Wpf.ViewModel
{
    public partial class NewSalesModuleVM : ViewModelBase
    {
        #region [Graceful UX] ربط بحث الأصناف

        #region search item with item name , item number and barcode

        private void FilterItemsForSearch()
        {
            // Null becomes empty and surrounding spaces are ignored; a blank keyword leaves the
            // popup closed with an empty list.
            var keyword = ItemSearchKeyword?.Trim() ?? "";
            IsItemSearchOpen = false;
            // Cleared in place so the bound collection instance stays the same.
            FilteredItemDtos.Clear();

            if (string.IsNullOrWhiteSpace(keyword))
                return;

            // Case-insensitive substring match on name, item number or barcode; results are capped
            // at MaxItemSearchResults.
            var results = itemDtos
                .Where(x =>
                    x.ItemName != null && x.ItemName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    x.ItemCode != null && x.ItemCode.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    x.Barcode != null && x.Barcode.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .Take(MaxItemSearchResults)
                .ToList();

            foreach (var item in results)
                FilteredItemDtos.Add(item);

            // The popup opens only when something matched.
            IsItemSearchOpen = FilteredItemDtos.Any();
        }
        #endregion

        #region print items code on paper

        public System.Windows.Input.ICommand PrintCodeCommand
        {
            get
            {
                return _printCodeCommand ??= new RelayCommand<object>(async _ => await PrintMaintenanceLabelsAsync());
            }
        }

        /// <summary>
        /// طباعة ملصقات الصيانة عند زر «طباعة الصنف ع الباركود».
        /// ملصق واحد لكل كمّيَة بند — بيانات من البند (أصليًا والتعديل كما هي في الفاتورة)
        /// + رقم/تاريخ وإجماليات الفاتورة. القالب دائمًا: Labels\MaintLabel.spl (داخل الجلسة).
        /// </summary>
        private async Task PrintMaintenanceLabelsAsync()
        {
            // Re-entry guard: a second click while printing is ignored, and the finally block
            // always releases it.
            if (_isPrinting) return;
            if (Bill?.SellBillDetailDtos == null || !Bill.SellBillDetailDtos.Any()) return;

            var s = SyteLix.Wpf.LabelDesigner.LabelSettings.Current;
            if (string.IsNullOrEmpty(s.PrinterName))
            {
                System.Windows.MessageBox.Show("لم تُحدد طابعة الباركود. افتح إعدادات الطابعة واخترها أولًا.",
                    "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // داخل الجلسة: كل الملصقات — القالب دائمًا MaintLabel المشتري
            string templatePath = System.IO.Path.Combine(System.AppContext.BaseDirectory,
                "Labels", "MaintLabel.spl");
            // Checked before the flag is set, so a missing template returns without leaving
            // printing blocked.
            if (!System.IO.File.Exists(templatePath))
            {
                System.Windows.MessageBox.Show("ملف التصميم غير موجود:\n" + templatePath +
                    "\n\nافتح مصمم الملصقات واحفظ التصميم باسم MaintLabel.",
                    "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isPrinting = true;
            try
            {
                // رأس الفاتورة المعروض: العملية الحالية أو آخر فاتورة (الاسترجاع/التصفح)
                long billNumber = System.Convert.ToInt64(Bill.Id);
                // The bill header is fetched by bill number; a bill not saved yet (Id 0) has none,
                // and the null-conditional accesses below leave its fields blank.
                var header = billNumber > 0 ? await ConvertTosellBill(billNumber) : null; // رقم/تاريخ/إجماليات/العميل

                var labels = new List<Dictionary<string, string>>();
                foreach (var d in Bill.SellBillDetailDtos)
                {
                    var values = new Dictionary<string, string>
                    {
                        ["ItemName"] = d.ItemName ?? "",   // الاسم الأصلي
                        ["Barcode"] = d.Barcode ?? "",
                        // قراءة الكمّيات الجديدة من lobesAvg
                        ["Accessory"] = d.Details ?? "",
                        ["Damage"] = d.lobesAvg ?? "",
                        // [Graceful UX] بيانات الفاتورة والفرع للحقول الثابتة — نفس نمط الفاتورة
                        ["CustomerName"] = header?.CustomerName ?? "",
                        ["CustomerPhone"] = header?.CustomerPhone ?? "",
                        ["BillNumber"] = $"{header?.BillNumber}",
                        ["billdate"] = $"{header?.BillDate:yyyy/MM/dd}",
                        ["Total"] = $"{header?.Total:0.00}",
                        ["Payed"] = $"{header?.PayedAmount:0.00}",
                        ["Remain"] = $"{header?.RemainAmount:0.00}",
                        ["Company"] = branches?.BranchName ?? "",
                        ["Address"] = branches?.Address ?? "",
                    };
                    // One label per unit of quantity, truncated to int, with at least one: 2.7
                    // gives 2 labels and 0 gives 1. The same dictionary instance is added for
                    // every copy.
                    int copies = Math.Max(1, (int)d.Quantity);
                    for (int i = 0; i < copies; i++)
                        labels.Add(values);
                }

                // الطباعة على خيط خلفي حتى لا تتجمد الواجهة
                await System.Threading.Tasks.Task.Run(
                    () => SyteLix.Wpf.LabelDesigner.UniversalLabelPrinter.PrintBatch(
                        templatePath, labels, s.PrinterName, 1, s.ToOptions(1)));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("تعذرت الطباعة: " + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isPrinting = false;
            }
        }
        #endregion

        #endregion

        #region search bills , edit and return
        public bool IsViewingBill { get; set; }

        public string BillType
        {
            get => _billType;
            set
            {
                if (_billType == value) return;
                _billType = value;
                RaisePropertyChanged(nameof(BillType));
            }
        }

        //[GracefulUX] خالي من المزامنة — اسمه وسيط فقط؛ الشاشة تتحول لوضع التصفح تلقائيًا
        private bool BillSpritItems => false;

        /// <summary>
        /// Zero turns weight items off; 1 and 2 are passed on as the weight barcode type.
        /// </summary>
        private bool WeightItems => _mizanType != 0;
        private int WeightBarcodeType => _mizanType;

        // إعداد الميزان من appsettings.json (0..2)، والافتراضي 2
        private static int ReadMizanSetting()
        {
            try
            {
                var config = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                    .Build();
                // Accepts only 0, 1 or 2; a missing file, a missing key, non-numeric text, an
                // out-of-range value or any read error all give 2.
                return int.TryParse(config["Setting:Mizan"]?.Trim(), out int mizan) && mizan >= 0 && mizan <= 2
                    ? mizan
                    : 2;
            }
            catch
            {
                return 2;
            }
        }

        public string CurrentDate => DateTime.Now.ToString("yyyy/MM/dd");
        public string CurrentTime => DateTime.Now.ToString("hh:mm:ss tt");
        public string SyncStatusText
        {
            get
            {
                if (HasSyncError)
                    return "فشل الاتصال";
                else if (IsSyncing)
                    return "جاري المزامنة...";
                else
                    return "آخر مزامنة ناجحة";
            }
        }

        public ObservableCollection<SellBillSearchResultDto> BillSearchResults
        {
            get => _billSearchResults;
            set
            {
                _billSearchResults = value;
                RaisePropertyChanged(nameof(BillSearchResults));
            }
        }

        public SellBillSearchResultDto SelectedBillSearchResult
        {
            get => _selectedBillSearchResult;
            set
            {
                _selectedBillSearchResult = value;
                RaisePropertyChanged(nameof(SelectedBillSearchResult));
                // Refreshes the enabled state of the select command, which requires a selection.
                _selectSearchedBillCommand?.RaiseCanExecuteChanged();
            }
        }

        public string BillSearchDialogKeyword
        {
            get => _billSearchDialogKeyword;
            set
            {
                if (_billSearchDialogKeyword == value) return;
                _billSearchDialogKeyword = value;
                RaisePropertyChanged(nameof(BillSearchDialogKeyword));
                // Every keystroke starts a search; the results list simply takes whatever reply
                // was assigned last.
                SearchBillsCommand.Execute(null);
            }
        }

        public RelayCommand SearchBillsCommand
        {
            get
            {
                return _searchBillsCommand ?? (_searchBillsCommand = new RelayCommand(async () =>
                {
                    // Blank text empties the results without querying.
                    if (string.IsNullOrWhiteSpace(BillSearchDialogKeyword))
                    {
                        BillSearchResults = new ObservableCollection<SellBillSearchResultDto>();
                        return;
                    }

                    try
                    {
                        var branchResults = await _sellBillRepository.SearchBillsAsync(BillSearchDialogKeyword);
                        // عزل الكاشير: انتقال فواتير بائعه الظاهرة فقط (مقر/عاد) — نفس بوابة LoadFullBill
                        if (IsCashierMode && branchResults != null)
                        {
                            // In cashier mode, only bills that are also present in the cashier's
                            // own loaded bills survive the search, matched by bill number; the
                            // list's placeholder row and held bills carry 0 and are left out.
                            var allowed = new HashSet<long>(
                                (sellBills ?? new List<SellBillDto>()).Select(b => b.BillNumber).Where(n => n != 0));
                            branchResults = branchResults
                                .Where(r => allowed.Contains(r.BillNumber)).ToList();
                        }
                        BillSearchResults = new ObservableCollection<SellBillSearchResultDto>(
                            branchResults ?? new List<SellBillSearchResultDto>());
                    }
                    catch (Exception ex) { ShowMessage(ex.Message); }
                }));
            }
        }

        public RelayCommand<Window> SelectSearchedBillCommand
        {
            get
            {
                return _selectSearchedBillCommand ?? (_selectSearchedBillCommand = new RelayCommand<Window>(
                    async p =>
                {
                    if (SelectedBillSearchResult == null) return;

                    // ⚠️ await عبر نقطة اللوحة المركزية (مزامنة الفرع ثم "فوري" ثم تحميل)
                    await SearchSelectedBill(SelectedBillSearchResult.BillNumber);

                    // علم تحرير الفاتورة بعد استرجاعها
                    MessengerInstance.Send(true, "BillDetailsEdit");
                    p?.Close();
                },
                _ => SelectedBillSearchResult != null));
            }
        }
        #endregion

        #region [Graceful UX] إدخال العميل بالبحث الحي (لايف سيرش) الذكي


        /// <summary> عند الوصول لـ 0 نتيجة أثناء البحث، نقوم بتفعيل وضع «عميل جديد» تلقائيًا وتعيين رقم الهاتف المدخل كرقم هاتف افتراضي للعميل الجديد لتقليل العمليات اليدوية. </summary>
        public bool NewClientAutoActivated
        {
            get => _newClientAutoActivated;
            set
            {
                if (_newClientAutoActivated == value) return;
                _newClientAutoActivated = value;
                RaisePropertyChanged(nameof(NewClientAutoActivated));
            }
        }
        /// <summary>
        /// التصوير التقريبي لهذا الخاصية: عندما يقوم الكاشير والمحاسب بكتابة اي حرف او رقم في خانة البحث عن العميل، 
        /// تقوم الشاشة بفلترة قاعدة بيانات العملاء فورًا وتعرض لهم قائمة باسماء العملاء المطابقين التي تحتوي على هذا الحرف او الارقام، 
        /// مما يغنيهم عن الضغط على مفاتيح التاب او الضغط على زر او كتابة اسم الصنف كاملًا.
        /// </summary>
        public string ClientSearchKeyword
        {
            get => _clientSearchKeyword;
            set
            {
                if (_clientSearchKeyword == value) return;
                _clientSearchKeyword = value;
                RaisePropertyChanged(nameof(ClientSearchKeyword));

                if (string.IsNullOrWhiteSpace(_clientSearchKeyword))
                {
                    // Clearing the text also bumps the version, so a search still running for the
                    // old text cannot refill the list.
                    _clientSearchVersion++; // إبطال نتائج البحث المتزامن الجارية
                    ClientSearchResult = new List<Customers>();
                    SelectedClientPackageToAdd = null;

                // [Graceful UX] مسح نص البحث بعد تفعيل «عميل جديد» تلقائيًا
                // يعيد النموذج إلى حالة البحث (نعم/لا) — مع الحفاظ على النموذج المفتوح يدويًا
                if (NewClientAutoActivated)
                    IsAddingNewClient = false;
                }
                else
                {
                    // Fire-and-forget from the setter; exceptions are caught inside the method and
                    // shown as a message.
                    PerformLiveClientSearchAsync(_clientSearchKeyword);
                }
            }
        }


        private async Task PerformLiveClientSearchAsync(string keyword)
        {
            // Each call takes a new version; a reply that comes back after a newer keystroke is
            // discarded, so results always match the latest text.
            int version = ++_clientSearchVersion; // نتيجة هذا الحرف فقط
            try
            {
                //مترافق مع البحث بالكود
                var results = await _customerRepository.SearchCustomersAsync(keyword);

                // حرف جديد وصل أثناء الطلب → هذه النتيجة قديمة، تجاهلها
                if (version != _clientSearchVersion) return;

                ClientSearchResult = results ?? new List<Customers>();
                // Zero results switches to the new-client form, filled from the keyword, instead
                // of showing an empty list.
                if (ClientSearchResult.Count == 0)
                {
                    SelectedClientPackageToAdd = null;
                    // [Graceful UX] تفعيل وضع «عميل جديد» تلقائيًا عند الوصول لصفر نتائج،
                    // مع تعبئة الحقل الصحيح والمزامنة المباشرة مع نص البحث
                    // (رقم الجوال للبحث بالرقم، اسم العميل للبحث بالاسم)
                    ActivateNewClientFromSearch(keyword);
                    return;
                }

                // The first result is preselected so the add command is enabled without an extra
                // click.
                SelectedClientPackageToAdd = ClientSearchResult.FirstOrDefault();

                // [Graceful UX] رجوع البحث تلقائيًا عند عودة النتائج
                // بعد التفعيل التلقائي للعميل الجديد
                if (NewClientAutoActivated)
                    IsAddingNewClient = false;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// [Graceful UX] تفعيل وضع «عميل جديد» تلقائيًا عند الوصول لصفر نتائج
        /// الحقل المبدئي يعتمد على نوع نص البحث:
        /// رقم (جوال) → حقل الجوال فقط | نص (اسم) → حقل الاسم فقط
        /// </summary>
        private void ActivateNewClientFromSearch(string keyword)
        {
            if (!IsAddingNewClient)
            {
                // The flag marks this toggle as automatic so the IsAddingNewClient setter does not
                // clear NewClientAutoActivated.
                _isAutoToggling = true; // النقل هذا ليس من إدخال المستخدم
                try { IsAddingNewClient = true; }
                finally { _isAutoToggling = false; }
                // Set after the toggle, because the setter resets it on any toggle not marked
                // automatic.
                NewClientAutoActivated = true;
                return;
            }

            // النموذج مفتوح بالفعل: المزامنة المباشرة مع نص البحث فقط
            // إذا كان التفعيل تلقائيًا (لم يكتب المستخدم فيه يدويًا)
            if (NewClientAutoActivated)
                SyncNewClientFormWithKeyword(keyword);
        }

        /// <summary>
        /// [Graceful UX] بناء نموذج العميل الجديد الطازج من نص البحث:
        /// رقم → جوال فقط | نص → اسم فقط — الحقل الآخر يبقى فارغًا للتعبئة اليدوية
        /// ملاحظة: الضريبة والعنوان لا يتم تضمينها في نموذج العميل السريع
        /// </summary>
        private void SyncNewClientFormWithKeyword(string keyword)
        {
            keyword = keyword?.Trim() ?? "";
            bool asPhone = IsPhoneNumber(keyword);

            // A digits-only keyword replaces the phone and keeps the name typed so far; any other
            // text replaces the name and keeps the phone. Tax number and address carry over
            // unchanged.
            NewClientForm = new Customers
            {
                Phone = asPhone ? keyword : (NewClientForm?.Phone ?? ""),
                CustomerName = asPhone ? (NewClientForm?.CustomerName ?? "") : keyword,
                TaxNumber = NewClientForm?.TaxNumber,
                Address = NewClientForm?.Address
            };
        }


        /// <summary>
        /// بعد عودة نتيجة البحث من الصفر تتحول الشاشة تلقائيًا إلى وضع نموذج العميل الجديد/السريع.
        /// </summary>
        public bool IsAddingNewClient
        {
            get => _isAddingNewClient;
            set
            {
                if (_isAddingNewClient == value) return;
                _isAddingNewClient = value;
                RaisePropertyChanged(nameof(IsAddingNewClient));

                // [Graceful UX] أي تبديل لا يأتي من النقل التلقائي = تدخل يدوي
                // (فتح نموذج العميل الجديد / الرجوع لعرض نتائج البحث)
                if (!_isAutoToggling)
                    NewClientAutoActivated = false;

                if (value)
                {
                    // يتحقق إذا كان النص المدخل في البحث يقتصر على أرقام
                    string keyword = ClientSearchKeyword?.Trim() ?? "";
                    bool asPhone = IsPhoneNumber(keyword);

                    // Opening the form always rebuilds it from the current keyword: "0501234567"
                    // fills Phone only, "Ahmed" fills CustomerName only.
                    NewClientForm = new Customers
                    {
                        // استهداف حقل الجوال إذا استوفى شرط الأرقام الحصرية**، وإلا إذا كان نصاً فيعتبر اسماً
                        Phone = asPhone ? keyword : string.Empty, 
                        CustomerName = asPhone ? string.Empty : keyword
                    };
                }
            }
        }
        private bool IsPhoneNumber(string text)
        {
            // If the string is null/empty or contains any non-digit character, return false
            return !string.IsNullOrEmpty(text) && text.All(char.IsDigit);
        }
        public Customers NewClientForm
        {
            get => _newClientForm;
            set
            {
                _newClientForm = value;
                RaisePropertyChanged(nameof(NewClientForm));
            }
        }



        /// <summary>
        /// قائمة عملاء تعتمد على نتائج (SearchCustomersAsync) التي تقوم بفلترة قاعدة البيانات بناءً على الاسم أو الجوال الحي.
        /// </summary>
        public List<Customers> ClientSearchResult
        {
            get => _clientSearchResult;
            set
            {
                _clientSearchResult = value;
                RaisePropertyChanged(nameof(ClientSearchResult));
            }
        }

        /// <summary>
        /// تمثل العميل الواحد الذي قام المحاسب بتحديده من قائمة النتائج (تعادل في الاسم الأصلي بند المادة SelectedItemPackageToAdd).
        /// </summary>
        public Customers SelectedClientPackageToAdd
        {
            get => _selectedClientPackageToAdd;
            set
            {
                _selectedClientPackageToAdd = value;
                RaisePropertyChanged(nameof(SelectedClientPackageToAdd));
            }
        }

        /// <summary>
        /// هذا الأمر يقوم بتمرير العميل المختار من قائمة نتائج البحث الفورية مباشرة إلى فاتورة المبيعات لكي يتم تعيين بياناته في أعلى الفاتورة، ومن ثم تُغلق النافذة.
        /// </summary>
        public RelayCommand<Window> AddClientWndwCommand
        {
            get
            {
                return _addClientWndwCommand ??
                    (_addClientWndwCommand =
                        new RelayCommand<Window>((p) =>
                        {
                            // The can-execute check keeps SelectedClientPackageToAdd non-null
                            // here; the customer is set on the bill only in memory and is
                            // persisted with the bill.
                            this.SelectedClient = SelectedClientPackageToAdd;
                            ///assign this clint to bill >> this operation save when save
                            this.Bill.CustomerId = SelectedClient.Id;
                            this.Bill.CustomerName = SelectedClient.CustomerName;
                            p.Close();
                        },
                        p => SelectedClientPackageToAdd != null));
            }
        }

        /// <summary> هذا الأمر يقوم بحفظ العميل الجديد في قاعدة البيانات، ومن ثم يقوم بتعيين العميل المحفوظ على فاتورة المبيعات مباشرة، كما يقوم بإغلاق الواجهة المنبثقة. </summary>

        public RelayCommand<Window> SaveClientCommand
        {
            get
            {
                return _saveClientCommand ??
                    (_saveClientCommand =
                        new RelayCommand<Window>(async p =>
                        {
                            // Guards against a second press while the save is still awaiting.
                            if (_isSavingNewClient) return;
                        if (string.IsNullOrWhiteSpace(NewClientForm.Phone))
                        {
                            ShowMessageWarning("رقم الجوال مطلوب");
                            return;
                        }
                        if (string.IsNullOrWhiteSpace(NewClientForm.CustomerName))
                        {
                            ShowMessageWarning("اسم العميل مطلوب");
                            return;
                        }
                            _isSavingNewClient = true;
                            try
                            {
                            // After the awaited save, NewClientForm.Id is used as the new
                            // customer's id when linking the bill below.
                            await _customerRepository.AddAsync(NewClientForm);
                            await _customerRepository.SaveAsync();

                            // ربط الفاتورة بالعميل الجديد
                            var allCustomers = await _customerRepository.GetAllAsync();
                            Clients = allCustomers ?? new List<Customers>();
                            // The reloaded list is given back the placeholder row with Id 0 at the
                            // top, the same row the phone lookup skips.
                            Clients.Insert(0, new Customers { Id = 0, CustomerName = NoClientLabel });
                                Bill.CustomerId = NewClientForm.Id;
                                Bill.CustomerName = NewClientForm.CustomerName;

                                p.Close();
                            }
                            catch (Exception ex)
                            {
                                ShowMessageWarning(ex.Message);
                            }
                            finally
                            {
                                _isSavingNewClient = false;
                            }
                        },
                        p => !string.IsNullOrWhiteSpace(NewClientForm.Phone) && !string.IsNullOrWhiteSpace(NewClientForm.CustomerName)));
            }
        }

        /// <summary> هذا الأمر هو "الباب الخلفي" المسؤول عن فتح واجهة البحث عن العملاء كـ "نافذة منبثقة" إجبارية (Modal) وتجهيز جميع حقول البحث والنموذج الجديد بداخلها قبل إظهارها للمحاسب. </summary>
        public RelayCommand<Window> ClientCommand
        {
            get
            {
                return _clientCommand ??
                    (_clientCommand =
                        new RelayCommand<Window>((Window p) =>
                        {
                            // Every opening resets search text, results, selection and form, so
                            // the dialog never shows the previous customer search.
                            ClientSearchKeyword = string.Empty;
                            ClientSearchResult = new List<Customers>();
                            SelectedClientPackageToAdd = null;
                            IsAddingNewClient = false;
                            NewClientForm = new Customers(); // نموذج عميل جديد نظيف
                            new SearchClient { DataContext = this, Owner = p }.ShowDialog();
                        }));
            }
        }
        #endregion

        #region [Graceful UX] إدخال العميل في نافذة الدفع بالبحث الحي برقم الجوال

        /// <summary>
        /// 0 = no note, 1 = customer found and linked, 2 = not found; the two bool properties are
        /// raised together with it.
        /// </summary>
        public int PayCustomerLookupState
        {
            get => _payCustomerLookupState;
            private set
            {
                if (_payCustomerLookupState == value) return;
                _payCustomerLookupState = value;
                RaisePropertyChanged(nameof(PayCustomerLookupState));
                RaisePropertyChanged(nameof(IsPayCustomerFound));
                RaisePropertyChanged(nameof(IsPayCustomerNotFound));
            }
        }
        public bool IsPayCustomerFound => _payCustomerLookupState == 1;
        public bool IsPayCustomerNotFound => _payCustomerLookupState == 2;

        /// <summary>
        /// حقل جوال العميل في نافذة الدفع — مرتبط مباشرة بفاتورة البيع (Bill.CustomerPhone).
        /// الحقل فارغ طبعًا عند فتح نافذة الدفع (بيع جديد).
        /// </summary>
        public string PayCustomerPhone
        {
            // Backed directly by the bill, so the phone typed here is stored on the bill itself;
            // with no bill the getter yields an empty string and the setter does nothing.
            get => Bill?.CustomerPhone ?? "";
            set
            {
                if (Bill == null) return;
                // Null and empty are treated as equal, which avoids a redundant lookup when a
                // binding swaps one for the other.
                if ((Bill.CustomerPhone ?? "") == (value ?? "")) return;
                Bill.CustomerPhone = value;
                RaisePropertyChanged(nameof(PayCustomerPhone));
                OnPayPhoneChanged(value);
            }
        }

        /// <summary>
        /// تهيئة تحقق نافذة الدفع عند فتحها:
        /// عميل مسند للفاتورة → تعبئة الجوال واعتماده | غير ذلك → تحقق تلقائي من الجوال المعبأ.
        /// </summary>
        private void InitPayCustomerLookup()
        {
            // Opening the payment window invalidates any check still running from a previous
            // session and clears the previous link before deciding the new state.
            _payLookupVersion++; // إبطال أي تحقق جارٍ من جلسة سابقة
            _payLinkedPhoneKey = null;
            _payLinkedName = null;
            PayCustomerLookupState = 0;

            // A bill that already has a customer is shown as linked; its phone is filled from the
            // customer only when the bill has none, so a typed phone is never overwritten.
            if (Bill != null && Bill.CustomerId > 0)
            {
                var linked = Clients?.FirstOrDefault(x => x.Id == Bill.CustomerId);
                if (linked != null)
                {
                    if (string.IsNullOrWhiteSpace(Bill.CustomerPhone))
                        Bill.CustomerPhone = linked.Phone;   // تعبئة الجوال من العميل المسند
                    LinkPayCustomer(linked);                 // يُعرض كوَرَم مرتبط بالفعل
                }
            }
            else if (Bill != null && PhoneKey(Bill.CustomerPhone).Length >= 3)
            {
                OnPayPhoneChanged(Bill.CustomerPhone);       // جوال معبأ → تحقق تلقائي
            }
            RaisePropertyChanged(nameof(PayCustomerPhone));
        }

        private void OnPayPhoneChanged(string rawPhone)
        {
            // Every keystroke bumps the version first, so any delayed database check started for
            // an earlier value sees a mismatch and drops its result.
            int version = ++_payLookupVersion; // إبطال نتائج الإدخالات السابقة
            string key = PhoneKey(rawPhone);

            // تعديل الجوال بعد اعتماد عميل → إبطال الاعتماد أولًا ثم إعادة البحث
            if (!string.IsNullOrEmpty(_payLinkedPhoneKey) && _payLinkedPhoneKey != key)
                UnlinkPayCustomer();

            // Fewer than three digits is treated as incomplete: no found or not-found state is
            // shown and no search runs.
            if (key.Length < 3)
            {
                PayCustomerLookupState = 0; // جوال غير مكتمل → بدون ملاحظة
                return;
            }

            // Retyping the same phone as the linked customer keeps the link without searching
            // again.
            if (_payLinkedPhoneKey == key)
            {
                PayCustomerLookupState = 1;  // معتمد بالفعل
                return;
            }

            // بحث حي محلي شرطه ثابت: الرقم الأخير 9 (حساب تراكمي على العميل المختار نفسه لا يضيع)
            var found = Clients?.FirstOrDefault(c => c.Id > 0 && PhoneKey(c.Phone) == key);
            if (found != null)
            {
                LinkPayCustomer(found);
                return;
            }

            // الحالة «غير موجود» — تحقق مؤكِّد صامت من قاعدة البيانات بعد فترة توقف.
            // قبل ذلك تبقى «غير مطابق» المحلية (فورية) ليُربط عميل مضاف أثناء الشاشة المفتوحة.
            PayCustomerLookupState = 2;
            // Not awaited on purpose so typing is not blocked; stale results are filtered by the
            // version check inside.
            VerifyPayPhoneInDbAsync(rawPhone, key, version);
        }

        /// <summary>
        /// تحقق مؤكِّد من قاعدة البيانات للجوالات القديمة المحفوظة بصيغة مختلفة.
        /// مخرجاتها تُضاف فقط إن لم يتغير الجوال خلال فترة التحقق.
        /// </summary>
        private async System.Threading.Tasks.Task VerifyPayPhoneInDbAsync(string rawPhone, string key, int version)
        {
            try
            {
                // Debounce: only a phone left unchanged for the delay reaches the database.
                await System.Threading.Tasks.Task.Delay(PayPhoneDbCheckDelayMs);
                // Checked both after the delay and after the query, because the phone can change
                // during either wait.
                if (version != _payLookupVersion) return; // تغيّر الجوال خلال الفترة

                // رقم الجوال كافٍ للبحث (يطابق أرقام الجوال في قاعدة البيانات فقط)
                var results = await _customerRepository.SearchCustomersAsync((rawPhone ?? "").Trim());
                if (version != _payLookupVersion) return;

                // The repository search may return loose matches, so only an exact key match links
                // a customer.
                var match = results?.FirstOrDefault(c => PhoneKey(c.Phone) == key);
                if (match != null)
                    LinkPayCustomer(match);
            }
            catch (Exception)
            {
                // تحقق صامت — نتيجة الحظر المحلي تبقى كما هي
            }
        }

        /// <summary>ربط عميل موجود بالفاتورة وبنافذة الدفع.</summary>
        private void LinkPayCustomer(Customers c)
        {
            Bill.CustomerId = c.Id;
            Bill.CustomerName = c.CustomerName;
            // إبلاغ الفاتورة بالعميل المعتمد (يفعّل عرض ملاحظة العميل الثابتة بالمبالغ)
            SelectedClient = c;
            // ظهوره في قائمة «العميل» فقط لو لم يكن موجودًا (العميل النقدي يبقى المعروض)
            if (Clients != null && Clients.All(x => x.Id != c.Id))
                Clients = new List<Customers>(Clients) { c };

            // The key and name are remembered so a later phone edit can tell whether to unlink and
            // which name to clear.
            _payLinkedPhoneKey = PhoneKey(c.Phone);
            _payLinkedName = c.CustomerName;
            PayCustomerLookupState = 1;
        }

        /// <summary>إبطال ربط العميل (الجوال تغيّر بعد الاعتماد).</summary>
        private void UnlinkPayCustomer()
        {
            if (Bill != null)
            {
                // Only a positive id is reset; 0 already means no customer.
                if (Bill.CustomerId > 0) Bill.CustomerId = 0;
                // الاسم ليس مدخلًا — يُنظَّف فقط لو كان اسم العميل المرتبط السابق
                if (!string.IsNullOrEmpty(_payLinkedName) && Bill.CustomerName == _payLinkedName)
                    Bill.CustomerName = string.Empty;
            }
            _payLinkedPhoneKey = null;
            _payLinkedName = null;
        }

        /// <summary>
        /// تطبيع الجوال: الأرقام فقط، والشرط الثابت = الرقم الأخير 9
        /// (بدون أي صفر بادئ) — آمن حسابيًا مع العميل المختار نفسه.
        /// </summary>
        private static string PhoneKey(string phone)
        {
            // Null, empty or whitespace phone gives an empty key, which never reaches the
            // three-digit threshold used by the lookup.
            if (string.IsNullOrWhiteSpace(phone)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char ch in phone)
                if (char.IsDigit(ch)) sb.Append((int)char.GetNumericValue(ch));
            string digits = sb.ToString();
            // Keeps only the last 9 digits, so "0501234567", "+966 50 123 4567" and "501234567"
            // all yield "501234567" and compare equal; shorter input is returned whole.
            return digits.Length <= 9 ? digits : digits.Substring(digits.Length - 9);
        }

        #endregion

        #region [Graceful UX] تسليم الفاتورة بطريقة العداد

        public bool IsSearchDialogOpened { get; set; }

        public RelayCommand<Window> DeliverBillCommand
        {
            get
            {
                return _deliverBillCommand ??
                    (_deliverBillCommand =
                        new RelayCommand<Window>((Window p) =>
                        {
                            // المستلم الافتراضي = المتبقي من الفاتورة (تسليم كامل ضمنيًا)
                            Bill.DeliveryReceivedAmountStr = Bill.RemainAmount > 0
                                ? Bill.RemainAmount.ToString()
                                : "";

                            Bill.DeliveryPaymentTypeID = 1;

                            new DeliverBillPopup { DataContext = this, Owner = p }.ShowDialog();
                        }));
            }
        }


        public RelayCommand<Window> ConfirmDeliveryCommand
        {
            get
            {
                return _confirmDeliveryCommand ??
                    (_confirmDeliveryCommand =
                        new RelayCommand<Window>(async (Window p) =>
                        {
                            // Guards against a double submit while the repository call is awaited.
                            if (_isDeliveringBill) return;
                            // Delivery is refused while the received amount is below the remaining
                            // amount; paying more is allowed.
                            if (Bill.DeliveryReceivedAmount < Bill.RemainAmount)
                            {
                                ShowMessageWarning("أدخل المبلغ المستلم أو تأكد من المتبقي");
                                return;
                            }

                            _isDeliveringBill = true;
                            try
                            {
                                bool ok = await _sellBillRepository.DeliverBillAsync(
                                    Bill.Id, Bill.DeliveryReceivedAmount, Bill.DeliveryRemainAmount);

                                // A false result keeps the popup open and the bill unchanged.
                                if (!ok)
                                {
                                ShowMessageWarning("تعذر تسليم الفاتورة");
                                return;
                            }

                                p.Close();
                                // A new bill starts only after a successful delivery, once the
                                // popup is closed.
                                NewBillCommand.Execute(null); // [Graceful UX] فاتورة جديدة مباشرة
                            }
                            catch (Exception ex)
                            {
                                ShowMessageWarning(ex.Message);
                            }
                            finally
                            {
                                _isDeliveringBill = false;
                            }
                        }));
            }
        }

        #endregion

        #region [Graceful UX] طلب الدفع عبر جهاز مدى (محاكاة إن لم يوجد الجهاز)


        /// <summary>
        /// طلب الدفع من جهاز مدى بانتظار قرار العميل.
        /// جهاز حقيقي متصل ويعمل → التفاعل معه فعلًا؛ غير ذلك → محاكاة ما قبل الدمج.
        /// منفصل عن ExecutePayAsync احتياطيًا إلى حين وصول العتاد الحقيقي.
        /// </summary>
        public async System.Threading.Tasks.Task<TerminalPaymentResult> RequestTerminalPaymentAsync()
        {
            // The real terminal is used only when the service exists and reports itself available;
            // otherwise the result is always a success after a 2.5 second delay.
            if (_terminalService != null && _terminalService.IsAvailable)
                return await _terminalService.RequestPaymentAsync(Bill.Total);

            // محاكاة (تعمل أيضًا عند تفعيل DummyMadaService لأغراض الاختبار)
            await System.Threading.Tasks.Task.Delay(2500);
            return new TerminalPaymentResult
            {
                IsSuccess = true,
                ReferenceNumber = "SIMULATED",
                ResponseMessage = "محاكاة (وضع تجريبي - جهاز حقيقي غير مفعّل)"
            };
        }

        #endregion

        #region item barcode



        /// <summary>
        /// الملء عبر الباركود في أي بند: حقل الباركود ناتئ لفظيًا ويعيد الملء
        /// تمامًا مثل اختيار الصنف من القائمة (نفس الصنف في بند آخر → زيادة الكمية).
        /// يُستدعى من الـ TextBox بعد إنهاء إدخال الباركود (Enter في الجهاز/الطباعة).
        /// </summary>
        public async System.Threading.Tasks.Task FillExistingDetailFromBarcodeAsync(SellBillDetailDto existingDetail, string barcode)
        {
            if (existingDetail == null || string.IsNullOrWhiteSpace(barcode)) return;

            // The weight settings are read once and passed along so the repository can parse
            // weight barcodes.
            bool weightItems = WeightItems;
            int mizanType = WeightBarcodeType;

            ItemDto? itemPack;
            try { itemPack = await _stockItemRepository.GetItemPackageByCodeAsync(barcode.Trim(), weightItems, mizanType); }
            catch (Exception ex) { ShowMessage(ex.Message); return; }
            if (itemPack == null)
            {
                SyteLix.Wpf.Helpers.SalesSounds.PlayWarning();
                ShowMessageWarning("الصنف غير موجود");
                return;
            }

            FillDetailFromItem(existingDetail, itemPack, barcode);
            // Must run before the price check, since the display price is recalculated here.
            FixBill(true);                        // [Graceful UX] سطر موحّد + قسائم تلقائية + سكرول
            ScrollToBillLine(existingDetail);     // ظهور البند المحدث في مرمى الكاشير

            // [Graceful UX] صنف بدون سعر → نغمة تحذير بدل نغمة النجاح
            // (بعد FixBill: GetRowPrice يعتمد على السعر الافتراضي هو الآخر)
            if (existingDetail.ItemDisplayPrice <= 0)
            {
                SyteLix.Wpf.Helpers.SalesSounds.PlayWarning();
                ShowMessageWarning("الصنف (" + existingDetail.ItemName + ") بدون سعر");
            }
            else
                SyteLix.Wpf.Helpers.SalesSounds.PlaySuccess();
        }
        #endregion

        #region Branches

        public SyteLix.Data.Repositories.IShiftSessionRepository ShiftSessionRepository
    => _shiftSessionRepository;


        public List<MainCategories> Categories
        {
            get => _categories;
            set
            {
                _categories = value;
                RaisePropertyChanged(nameof(Categories));
            }
        }


        public MainCategories SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (_selectedCategory == value)
                    return;

                _selectedCategory = value;
                RaisePropertyChanged(nameof(SelectedCategory));

                // Clearing the category sets the list to null rather than to all items; otherwise
                // the list holds only items whose main category id matches.
                ListitemDtos =
                    _selectedCategory == null
                        ? null
                        : itemDtos
                            .Where(x => x.MainCategoryId == _selectedCategory.Id)
                            .ToList();
            }
        }

        #endregion
    }
}
