using ClosedXML;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SyteLix.Data.Dto;
using SyteLix.Data.Dto.SyteLix.Data.Dto;
using MailKit;
using Microsoft.EntityFrameworkCore;
using SyteLix.Wpf.Views.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Printing;
using System.Reflection.PortableExecutable;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using ZXing;


namespace SyteLix.Wpf.ViewModel
{
    public partial class NewSalesModuleVM : ViewModelBase
    {
        //--- لحالة موديول البيع 
        public RelayCommand<SyteLix.Data.Entities.MainCategories> SelectCategoryCommand => _selectCategoryCommand ??= new RelayCommand<SyteLix.Data.Entities.MainCategories>(category =>
        {
            // Picking the category that is already selected skips the SelectedCategory setter and
            // only refilters ListitemDtos from the in-memory itemDtos list.
            if (category != null && category == _selectedCategory)
            {
                ListitemDtos = itemDtos?
                     .Where(x => x.MainCategoryId == category.Id)
                     .ToList();
            }
            else
            {

                SelectedCategory = category;
            }
        });

        public ObservableCollection<ItemDto> CategoryItems
        {
            get => _categoryItems;
            set { _categoryItems = value; RaisePropertyChanged(nameof(CategoryItems)); }
        }

        public bool ShowItemImages
        {
            get => _showItemImages;
            set { if (_showItemImages == value) return; _showItemImages = value; RaisePropertyChanged(nameof(ShowItemImages)); }
        }

        public async Task LoadCategoriesAsync()
        {
            // التصنيفات الرئيسية فقط، بترتيب العرض
            Categories = (await _setupRepository.GetAllCategoriesAsync())?
                .OrderBy(x => x.DisplayOrder).ToList() ?? new List<SyteLix.Data.Entities.MainCategories>();

            if (Categories.Any())
                SelectedCategory = Categories.First();
        }


        private async Task LoadItemsForSelectedCategoryAsync()
        {
            if (SelectedCategory == null) return;
            var items = await _stockItemRepository.GetItemsByCategoryAsync(SelectedCategory.Id);
            CategoryItems = new ObservableCollection<ItemDto>(items ?? new List<ItemDto>());
        }

        //---  أخذ البند من المربع و اضافته في الفاتورة
        public RelayCommand<ItemDto> AddItemFromTileCommand => _addItemFromTileCommand ??= new RelayCommand<ItemDto>(item =>
        {
            if (item == null) return;

            // Lines are matched by barcode, so tapping a tile for an item already on the bill adds
            // 1 to that line instead of adding a second line.
            var existing = Bill.SellBillDetailDtos.FirstOrDefault(x => x.Barcode == item.Barcode);
            if (existing != null)
            {
                SetLineQuantity(existing, existing.Quantity + 1);
            }
            else
            {
                var detail = new SellBillDetailDto();
                FillDetailFromItem(detail, item, item.Barcode);
                Bill.SellBillDetailDtos.Add(detail);
            }

            FixBill(true);
        });


        //--- تعرض إضافات البند مع امكانية إضافتها أو التعديل عليها 
        public RelayCommand<SellBillDetailDto> OpenItemAdditionsCommand => _openItemAdditionsCommand ??= new RelayCommand<SellBillDetailDto>(detail =>
        {
            if (detail == null) return;

            var baseName = detail.ItemName;
            var currentAdditions = string.Empty;
            // The name is split at the first "(" and must end with ")". For example, "Burger
            // (cheese)" gives base "Burger" and additions "cheese". "A (b) (c)" gives base "A" and
            // additions "b) (c". A name without brackets stays whole and has no additions.
            var m = Regex.Match(detail.ItemName, @"^(.*?)\s*\((.+)\)\s*$");
            if (m.Success) { baseName = m.Groups[1].Value.Trim(); currentAdditions = m.Groups[2].Value.Trim(); }

            var dlg = new Views.SalesModules.ItemAdditionsWindow(
                _stockItemRepository, baseName, currentAdditions)
            { Owner = GetActiveWindow() };
            dlg.ShowDialog();

            // The name changes only when the dialog is confirmed. Empty additions text turns the
            // name back to the base name with no brackets.
            if (dlg.Confirmed)
                detail.ItemName = string.IsNullOrWhiteSpace(dlg.ResultAdditionsText)
                    ? baseName
                    : $"{baseName} ({dlg.ResultAdditionsText})";
        });

