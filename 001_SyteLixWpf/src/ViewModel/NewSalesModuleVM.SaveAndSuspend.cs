/*
 * Computes and syncs the bill discount, picks the default payment type, and guards save, print and
 * suspend with a busy flag that re-queries the commands. It also prints a saved bill at most once
 * per short window and browses suspended bills. Printing rebuilds the bill from its stored row
 * through ConvertTosellBill and hands it to the messenger under a token chosen by bill type. Save,
 * print and suspend commands all go through SaveBill. Suspended bills are fetched into
 * _allSuspendedBills, then ApplySuspendedFilter copies the period and search matches into
 * SuspendedBills, which drives the counts and totals.
 */
#region "Header Imports"

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DAL;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Helpers;

#endregion

namespace SyteLix.Wpf.ViewModel {
    /// <summary>
    /// الجزء الخاص بحفظ الفاتورة وطباعتها
    /// </summary>
    public partial class NewSalesModuleVM : ViewModelBase {
        #region ------ Discount Adapter (نسبة / قيمة / عرض الشركة) ------

        /// <summary>قيمة الخصم المحسوبة بالريال بحسب الوضع الحالي.</summary>
        private double GetBillDiscountValue(double gross) {
            // Only Percent and Value have their own cases, so every other mode, None included,
            // falls to the company-offer branch. Example: gross 250 with 10 percent gives 25;
            // Value mode returns the fixed amount whatever the gross.
            switch (_discountMode) {
                case DiscountMode.Percent: return Math.Round(gross * _discountPercent / 100.0, 2);
                case DiscountMode.Value:   return Math.Round(_discountValue, 2);
                default: // عرض الشركة
                    double avg = Convert.ToDouble(Application.Current.Properties["OfferAvg"]);
                    if (avg <= 0) return 0;
                    return Math.Round(gross * avg / 100.0, 2);
            }
        }

        /// <summary>يتحقق من سقف الخصم: ما يتجاوز الإجمالي، وما ينزل السعر تحت الحد الأدنى.</summary>
        private bool IsBillDiscountAllowed(double discountValue, double gross) {
            // The cap is each line's margin above its minimum price times quantity. Example: price
            // 12, min 10, qty 3 gives 6, plus price 5, min 5, qty 1 gives 0, for a cap of 6. A
            // line priced under its minimum lowers the cap.
            double totalMax = Bill.SellBillDetailDtos.Sum(d => (d.ItemDisplayPrice - d.MinSellPrice) * d.Quantity);
            return discountValue <= gross && discountValue <= Math.Round(totalMax, 2);
        }

        /// <summary>يحدّث الحقل المقابل بعد تعديل أحد حقلي الخصم.</summary>
        private void SyncDiscountInputs(double discountValue, double gross) {
            // The flag is raised around the programmatic writes and cleared in finally, so it
            // cannot stay set if a property setter throws.
            _isSyncingDiscount = true;
            try {
                switch (_discountMode) {
                    case DiscountMode.Percent:
                        // Percent mode fills the amount field with the computed discount; Fmt
                        // turns zero into an empty field.
                        DiscountValueInput = Fmt(discountValue);
                        break;
                    case DiscountMode.Value:
                        // Value mode fills the derived percent. Example: 25 on a gross of 200
                        // gives 12.5. The gross > 0 check avoids dividing by zero and leaves the
                        // field empty instead.
                        DiscountPercentInput = gross > 0 && discountValue > 0 ? Fmt(discountValue / gross * 100.0) : "";
                        break;
                }
            } finally { _isSyncingDiscount = false; }
        }