        //---  زيادة الكميات في البند داخل الفاتورة
        public RelayCommand<SellBillDetailDto> IncreaseItemQuantityCommand =>
            _increaseItemQuantityCommand ??= new RelayCommand<SellBillDetailDto>(detail =>
            {
                if (detail == null) return;
                SetLineQuantity(detail, detail.Quantity + 1);
                FixBill(true);
            });

        //--- تقليل الكمية بواحد مطلوب عند تغير الكميات الدخول بيعتمد بواسطة المشرف
        public RelayCommand<SellBillDetailDto> DecreaseItemQuantityCommand =>
            _decreaseItemQuantityCommand ??= new RelayCommand<SellBillDetailDto>(async detail =>
            {
                if (detail == null) return;
                // Rounding to 3 places stops floating drift on fractional quantities. For example,
                // 1.2 - 1 gives 0.19999999999999996, which becomes 0.2.
                var newQty = Math.Round(detail.Quantity - 1, 3);
                // This command never removes a line. A line with quantity 1 stays at 1.
                if (newQty <= 0) return;   // لا ينزل إلى صفر أو تحته

                // The supervisor approval is awaited before the change. While it is open the bill
                // can change, which is why the line is checked again afterwards.
                if (!await ApproveQuantityDecreaseAsync(detail, detail.Quantity, newQty)) return;

                // بعد ورقة الاعتماد قد يكون السطر أزيل من الفاتورة — نتحقق قبل التعديل
                if (Bill == null || !Bill.SellBillDetailDtos.Contains(detail)) return;
                SetLineQuantity(detail, newQty);
                FixBill(true);
            });

        //--- تغيير الكمية يدويًا من لوحة مؤقتة
        public RelayCommand<SellBillDetailDto> EditItemQuantityCommand =>
            _editItemQuantityCommand ??= new RelayCommand<SellBillDetailDto>(async line => await EditItemQuantityAsync(line));

        private async Task EditItemQuantityAsync(SellBillDetailDto? line)
        {
            // _isEditingQuantity blocks a second edit while the dialog or the approval from the
            // first is still open. The line must still be on the current bill.
            if (_isEditingQuantity || line == null || Bill == null
                || !Bill.SellBillDetailDtos.Contains(line)) return;
            _isEditingQuantity = true;
            try
            {
                var currentQty = line.Quantity;
                var newQty = NumberInputDialog.Ask(
                    GetActiveWindow(),
                    "تعديل الكمية",
                    LineName(line),
                    "الكمية الحالية",
                    currentQty,
                    0,
                    null,
                    QuickQuantities);
                // A cancelled dialog, or a value within 0.0001 of the current one, counts as no
                // change, so no approval is asked for.
                if (newQty == null || Math.Abs(newQty.Value - currentQty) < 0.0001) return;

                // Only a decrease needs approval. An increase is applied directly.
                if (newQty.Value < currentQty
                    && !await ApproveQuantityDecreaseAsync(line, currentQty, newQty.Value))
                    return;
                // بعد ورقة الاعتماد قد يلغي المستخدم الفاتورة — نتحقق من وجود السطر
                if (Bill == null || !Bill.SellBillDetailDtos.Contains(line)) return;

                SetLineQuantity(line, newQty.Value);
                FixBill(true);
            }
            finally
            {
                // The flag is reset in finally, so an early return or an exception cannot leave
                // quantity editing locked.
                _isEditingQuantity = false;
            }
        }

        public List<DeliveryAppDto> DeliveryApps
        {
            get => _deliveryApps;
            set { _deliveryApps = value; RaisePropertyChanged(nameof(DeliveryApps)); }
        }

        /// <summary>
        /// The bill stores only AppID. Names are looked up by these fixed ids 1–6, and an unknown
        /// or null id gives an empty name.
        /// </summary>
        private void LoadDeliveryApps() => DeliveryApps = new()
{
    new DeliveryAppDto { Id = 1, Name = "هنقرستيشن" },
    new DeliveryAppDto { Id = 2, Name = "كيتا" },
    new DeliveryAppDto { Id = 3, Name = "جاهز" },
    new DeliveryAppDto { Id = 4, Name = "مرسول" },
    new DeliveryAppDto { Id = 5, Name = "ذا شفز" },
    new DeliveryAppDto { Id = 6, Name = "تويو" }
            };

        public string CurrentDeliveryAppName =>
            DeliveryApps?.FirstOrDefault(x => x.Id == Bill?.AppID)?.Name ?? "";

        /// <summary>
        /// This always returns true. It only normalises the bill's delivery fields before they are
        /// used.
        /// </summary>
        private bool ValidateDeliveryInfo()
        {
            // الموقع داخل النطاق المسموح (أكل في المحل — سفري — دلفري) وإلا يرجع لأكل في المحل
            var pos = Bill.MealPosition?.Trim();
            // The value is trimmed before comparing. Null, blank or any other value falls back to
            // MealLocal.
            Bill.MealPosition = pos == MealTakeaway || pos == MealDelivery ? pos : MealLocal;
            if (Bill.MealPosition == MealDelivery)
            {
                // الطلب مربوط بقائمة المنصات — الاسم يُستنتج من الـ ID ولا يُكتب يدوياً
                Bill.ApplicationName = DeliveryApps
                    ?.FirstOrDefault(x => x.Id == Bill.AppID)?.Name ?? "";
                Bill.DeliveryOrderNumber = Bill.DeliveryOrderNumber?.Trim();
            }
            else
            {
                // ليس دلفري — لا تلزق أي معلومات دلفري بالفاتورة
                Bill.AppID = null;
                Bill.ApplicationName = "";
                Bill.DeliveryOrderNumber = null;
            }
            return true;
        }
        public string? PopupItemSearchKeyword
        {
            get => _popupItemSearchKeyword;
            set
            {
                if (_popupItemSearchKeyword == value) return;
                _popupItemSearchKeyword = value;
                RaisePropertyChanged(nameof(PopupItemSearchKeyword));
                // The search runs again on every change of the keyword, with no delay.
                SearchPopupItems(value);
            }
        }
        private void SearchPopupItems(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                // لا تبحث إلا بكود أو اسم الصنف — لا نعرض قائمة كاملة
                ItemPackagesSearchResult = null;
                return;
            }

            // The keyword is a case-insensitive substring of the name or the barcode. For example,
            // "12" matches barcode "61230".
            var result = itemDtos
                 .Where(x =>
                     (x.ItemName?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                     (x.Barcode?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false)
                 )
                 .ToList();
            ItemPackagesSearchResult = result.ToList();
        }
        public List<SyteLix.Wpf.Helpers.PrintTypeOption> PrintTypeOptions => Helpers.PrintTemplates.Options;

        public string SelectedPrintType
        {
            get => _selectedPrintType;
            set
            {
                // The value is normalised before the equality check, so two raw values that
                // normalise the same raise no change.
                var norm = Helpers.PrintTemplates.Normalize(value);
                if (_selectedPrintType == norm) return;
                _selectedPrintType = norm;
                RaisePropertyChanged(nameof(SelectedPrintType));
            }
        }

        /// <summary>تعيين نوع الطباعة الافتراضي من إعدادات الفرع</summary>
        private void ApplyBranchPrintType()
        {
            SelectedPrintType = branches?.DefaultPrinterType;
        }

        public bool IsPrintA4
        {
            get => _isPrintA4;
            set { if (_isPrintA4 == value) return; _isPrintA4 = value; RaisePropertyChanged(nameof(IsPrintA4)); }
        }

        public string MixedCashStr
        {
            get => _mixedCashStr;
            // Every change of the cash text recalculates the card part and the change amount.
            set { if (_mixedCashStr == value) return; _mixedCashStr = value; RaisePropertyChanged(nameof(MixedCashStr)); ApplyMixedCash(); }
        }
        /// <summary>
        /// Total 100 and cash 30 give card 70 and change 0. Cash 120 gives card 0 and change 20.
        /// Both values are kept at 0 or above.
        /// </summary>
        public double MixedCash => ParseNum(MixedCashStr);
        /// <summary>الشبكة التلقائي: الإجمالي ناقص النقدي</summary>
        public double MixedCardAuto => Math.Max(Math.Round((Bill?.Total ?? 0) - MixedCash, 2), 0);
        /// <summary>الباقي للعميل عند الدفع بالشبكة (النقدي المُدخل يتجاوز الإجمالي)</summary>
        public double MixedCashChange => Math.Max(Math.Round(MixedCash - (Bill?.Total ?? 0), 2), 0);
        public bool MixedHasChange => MixedCashChange > 0;