        /// <summary>يكمل معلومات حقل الخصم عند فتح نافذة الدفع.</summary>
        private void FillDiscountInputsForWindow() {
            // Unlike SyncDiscountInputs, this fills both fields from the stored state rather than
            // from a just-edited value.
            _isSyncingDiscount = true;
            try {
                switch (_discountMode) {
                    case DiscountMode.Percent:
                        DiscountPercentInput = Fmt(_discountPercent);
                        // The amount shown in Percent mode is AppliedDiscount, not recomputed here
                        // from the percent.
                        DiscountValueInput = Fmt(AppliedDiscount);
                        break;
                    case DiscountMode.Value:
                        DiscountValueInput = Fmt(_discountValue);
                        // The percent is derived from GrossTotal. Example: a 30 discount on a
                        // gross of 150 shows 20.
                        DiscountPercentInput = GrossTotal > 0 && _discountValue > 0 ? Fmt(_discountValue / GrossTotal * 100.0) : "";
                        break;
                    default:
                        // The company-offer mode and None show empty fields, since their value is
                        // not entered by hand.
                        DiscountPercentInput = "";
                        DiscountValueInput = "";
                        break;
                }
            } finally { _isSyncingDiscount = false; }
        }

        /// <summary>يصفّر حالة الخصم ويفرغ الحقول.</summary>
        private void ResetDiscountState() {
            // The mode and numbers reset to None and zero first; the field clears then run under
            // the sync flag.
            _discountMode = DiscountMode.None;
            _discountPercent = 0;
            _discountValue = 0;
            _isSyncingDiscount = true;
            try {
                DiscountPercentInput = "";
                DiscountValueInput = "";
            } finally { _isSyncingDiscount = false; }
        }

        /// <summary>يطبّق خصم الفرع الافتراضي (نسبة) عند فاتورة جديدة.</summary>
        private void ApplyBranchDefaultDiscount() {
            // Resetting first keeps a previous bill's discount from carrying into the new one when
            // the branch has no active discount.
            ResetDiscountState();
            if (branches != null && branches.IsActivDiscount && branches.DiscountAvg > 0) {
                _discountMode = DiscountMode.Percent;
                // The percent is capped at 100. Example: a branch DiscountAvg of 120 becomes 100.
                _discountPercent = Math.Min(branches.DiscountAvg, 100);
            }
        }

        #endregion

        #region ------ Bill Payment Type (حفظ المبلغ المدفوع إجباريًا) ------

        /// <summary>يرجع معرف طريقة الدفع الافتراضي من إعدادات الفرع مع خيار احتياطي.</summary>
        private int GetDefaultPaymentTypeId() {
            // The first non-null list in the chain is used, and an empty list is the last resort.
            var paymentTypes = PaymentTypes ?? EnumHelper.ToList<PayMethods>() ?? new List<EnumItem>();
            var raw = branches?.DefaultPayedMethod?.Trim();

            // The setting is resolved in order: as a numeric ID present in the list, then as a
            // case-insensitive item name, then as a PayMethods enum name. Each match must exist in
            // the list.
            if (!string.IsNullOrEmpty(raw)) {
                // قد تأتي القيمة رقمية كـ ID
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                    && paymentTypes.Any(t => t.ID == id))
                    return id;

                // أو باسمها: نقدي / شبكة / محفظة / تحويل ...
                var byName = paymentTypes.FirstOrDefault(t => string.Equals(t.Name?.Trim(), raw, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName.ID;

                if (Enum.TryParse<PayMethods>(raw, true, out var enumVal)
                    && paymentTypes.Any(t => t.ID == (int)enumVal))
                    return (int)enumVal;
            }

            // الاحتياط: الخيار 3 إن وُجد، وإلا أول خيار متاح
            if (paymentTypes.Any(t => t.ID == 3))
                return 3;
            // The fallback is ID 3 when listed, else the first item, and 1 when the list is empty.
            return paymentTypes.FirstOrDefault()?.ID ?? 1;
        }

        /// <summary>
        /// يضبط حالة الخصم عند إعادة طباعة فاتورة محفوظة.
        /// </summary>
        private void SetDiscountStateFromSavedBill(double savedDiscount) {
            // A saved discount is restored as a fixed Value amount, so a reprint shows the stored
            // figure instead of recomputing a percent. Zero or negative leaves the mode at None
            // and AppliedDiscount at 0.
            ResetDiscountState();
            if (savedDiscount > 0) {
                _discountMode = DiscountMode.Value;
                _discountValue = savedDiscount;
            }
            AppliedDiscount = savedDiscount > 0 ? savedDiscount : 0;
        }

        #endregion

        #region ------ Receipt controls helpers ------

        /// <summary>يحوّل نص الحقول إلى رقم (يقبل الفاصلة والفاصلة العربية).</summary>
        private static double ParseNum(string text) {
            // Empty or whitespace input and anything that still fails to parse both return 0.
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // The Arabic decimal separator and the comma both become a dot, and Arabic-Indic
            // digits become ASCII. Example: "١٢٫٥" becomes "12.5", which parses to 12.5. A comma
            // is read as a decimal point, so "1,5" gives 1.5.
            text = text.Trim()
                       .Replace('\u066B', '.')   // فاصلة عشرية عربية
                       .Replace(',', '.')
                       .Replace('\u0660', '0').Replace('\u0661', '1').Replace('\u0662', '2').Replace('\u0663', '3')
                       .Replace('\u0664', '4').Replace('\u0665', '5').Replace('\u0666', '6').Replace('\u0667', '7')
                       .Replace('\u0668', '8').Replace('\u0669', '9');
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0;
            return v;
        }

        /// <summary>ينسّق الرقم للعرض داخل الحقل (بدون فراغ عندما لا يكون هناك قيمة).</summary>
        private static string Fmt(double v) => v <= 0 ? "" : Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);