        private void ApplyMixedCash()
        {
            if (Bill == null) return;
            // Only a mixed bill (4) takes its card part here; other types keep their own amounts.
            if (Bill.PaymentTypeID == 4) Bill.PayedMada_AmountStr = MixedCardAuto.ToString();
            RaisePropertyChanged(nameof(MixedCash));
            RaisePropertyChanged(nameof(MixedCardAuto));
            RaisePropertyChanged(nameof(MixedCashChange));
            RaisePropertyChanged(nameof(MixedHasChange));
        }

        public void InitMixedPayment()
        {
            // The field is set directly to skip the setter's equality check. This way
            // ApplyMixedCash runs exactly once, even when the text is already empty.
            _mixedCashStr = "";
            RaisePropertyChanged(nameof(MixedCashStr));
            ApplyMixedCash();
        }

        public int PayTabIndex
        {
            get => _payTabIndex;
            set
            {
                if (_payTabIndex == value) return;
                _payTabIndex = value;
                RaisePropertyChanged(nameof(PayTabIndex));
                // Opening tab 2 reloads the type from the bill and refreshes the due figures,
                // because the bill may have changed since the tab was last shown.
                if (value == 2)
                {
                    SyncInstallmentTypeFromBill();
                    RefreshInstallment();
                }
            }
        }

        /// <summary>
        /// Payment type 2 is never offered here.
        /// </summary>
        public List<SyteLix.Wpf.Helpers.EnumItem> InstallmentPaymentTypes =>
            PaymentTypes?.Where(x => x.ID != 2).ToList() ?? new List<SyteLix.Wpf.Helpers.EnumItem>();

        public int InstallmentPaymentTypeID
        {
            get => _installmentPaymentTypeID;
            set
            {
                if (_installmentPaymentTypeID == value) return;
                _installmentPaymentTypeID = value;
                RaisePropertyChanged(nameof(InstallmentPaymentTypeID));
                RaisePropertyChanged(nameof(InstallmentPaidLabel));
                InstallmentError = "";
                // يُخزَّن فوراً في الفاتورة لكي يُحفظ حتى لو لم تُدفع دفعة جزئية
                if (Bill != null && Bill.PaymentTypeID != value) Bill.PaymentTypeID = value;
            }
        }

        private void SyncInstallmentTypeFromBill()
        {
            var t = Bill?.PaymentTypeID ?? 1;
            // With no bill, or a bill type not in the list (such as 2), the selection falls back
            // to 1.
            _installmentPaymentTypeID = InstallmentPaymentTypes.Any(x => x.ID == t) ? t : 1;
            RaisePropertyChanged(nameof(InstallmentPaymentTypeID));
            RaisePropertyChanged(nameof(InstallmentPaidLabel));
        }

        public string InstallmentPaidLabel
        {
            get
            {
                var name = InstallmentPaymentTypes.FirstOrDefault(x => x.ID == InstallmentPaymentTypeID)?.Name;
                return string.IsNullOrEmpty(name) ? "المدفوع" : $"المدفوع ({name})";
            }
        }

        public double InstallmentPreviouslyPaid => _previouslyPaid;
        public bool HasPreviousPayment => _previouslyPaid > 0;

        /// <summary>
        /// Total 250 with 100 paid before gives 150 due. The result never goes below 0.
        /// </summary>
        public double InstallmentDue => Math.Max(Math.Round((Bill?.Total ?? 0) - _previouslyPaid, 2), 0);

        public string InstallmentPaidStr
        {
            get => _installmentPaidStr;
            set
            {
                if (_installmentPaidStr == value) return;
                _installmentPaidStr = value;
                RaisePropertyChanged(nameof(InstallmentPaidStr));
                InstallmentError = "";
                RefreshInstallment();
            }
        }

        public string InstallmentMadaStr
        {
            get => _installmentMadaStr;
            set
            {
                if (_installmentMadaStr == value) return;
                _installmentMadaStr = value;
                RaisePropertyChanged(nameof(InstallmentMadaStr));
                InstallmentError = "";
                RaisePropertyChanged(nameof(InstallmentCashPart));
            }
        }

        /// <summary>
        /// Text that cannot be parsed, or empty text, counts as 0. Parsing uses the current
        /// culture.
        /// </summary>
        public double InstallmentPaid => double.TryParse(InstallmentPaidStr, out var v) ? v : 0;
        public double InstallmentMada => double.TryParse(InstallmentMadaStr, out var v) ? v : 0;
        /// <summary>
        /// The cash part is the paid amount minus the card amount, never below 0.
        /// </summary>
        public double InstallmentCashPart => Math.Max(Math.Round(InstallmentPaid - InstallmentMada, 2), 0);
        public double InstallmentRemain => Math.Max(Math.Round(InstallmentDue - InstallmentPaid, 2), 0);
        /// <summary>
        /// A zero payment never counts as fully paid, even when nothing is due.
        /// </summary>
        public bool InstallmentIsFullyPaid => InstallmentPaid > 0 && InstallmentRemain == 0;

        public string InstallmentError
        {
            get => _installmentError;
            set { if (_installmentError == value) return; _installmentError = value; RaisePropertyChanged(nameof(InstallmentError)); RaisePropertyChanged(nameof(HasInstallmentError)); }
        }
        public bool HasInstallmentError => !string.IsNullOrEmpty(InstallmentError);

        private void RefreshInstallment()
        {
            RaisePropertyChanged(nameof(InstallmentDue));
            RaisePropertyChanged(nameof(InstallmentPreviouslyPaid));
            RaisePropertyChanged(nameof(HasPreviousPayment));
            RaisePropertyChanged(nameof(InstallmentPaid));
            RaisePropertyChanged(nameof(InstallmentRemain));
            RaisePropertyChanged(nameof(InstallmentIsFullyPaid));
            RaisePropertyChanged(nameof(InstallmentCashPart));
        }

        private void InitInstallment()
        {
            if (Bill != null) Bill.IsPartialPayment = false;
            // The field is set directly so the setter's tab-2 refresh does not run on reset.
            _payTabIndex = 0; RaisePropertyChanged(nameof(PayTabIndex));
            RaisePropertyChanged(nameof(InstallmentPaymentTypes));
            SyncInstallmentTypeFromBill();
            InstallmentPaidStr = ""; InstallmentMadaStr = ""; InstallmentError = "";
            RefreshInstallment();
        }

        private bool TryApplyInstallmentToBill()
        {
            InstallmentError = "";
            if (Bill == null || !Bill.SellBillDetailDtos.Any()) { InstallmentError = "الفاتورة فارغة"; return false; }

            // Total 250, 100 paid before and 60 paid now give 90 remaining, a paidTotal of 160,
            // and a partial payment.
            var due = Math.Round(InstallmentDue, 2);
            var paid = Math.Round(InstallmentPaid, 2);
            if (paid < 0) { InstallmentError = "المبلغ المدفوع غير صحيح"; return false; }
            if (paid > due) { InstallmentError = "المبلغ المدفوع أكبر من الإجمالي"; return false; }

            var remain = Math.Round(due - paid, 2);
            if (Math.Abs(due - (paid + remain)) > 0.009) { InstallmentError = "الإجمالي لا يساوي المدفوع + المتبقي"; return false; }

            double mada = 0;
            if (InstallmentPaymentTypeID == 4)
            {
                mada = Math.Round(InstallmentMada, 2);
                // For a mixed payment the card amount must be between 0 and the amount paid now.
                if (mada < 0 || mada > paid) { InstallmentError = "مبلغ الشبكة لا يتجاوز المبلغ المدفوع"; return false; }
            }

            Bill.PaymentTypeID = InstallmentPaymentTypeID;
            Bill.PayMethod = null;      // لا تُكرر طريقة الدفع المختلطة لو كانت مختلطة
            var paidTotal = Math.Round(_previouslyPaid + paid, 2);  // المدفوع السابق + الجاري
            switch (InstallmentPaymentTypeID)
            {
                // Cash and card keep the running total (earlier plus current). The mixed type puts
                // only this payment's card part in the card field.
                case 1: Bill.CashPaid_AmountStr = paidTotal.ToString(); break;
                case 3: Bill.PayedMada_AmountStr = paidTotal.ToString(); break;
                case 4: Bill.PayedMada_AmountStr = mada.ToString(); break;
                default: Bill.PayedAmountStr = paidTotal.ToString(); break;
            }
            Bill.PayedAmount = paidTotal;
            Bill.RemainAmount = remain;
            // A remainder under 0.01 counts as fully paid.
            Bill.IsPartialPayment = remain > 0.009;
            return true;
        }