        #endregion

        #region ------ Saving lock (يمنع الحفظ المزدوج) ------

        /// <summary>true أثناء تنفيذ عملية حفظ أو طباعة أو تعليق.</summary>
        public bool IsBillBusy => _isSavingBillCore;

        /// <summary>
        /// CanExecute of all four commands reads _isSavingBillCore, so each is re-queried. The null
        /// checks cover commands not yet created lazily. InvalidateRequerySuggested also refreshes
        /// bindings that rely on CommandManager.
        /// </summary>
        private void SetBillBusy(bool value) {
            _isSavingBillCore = value;
            RaisePropertyChanged(nameof(IsBillBusy));
            _saveBillCommand?.RaiseCanExecuteChanged();
            _printBill?.RaiseCanExecuteChanged();
            _susbendCommand?.RaiseCanExecuteChanged();
            _payPrintBillCommand?.RaiseCanExecuteChanged();
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        /// <summary>
        /// فاتورة محفوظة مسبقًا: سؤال الكاشير ماذا يعمل (بدل التعديل الصامت).
        /// </summary>
        private SavedBillAction AskSavedBillAction(bool print) {
            // With print requested, the default button is No, so pressing Enter reprints without
            // saving changes. Closing the dialog counts as Cancel.
            SystemSounds.Exclamation.Play();
            if (print) {
                var answer = MessageBox.Show(
                    GetActiveWindow(),
                    $"هذي فاتورة محفوظة مسبقًا (رقم {Bill.BillNumber}).\n\n" +
                    "• نعم: حفظ التعديلات على نفس الفاتورة ثم طباعتها\n" +
                    "• لا: إعادة طباعتها فقط بدون أي تعديل\n" +
                    "• إلغاء: رجوع بدون حفظ ولا طباعة\n\n" +
                    "⚠ لو تبي تبيع لعميل جديد: اضغط إلغاء ثم «جديد F1».",
                    "فاتورة محفوظة",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);

                switch (answer) {
                    case MessageBoxResult.Yes: return SavedBillAction.EditAndSave;
                    case MessageBoxResult.No:  return SavedBillAction.ReprintOnly;
                    default:                   return SavedBillAction.Cancel;
                }
            }

            // Without printing, only an explicit Yes edits the saved bill; the default No cancels.
            var confirmEdit = MessageBox.Show(
                GetActiveWindow(),
                $"سيتم تعديل الفاتورة المحفوظة رقم {Bill.BillNumber} وحفظها فوق الأصلية.\n\n" +
                "⚠ لو تبي تبيع لعميل جديد: اضغط لا ثم «جديد F1».\n\n" +
                "متابعة التعديل؟",
                "فاتورة محفوظة",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

            return confirmEdit == MessageBoxResult.Yes ? SavedBillAction.EditAndSave : SavedBillAction.Cancel;
        }

        /// <summary>
        /// طباعة واحدة لكل فاتورة: يُتجاهل طلب الإرسال المتكرر لنفس الفاتورة
        /// خلال 5 ثوانٍ. الفاتورة بدون رقم (id=0) لا تُرسل للطباعة.
        /// </summary>
        private async Task SendBillToPrinterOnceAsync(long billId, string type) {
            // A bill with ID zero or below is never sent, which covers bills that were not saved.
            if (billId <= 0) return;

            // A repeat for the same ID is dropped within 5 seconds. Example: a first send at t=0
            // and a repeat at t=3s is ignored, while a repeat at t=6s is sent.
            if (billId == _lastPrintedBillId && (DateTime.Now - _lastPrintedAt).TotalSeconds < 5)
                return;

            // The ID and time are recorded before any await, so a second call arriving during the
            // awaits below is already rejected.
            _lastPrintedBillId = billId;
            _lastPrintedAt = DateTime.Now;

            #region ------ احتساب مرة واحدة قبل بناء الرسالة ------
            // A failed increment is swallowed and leaves counted false, so the rollback below will
            // not decrement a count that never rose.
            bool counted = false;
            try {
                await _sellBillRepository.IncrementPrintCountAsync(billId, 1);
                counted = true;
            } catch (Exception) { }
            #endregion

            try {
                #region ------ بناء الرسالة من قاعدة البيانات ------
                // نبني من صف الفاتورة المحفوظ.
                var toPrint = await ConvertTosellBill(billId);
                var printData = new PrintBillPayload {
                    Branch = branches,
                    Bill = toPrint,
                    IsPrintA4 = IsPrintA4
                };
                // BillType "2" always selects the restaurant token, whatever type is. Otherwise
                // "sanad" selects the maintenance receipt and anything else selects the normal
                // bill.
                string printMessage = AppConfig.BillType == "2" ? "PrintResturantBill" : type == "sanad" ? "PrintMaintSanad" : "PrintBill";
                #endregion

                // The payload goes to whichever recipients registered for the chosen token.
                Messenger.Default.Send(printData, printMessage);
            } catch (Exception ex) {
                // تراجع عن أثر الطباعة: إلغاء حماية التكرار وإرجاع العدّ
                _lastPrintedBillId = 0;
                // On failure, clearing the last ID lets an immediate retry through, and the count
                // is decremented only if it was incremented.
                if (counted) {
                    try {
                        await _sellBillRepository.IncrementPrintCountAsync(billId, -1);
                    } catch { }
                }
                ShowMessageWarning("تم حفظ الفاتورة لكن تعذرت الطباعة: " + ex.Message);
            }
        }

        /// <summary>يبني فاتورة للطباعة من صف الفاتورة المحفوظة.</summary>
        private async Task<SellBill> ConvertTosellBill(long BillId) {
            // A zero ID and a missing row both throw with a message that the caller shows to the
            // user.
            if (BillId == 0) {
                throw new Exception("لا يمكن طباعة الفاتورة المعلقه");
            }
            var sellBill = await _sellBillRepository.GetByBillIdAsync(BillId);
            if (sellBill == null) {
                throw new Exception("لم يتم العثور على الفاتورة للطباعة");
            }
            double payedAmount = sellBill.PayedAmount;
            // The in-memory cash amount overrides the stored one only when this is the bill on
            // screen, the payment type is 1, and the cash entered exceeds the total. Example:
            // total 47.5 with 50 entered prints 50 as paid.
            if (Bill != null && Bill.Id == sellBill.Id && sellBill.PaymentTypeID == 1 && Bill.CashPaidAmount > sellBill.Total) {
                payedAmount = Math.Round(Bill.CashPaidAmount, 2);
            }
            // The stored fields are copied into a new SellBill; PayedCashAmount maps to CashPayed
            // and each detail line is projected into DAL.SellBillDetails.
            var result = new SellBill {
                Id = sellBill.Id,
                CustomerId = sellBill.CustomerId,
                CustomerName = sellBill.CustomerName,
                EmpId = sellBill.EmpId,
                EmpName = sellBill.EmpName,
                Statement = sellBill.Statement,
                PaymentTypeID = sellBill.PaymentTypeID,
                PayMethod = sellBill.PayMethod,
                PayMethodAr = sellBill.PayMethodAr,
                PayedAmount = payedAmount,
                CashPayed = sellBill.PayedCashAmount,
                Discount = sellBill.Discount,
                Total = sellBill.Total,
                BillNumber = sellBill.BillNumber,
                BillDate = sellBill.BillDate,
                Tax = sellBill.Tax,
                TotalBeforTax = sellBill.TotalBeforTax,
                RemainAmount = sellBill.RemainAmount,
                CustomerPhone = sellBill.CustomerPhone,
                CustomerVatNo = sellBill.CustomerVatNo,
                OrderNo = sellBill.OrderNo,
                MealPositon = sellBill.MealPosition,
                ApplicationName = sellBill.ApplicationName,
                CountPrint = sellBill.CountPrint,
                Details = sellBill.SellBillDetailDtos.Select(d => new DAL.SellBillDetails {
                    ItemId = d.ItemId,
                    ItemName = d.ItemName,
                    Barcode = d.Barcode,
                    Quantity = d.Quantity,
                    ItemDisplayPrice = d.ItemDisplayPrice,
                    BuyPrice = d.BuyPrice,
                    ItemCoast = d.ItemCoast,
                    PriceNoTax = d.PriceNoTax,
                    IsSellTaxIncluded = d.IsSellTaxIncluded,
                    SubTotal = d.SubTotal,
                    Details = d.Details,
                    lobesAvg = d.lobesAvg,
                    MainCategoryId = d.MainCategoryId,
                    PriceWithTax = d.PriceWithTax,
                }).ToList()
            };
            return result;
        }
        public RelayCommand SaveBillCommand {
            // The _isBillSaving check drops re-entrant clicks that arrive before CanExecute
            // disables the button.
            get => _saveBillCommand ??= new RelayCommand(async () => {
                // قفل سابق لسباق الحفظ والنقرات المتكررة: حارس + تعطيل الزر عبر CanExecute
                if (_isBillSaving)
                    return;

                _isBillSaving = true;
                try {
                    // IsValidBill is cleared while saving; CanExecute of save, print and suspend
                    // checks it. The finally block restores both flags even if saving throws.
                    IsValidBill = false;
                    await SaveBill(false, false, "");
                    // After saving, the detail grid leaves edit mode, bill IDs and numbers are
                    // refreshed, and the last saved bill is reloaded.
                    MessengerInstance.Send(true, "BillDetailsCnclEdit");
                    MessengerInstance.Send(true, "RefreshBillIds");
                    await RefreshBillNumbersAsync();
                    LastSellBIll = await _sellBillRepository.GetLastSellbillAsync();
                } finally {
                    _isBillSaving = false;
                    IsValidBill = true;
                }
            }, () => !_isSavingBillCore && IsValidBill && Bill != null && Bill.SellBillDetailDtos.Any());
        }

        public RelayCommand<object> PrintBill {
            // Printing requires a selected payment method before SaveBill runs with the print flag
            // and type. IsValidBill is then left false.
            get => _printBill ??= new RelayCommand<object>(async (param) => {              
                    string type =  param?.ToString();
                if (!EnsurePaymentSelected()) return;
                await SaveBill(true,false, type);
                IsValidBill = false;
                MessengerInstance.Send(true, "RefreshBillIds");
            }, (param) => !_isSavingBillCore && IsValidBill && Bill != null && Bill.SellBillDetailDtos.Any());
        }
        public ICommand PrintBillCommand {
            get {
                // A new command instance is built on every read of this property. A numeric
                // parameter becomes the bill's payment type ID.
                return new RelayCommand<object>((param) => {
                    if (param != null && int.TryParse(param.ToString(), out int payMethod)) {
                        Bill.PaymentTypeID = payMethod;
                    }
                    // Payment type 4 with no cash amount warns and asks the view to focus the cash
                    // field, and nothing is saved.
                    if (Bill.PaymentTypeID == 4 && Bill.PayedCashAmount==0) {
                        ShowMessageWarning("تنبية ! يرجى ادخال المبلغ المدفوع نقد او شبكه");
                        MessengerInstance.Send(true, "GoToCashPayedText");
                        return;
                    }
                    string type = param?.ToString() ?? "";
                    var payWin = param as SyteLix.Wpf.Views.SalesModules.PayWindow;
                    // When the parameter is the payment window, the payment check runs here as
                    // well before the window is closed.
                    if (payWin != null && !EnsurePaymentSelected()) return;
                    if (!PrintBill.CanExecute(type))
                        return;

                    // Execute returns once the async handler reaches its first await, so the
                    // window can close while saving is still running.
                    PrintBill.Execute(type);
                    payWin?.Close();
                });
            }
        }
        public ICommand PrintMaintSanadCommand {
            get {
                return new RelayCommand<object>((param) => {
                    // The same numeric payment-type and type-4 cash checks apply as in
                    // PrintBillCommand.
                    if (param != null && int.TryParse(param.ToString(), out int payMethod)) {
                        Bill.PaymentTypeID = payMethod;
                    }
                    if (Bill.PaymentTypeID == 4 && Bill.PayedCashAmount == 0) {
                        ShowMessageWarning("تنبية ! يرجى ادخال المبلغ المدفوع نقد او شبكه");
                        MessengerInstance.Send(true, "GoToCashPayedText");
                        return;
                    }
                    // "sanad" prints the maintenance receipt instead of the bill.
                    PrintBill.Execute("sanad");

                });
            }
        }

        public RelayCommand SusbendCommand {
            get => _susbendCommand ??= new RelayCommand(async () => {
                // Edit mode ends before SaveBill runs with the suspend flag. Unlike save and
                // print, CanExecute does not require any detail lines.
                MessengerInstance.Send(true, "BillDetailsCnclEdit");
                await SaveBill(false, true, "");
                MessengerInstance.Send(true, "RefreshBillIds");
            }, () => !_isSavingBillCore && IsValidBill);
        }
        #region Suspended Bills UI

        public SellBillDto SelectedSuspendedBill {
            get => _selectedSuspendedBill;
            set {
                _selectedSuspendedBill = value;
                RaisePropertyChanged(nameof(SelectedSuspendedBill));
                // Changing the selection re-queries the delete command, whose CanExecute needs a
                // selection.
                _deleteSuspendedBillCommand?.RaiseCanExecuteChanged();
            }
        }
        public string SuspendedBillSearchText {
            get => _suspendedBillSearchText;
            set {
                // Equal values return early, so the filter reruns only on an actual text change.
                if (_suspendedBillSearchText == value) return;
                _suspendedBillSearchText = value;
                RaisePropertyChanged(nameof(SuspendedBillSearchText));
                ApplySuspendedFilter();
            }
        }
        /// <summary>
        /// These are computed from the filtered SuspendedBills, not from every fetched bill, and
        /// ApplySuspendedFilter raises their change notices.
        /// </summary>
        public int SuspendedCount => SuspendedBills.Count;
        public double SuspendedTotalAmount => SuspendedBills.Sum(b => Convert.ToDouble(b.Total));
        /// <summary>
        /// Cashiers are counted as distinct non-blank employee names.
        /// </summary>
        public int SuspendedCashierCount => SuspendedBills
            .Select(b => b.EmpName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Count();

        public string SuspendedLastUpdate {
            get => _suspendedLastUpdate;
            private set { _suspendedLastUpdate = value; RaisePropertyChanged(nameof(SuspendedLastUpdate)); }
        }
        public string SuspendedPeriodText => _suspendedPeriod switch {
            SuspendedPeriod.Today => "📅  اليوم",
            SuspendedPeriod.Week  => "📅  آخر 7 أيام",
            _                     => "📅  كل الفترات"
        };
        public RelayCommand LoadSuspendedBillsCommand
           => _loadSuspendedBillsCommand ??= new RelayCommand(async () => {
               await OpenSuspendedBillsWindowAsync();
           });
        // إعادة تحميل المعلقات مباشرة دون لمس باقي الواجهة (زر تحديث النافذة)
        public RelayCommand RefreshSuspendedBillsCommand
            => _refreshSuspendedBillsCommand ??= new RelayCommand(async () => {
                await FetchSuspendedBillsAsync();
            });
        // مسح فلتر البحث وإرجاع فلتر الفترة لوضعه الافتراضي (الكل)
        public RelayCommand ClearSuspendedSearchCommand
            => _clearSuspendedSearchCommand ??= new RelayCommand(() => {
                // The explicit ApplySuspendedFilter is needed because setting an already-empty
                // search text returns early without filtering, which would leave the period reset
                // unapplied.
                _suspendedPeriod = SuspendedPeriod.All;
                RaisePropertyChanged(nameof(SuspendedPeriodText));
                SuspendedBillSearchText = "";
                ApplySuspendedFilter();
            });
        // دوران فلتر الفترة: كل → اليوم → آخر 7 أيام
        public RelayCommand CycleSuspendedPeriodCommand
            => _cycleSuspendedPeriodCommand ??= new RelayCommand(() => {
                // Any value other than All and Today, Week included, wraps back to All.
                _suspendedPeriod = _suspendedPeriod switch {
                    SuspendedPeriod.All   => SuspendedPeriod.Today,
                    SuspendedPeriod.Today => SuspendedPeriod.Week,
                    _                     => SuspendedPeriod.All
                };
                RaisePropertyChanged(nameof(SuspendedPeriodText));
                ApplySuspendedFilter();
            });

        public RelayCommand DeleteSuspendedBillCommand
            => _deleteSuspendedBillCommand ??= new RelayCommand(async () => {
                await DeleteSuspendedBillAsync();
            }, () => SelectedSuspendedBill != null && !_isDeletingSuspended);

        // حذف من صف المعلقات مباشرة: تحديد العنصر المنقور عليه ثم حذفه.
        public RelayCommand<SellBillDto> DeleteSuspendedRowCommand
            => _deleteSuspendedRowCommand ??= new RelayCommand<SellBillDto>(async bill => {
                // The clicked row becomes the selection first, since DeleteSuspendedBillAsync is
                // the same routine the toolbar delete uses on SelectedSuspendedBill.
                if (bill == null) return;
                SelectedSuspendedBill = bill;
                await DeleteSuspendedBillAsync();
            }, bill => bill != null && !_isDeletingSuspended);

        private async Task OpenSuspendedBillsWindowAsync() {
            // The backing fields are set directly to skip the search setter's filtering of the old
            // list, and the notices are raised by hand.
            _suspendedPeriod = SuspendedPeriod.All;
            _suspendedBillSearchText = "";
            RaisePropertyChanged(nameof(SuspendedBillSearchText));
            RaisePropertyChanged(nameof(SuspendedPeriodText));

            // التحميل أولاً والنافذة لاحقاً — هكذا تفتح النافذة جاهزة
            // بدلاً من الظهور فارغة ثم "تومض" بعد انتهاء جلب البيانات.
            await FetchSuspendedBillsAsync();

            var window = new Views.SalesModules.SuspendedBillsWindow(this) {
                Owner = GetActiveWindow()
            };

            // Only a dialog result of true restores the selected bill; edit mode is re-enabled
            // however the window closes.
            if (window.ShowDialog() == true) {
                await RestoreSuspendedBill(SelectedSuspendedBill);
            }

            MessengerInstance.Send(true, "BillDetailsEdit");
        }
        private async Task FetchSuspendedBillsAsync() {

            try {
                // A null result is treated as an empty list.
                var bills = (await _sellBillRepository.GetSuspendedBillsAsync())
                            ?? new List<SellBillDto>();

                // الكاشير يشوف معلّقات الوردية الحالية فقط
                if (IsCashierMode) {
                    // In cashier mode, bills are kept only if they match the current shift, and
                    // the list is empty when there is no open shift.
                    var shiftId = await GetCurrentShiftIdAsync();
                    bills = shiftId == null
                        ? new List<SellBillDto>()
                        : bills.Where(b => b.ShiftSessionId == shiftId).ToList();
                }
                // Bills are sorted newest first, and the refresh time is shown in 12-hour form.
                _allSuspendedBills = bills.OrderByDescending(b => b.BillDate).ToList();
                SuspendedLastUpdate = DateTime.Now.ToString("hh:mm tt");
                ApplySuspendedFilter();

            } catch (Exception ex) {
                // On failure, the warning is shown and the previously loaded list is kept.
                ShowMessageWarning(ex.Message);
            }
        }

        // يوم الفاتورة المعلقة بدون الوقت
        private static DateTime SuspendedBillDay(SellBillDto b) {
            // Only the calendar day is compared, so the time of day does not affect the period
            // filters.
            return Convert.ToDateTime(b.BillDate).Date;
        }

        private void ApplySuspendedFilter() {
            IEnumerable<SellBillDto> q = _allSuspendedBills;

            var today = DateTime.Today;

            // Today keeps only today's bills. Week keeps today and the six days before it, which
            // is seven calendar days: on day 15, bills from day 9 onward.
            if (_suspendedPeriod == SuspendedPeriod.Today)
                q = q.Where(b => SuspendedBillDay(b) == today);
            else if (_suspendedPeriod == SuspendedPeriod.Week)
                q = q.Where(b => SuspendedBillDay(b) >= today.AddDays(-6));

            // The bill number match is a case-sensitive substring; customer and cashier names
            // match ignoring case.
            var kw = SuspendedBillSearchText?.Trim() ?? "";

            // البحث برقم الفاتورة أو اسم العميل أو اسم الكاشير
            if (kw.Length > 0)
                q = q.Where(b =>
                    b.BillNumber.ToString().Contains(kw)
                    || (b.CustomerName?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (b.EmpName?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false));

            // الحفاظ على التحديد عبر إعادة التحميل (KeepId)
            var keepId = SelectedSuspendedBill?.Id;

            SuspendedBills.Clear();
            foreach (var b in q)
                SuspendedBills.Add(b);

            SelectedSuspendedBill = SuspendedBills.FirstOrDefault(b => b.Id == keepId)
                                    ?? SuspendedBills.FirstOrDefault();

            RaisePropertyChanged(nameof(SuspendedCount));
            RaisePropertyChanged(nameof(SuspendedTotalAmount));
            RaisePropertyChanged(nameof(SuspendedCashierCount));
        }
        #endregion
    }
}