        private async Task SaveInstallmentAsync(Window? w, bool print, string type)
        {
            // If validation fails the bill is not saved and the window stays open showing
            // InstallmentError.
            if (!TryApplyInstallmentToBill()) return;
            await SaveBill(print, false, type);
            // Listeners on the "RefreshBillIds" token are told after the save has finished, then
            // the window is closed.
            MessengerInstance.Send(true, "RefreshBillIds");
            w?.Close();
        }

        /// <summary>
        /// All three commands are disabled while the bill is missing or has no lines.
        /// </summary>
        public RelayCommand<Window> SaveInstallmentCommand =>
            _saveInstallmentCommand ??= new RelayCommand<Window>(async w => await SaveInstallmentAsync(w, false, ""),
                _ => Bill != null && Bill.SellBillDetailDtos.Any());
        public RelayCommand<Window> PrintInstallmentBillCommand =>
            _printInstallmentBillCommand ??= new RelayCommand<Window>(async w => await SaveInstallmentAsync(w, true, "bill"),
                _ => Bill != null && Bill.SellBillDetailDtos.Any());
        public RelayCommand<Window> PrintInstallmentSanadCommand =>
            _printInstallmentSanadCommand ??= new RelayCommand<Window>(async w => await SaveInstallmentAsync(w, true, "sanad"),
                _ => Bill != null && Bill.SellBillDetailDtos.Any());

        /// <summary>هل المستخدم الحالي يحتاج موافقة مشرف لتعديلات الفاتورة؟</summary>
        public bool RequiresSalesApproval
        {
            get => _requiresSalesApproval;
            private set
            {
                if (_requiresSalesApproval == value) return;
                _requiresSalesApproval = value;
                RaisePropertyChanged(nameof(RequiresSalesApproval));
            }
        }

        /// <summary>يحدّث حالة الصلاحية من إعدادات صلاحيات المستخدم.</summary>
        public async Task RefreshSalesApprovalAsync()
        {
            try
            {
                // With no permission repository, no approval is required. A failure to read the
                // permission falls to the catch, which requires approval.
                RequiresSalesApproval = _permissionRepository != null &&
                    await Helpers.SupervisorApproval.RequiresApprovalAsync(_permissionRepository, SalesWithApprovalKey);
            }
            catch { RequiresSalesApproval = true; /* عند تعذر قراءة الصلاحية تُطلب موافقة المشرف احتياطاً */ }
        }

        /// <summary>هل توجد بنود في فاتورة جديدة لم تُحفظ بعد؟</summary>
        public bool HasUnsavedItems =>
            Bill != null && Bill.Id == 0 && Bill.SellBillDetailDtos.Any(d => !string.IsNullOrWhiteSpace(d.Barcode));

        /// <summary>يطلب موافقة المشرف على عملية تعديل الفاتورة (بكلمة مرور المشرف).
        /// يُظهر ورقة اعتماد بتفاصيل العملية. تُقرأ صلاحية المستخدم من جديد قبل كل عملية.</summary>
        public async Task<bool> ApproveSalesActionAsync(string title,
            IEnumerable<SyteLix.Wpf.Views.Common.ApprovalRow> rows,
            string? totalLabel = null, double? total = null)
        {
            // The permission is read again on every call, so a change to the user's rights takes
            // effect without reopening the screen.
            await RefreshSalesApprovalAsync();
            if (!RequiresSalesApproval) return true;

            var req = new SyteLix.Wpf.Views.Common.ApprovalRequest
            {
                Title = title,
                Hint = "صلاحيتك «تعديل الفاتورة بموافقة المشرف». يُدخل المشرف كلمة السر الخاصة به لاعتماد العملية.",
                Rows = rows?.ToList() ?? new List<SyteLix.Wpf.Views.Common.ApprovalRow>(),
                TotalLabel = totalLabel, Total = total
            };

            // A null employee means the supervisor did not approve. Only a returned employee lets
            // the action go on.
            var emp = Helpers.SupervisorApproval.Request(req, _employeeRepository!, _permissionRepository!);
            if (emp == null) { ShowMessageWarning("تم إلغاء العملية: لم تتم موافقة المشرف"); return false; }
            return true;
        }
    }
}
