/*
 * Holds one sale bill for data binding through MvvmLight's ViewModelBase and keeps its payment
 * figures consistent while they are edited. For payment type 4 the cash and Mada amounts mirror
 * each other against Total, guarded by the shared _isSyncingPayment flag. Every change to either
 * amount is summed into CashTotalPaid by UpdatePayedAmountAndRest. A change of Total re-splits the
 * pair through RecalculatePaymentSplit, while CashPaidAmount and PayedAmount feed their own remain
 * and change figures. Several string properties pair a number with a text buffer so typed input
 * survives parsing, and DiscountStr sends a messenger notice unless set through
 * SetDiscountTextSilently.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SyteLix.Data.Dto
{
    public class SellBillDto : ViewModelBase
    {
        /// <summary>
        /// Each new instance gets a fresh random Guid, so two bills built in memory differ here
        /// even while Id is still 0.
        /// </summary>
        public Guid ClientGuid { get; set; } = Guid.NewGuid();
        public long Id { get; set; }
        public long BranchId { get; set; }
        public string BranchName { get; set; }
        public long StoreId { get; set; }
        private long _empId;
        public long EmpId
        {
            get => _empId;
            set
            {
                // This setter announces on every assignment, even a repeat of the current value,
                // unlike the guarded setters further down.
                _empId = value;
                RaisePropertyChanged(nameof(EmpId));
            }
        }
        private long _customerId;
        public long CustomerId
        {
            get => _customerId;
            set
            {
                _customerId = value;
                RaisePropertyChanged(nameof(CustomerId));

            }
        }
        /// <summary>
        /// BillDate is stamped with the local clock when the object is built.
        /// </summary>
        public DateTime BillDate { get; set; } = DateTime.Now;
        public long LastBillNumber { get; set; }
        public bool IsSusbend { get; set; }
        private int _paymentTypeID;
        public int PaymentTypeID
        {
            get => _paymentTypeID;
            set
            {
                // Re-selecting the current type returns here and keeps the entered amounts; only a
                // real change of type clears them.
                if (_paymentTypeID == value) return;
                _paymentTypeID = value;
                RaisePropertyChanged(nameof(PaymentTypeID));

                // reset كل حقول الدفع لمنع بقاء القيم القديمة
                PayedCashAmount = 0;
                // PaymentTypeID already holds the new value, so when it is 4 these resets mirror
                // each other: Total 50, cash 10 and Mada 40 become Mada 50 after cash is zeroed,
                // then cash 50 after Mada is zeroed. If both were already 0, both setters return
                // at once and the pair stays 0.
                PayedMadaAmount = 0;
                PayedAmount = 0;
                CashPaidAmount = 0;
            }
        }
        public int? BillType { get; set; }
        private int? _appID;
        public int? AppID
        {
            get => _appID;
            set
            {
                if (_appID == value) return;
                _appID = value;
                RaisePropertyChanged(nameof(AppID));
            }
        }
        public int? CostCenterId { get; set; }
        public int? AccountingEntryId { get; set; }
        public int SideType { get; set; } = 1;
        public long BillNumber { get; set; }
        public int OrderNo { get; set; }
        public int CountPrint { get; set; }
        private string _statement;
        public string Statement
        {
            get => _statement;
            set
            {
                if (_statement == value) return;
                _statement = value;
                RaisePropertyChanged(nameof(Statement));
            }
        }
        public string BillTypeName { get; set; }
        public string PackageName { get; set; }
        public string EmpName { get; set; }
        public string AccountName { get; set; }
        public string CoastcenterName { get; set; }
        public string Tablenumber { get; set; }
        public string ClientIp { get; set; }
        public string BoxName { get; set; }
        public string BankName { get; set; }
        private string _customerName;
        public string CustomerName
        {
            get => _customerName;
            set
            {
                _customerName = value;
                RaisePropertyChanged(nameof(CustomerName));
            }
        }
        private string _customerPhone;
        public string CustomerPhone
        {
            get => _customerPhone;
            set
            {
                _customerPhone = value;
                RaisePropertyChanged(nameof(CustomerPhone));
            }
        }
        private string _customerVatNo;
        public string CustomerVatNo
        {
            get => _customerVatNo;
            set
            {
                _customerVatNo = value;
                RaisePropertyChanged(nameof(CustomerVatNo));
            }
        }
        public string VatNo { get; set; }
        public string PayMethod { get; set; }
        public string PayMethodAr { get; set; }
        public string DefaultDiscount { get; set; }
        private double _totalBeforTax;
        public double TotalBeforTax
        {
            get => _totalBeforTax;
            set
            {
                if (_totalBeforTax == value) return;
                _totalBeforTax = value;
                RaisePropertyChanged(nameof(TotalBeforTax));
            }
        }
        private double _tax;
        public double Tax
        {
            get => _tax;
            set
            {
                if (_tax == value) return;
                _tax = value;
                RaisePropertyChanged(nameof(Tax));
            }
        }
        private double _discount;
        public double Discount
        {
            get => _discount;
            set
            {
                if (_discount == value) return;
                _discount = value;
                RaisePropertyChanged(nameof(Discount));
            }
        }
        public double DiscountAvg { get; set; }
        public bool IsPartialPayment { get; set; }
        private double _total;
        public double Total
        {
            get => _total;
            set
            {
                if (_total == value) return;
                _total = value;
                RaisePropertyChanged(nameof(Total));
                // Total feeds every derived payment figure, so each dependent read-only property
                // is re-announced before the split is recomputed.
                RaisePropertyChanged(nameof(IsPaymentValid));
                RaisePropertyChanged(nameof(RemainAmount));
                RaisePropertyChanged(nameof(CashRemainAmount));
                RaisePropertyChanged(nameof(ChangeDue));
                RaisePropertyChanged(nameof(IsOverpaid));
                RaisePropertyChanged(nameof(IsNotOverpaid));
                // Runs after _total is stored, so the split uses the new Total; for example cash
                // 30 with Total rising to 100 gives PayedMadaAmount 70.
                RecalculatePaymentSplit();
            }
        }
        /// <summary>
        /// Unlike its neighbours, this total is a plain property and raises no change notice.
        /// </summary>
        public double totalAfterDiscount { get; set; }
        private double _totalDiscount;
        public double totalDiscount
        {
            get => _totalDiscount;
            set
            {
                if (_totalDiscount == value) return;
                _totalDiscount = value;
                RaisePropertyChanged(nameof(totalDiscount));
            }
        }
        private double _totalBeforeDiscount;
        public double totalBeforeDiscount
        {
            get => _totalBeforeDiscount;
            set
            {
                if (_totalBeforeDiscount == value) return;
                _totalBeforeDiscount = value;
                RaisePropertyChanged(nameof(totalBeforeDiscount));
            }
        }
        public bool IsPayed { get; set; }
        public bool isTaxInBill { get; set; }
        public double Madapayed { get; set; }


        #region Payment Display (C# bindings)
        // حالة التزامن بين الحقلين (لمنع loop lai)
        private bool _isSyncingPayment = false;

        #region حقول الدفع الأصلية (الحفاظ عليها)
        private double _payedCashAmount;
        public double PayedCashAmount
        {
            get => _payedCashAmount;
            set
            {
                if (_payedCashAmount == value) return;
                _payedCashAmount = value;
                // The buffer is cleared before notifying so Payed_AmountStr reads the formatted
                // number; Payed_AmountStr puts its typed text back after this setter returns.
                _payedAmountEditBuffer = null; // مسح البافر عند التعديل من الكود
                RaisePropertyChanged(nameof(PayedCashAmount));
                RaisePropertyChanged(nameof(Payed_AmountStr));
                // مزامنة: cash تغيرت → mada = المتبقي
                if (!_isSyncingPayment && PaymentTypeID == 4)
                {
                    // The flag makes the nested PayedMadaAmount setter skip its own mirror step,
                    // which would otherwise write cash back and recurse. Example, type 4 with
                    // Total 100: cash 30 sets Mada to 70, and cash 120 sets Mada to 0 because of
                    // the clamp.
                    _isSyncingPayment = true;
                    PayedMadaAmount = Math.Max(0, Math.Round(Total - _payedCashAmount, 2));
                    _isSyncingPayment = false;
                }
                // Runs for every payment type, so CashTotalPaid is the sum of both fields even
                // when they are not mirrored.
                UpdatePayedAmountAndRest();
            }
        }
        private double _payedMadaAmount;
        public double PayedMadaAmount
        {
            get => _payedMadaAmount;
            set
            {
                if (_payedMadaAmount == value) return;
                _payedMadaAmount = value;
                _payedMadaAmountEditBuffer = null; // مسح البافر عند التعديل من الكود
                RaisePropertyChanged(nameof(PayedMadaAmount));
                RaisePropertyChanged(nameof(PayedMada_AmountStr));
                // مزامنة: mada تغير → cash = المتبقي
                if (!_isSyncingPayment && PaymentTypeID == 4)
                {
                    _isSyncingPayment = true;
                    // Same mirror in the other direction: with Total 100, Mada 45.5 gives cash
                    // 54.5.
                    PayedCashAmount = Math.Max(0, Math.Round(Total - _payedMadaAmount, 2));
                    _isSyncingPayment = false;
                }
                UpdatePayedAmountAndRest();
            }
        }
        #endregion

        #region حقول Mixed الجديدة
        /// <summary>
        /// Within this class the CashTotalPaid setter is called only by UpdatePayedAmountAndRest,
        /// which passes the rounded sum of the cash and Mada fields.
        /// </summary>
        private double _cashTotalPaid;

        /// <summary>
        /// إجمالي المدفوع = PayedCashAmount + PayedMadaAmount
        /// يُستخدم في نافذة Mixed لحساب المتبقي والباقي
        /// </summary>
        public double CashTotalPaid
        {
            get => _cashTotalPaid;
            set
            {
                // The equality check comes before the flag test, so an unchanged sum raises
                // nothing, even on the sync path.
                if (_cashTotalPaid == value) return;
                if (_isSyncingPayment)
                {
                    // تم تحديثه من داخل الـ sync — فقط نشيل raise
                    _cashTotalPaid = value;
                    RaisePropertyChanged(nameof(CashTotalPaid));
                    // CashRemainAmount, ChangeDue and IsOverpaid are computed from CashPaidAmount,
                    // not from CashTotalPaid. They are only notified again here. The Mixed*
                    // properties are notified here as well.
                    RaisePropertyChanged(nameof(CashRemainAmount));
                    RaisePropertyChanged(nameof(ChangeDue));
                    RaisePropertyChanged(nameof(IsOverpaid));
                    RaisePropertyChanged(nameof(IsNotOverpaid));
                    RaisePropertyChanged(nameof(IsPaymentValid));
                    RaisePropertyChanged(nameof(MixedRemainAmount));
                    RaisePropertyChanged(nameof(MixedChangeDue));
                    RaisePropertyChanged(nameof(IsMixedOverpaid));
                    RaisePropertyChanged(nameof(IsMixedNotOverpaid));
                    return;
                }

                // An outside write is taken as the cash amount, and the stored sum is then rebuilt
                // from both fields. Example, Total 100: with type 4, writing 30 gives cash 30,
                // Mada 70 and CashTotalPaid 100; with another type and Mada 0 it stays 30.
                PayedCashAmount = value;  // يُحدث CashTotalPaid تلقائياً عبر UpdatePayedAmountAndRest
            }
        }

        /// <summary>
        /// المتبقي للفاتورة الـ Mixed = الإجمالي - CashTotalPaid
        /// </summary>
        public double MixedRemainAmount =>
            Math.Max(0, Math.Round(Total - CashTotalPaid, 2));

        /// <summary>
        /// الباقي تلقائياً = CashTotalPaid - الإجمالي (للعرض في Mixed)
        /// </summary>
        public double MixedChangeDue =>
            Math.Max(0, Math.Round(CashTotalPaid - Total, 2));

        /// <summary>
        /// Strict comparison, so paying exactly Total is not overpaid. Example: Total 100 and
        /// CashTotalPaid 120 give MixedRemainAmount 0, MixedChangeDue 20 and IsMixedOverpaid true.
        /// </summary>
        public bool IsMixedOverpaid => CashTotalPaid > Total;
        public bool IsMixedNotOverpaid => !IsMixedOverpaid;
        #endregion

        #region حقول الدفع الجديدة للواجهة (Types 1, 2, 3)
        private double _cashPaidAmount;

        /// <summary>
        /// المبلغ المستلم (للدفع الكاش والـ Mixed)
        /// الباقي = المستلم - الإجمالي
        /// </summary>
        public double CashPaidAmount
        {
            get => _cashPaidAmount;
            set
            {
                if (_cashPaidAmount == value) return;
                // This amount is independent of the cash and Mada pair: changing it never touches
                // CashTotalPaid, so the type 1 rule in IsPaymentValid depends on it alone.
                _cashPaidAmount = value;
                _cashPaidAmountStrBuffer = null; // مسح الـ buffer عند التعديل من الكود
                RaisePropertyChanged(nameof(CashPaidAmount));
                RaisePropertyChanged(nameof(CashPaid_AmountStr));
                RaisePropertyChanged(nameof(CashRemainAmount));
                RaisePropertyChanged(nameof(ChangeDue));
                RaisePropertyChanged(nameof(IsOverpaid));
                RaisePropertyChanged(nameof(IsNotOverpaid));
                RaisePropertyChanged(nameof(IsPaymentValid));
            }
        }

        /// <summary>
        /// String-typed wrapper for CashPaidAmount to preserve mixed-content text (e.g. "4.0.1")
        /// and avoid FormatException on numeric parsing in View.
        /// </summary>
        private string _cashPaidAmountStrBuffer;
        public string CashPaid_AmountStr
        {
            // Zero shows as an empty box; otherwise the format keeps at most two decimals, so 12.5
            // reads back as "12.5".
            get => _cashPaidAmountStrBuffer ?? (CashPaidAmount != 0 ? CashPaidAmount.ToString("0.##") : "");
            set
            {
                // Parsing follows the current culture. The numeric setter clears the buffer, which
                // is why the text is stored afterwards: "5.30" sets 5.3 yet reads back as "5.30",
                // and an empty string leaves the amount unchanged while the box reads empty.
                if (double.TryParse(value, out double d))
                    CashPaidAmount = d;

                // لا نمسح الـ value! نخليها في الـ buffer
                // لو المستخدم كتب "4.0.1" وفشل parsing → value النافذة تبقى "4.0.1"
                _cashPaidAmountStrBuffer = value;
                RaisePropertyChanged(nameof(CashPaid_AmountStr));
            }
        }

        /// <summary>
        /// المتبقي الذي يجب دفعه للفاتورة = الإجمالي - المدفوع
        /// </summary>
        public double CashRemainAmount =>
            Math.Max(0, Math.Round(Total - CashPaidAmount, 2));

        /// <summary>
        /// الباقي تلقائياً = المدفوع - الإجمالي (إذا زاد المدفوع عن الإجمالي)
        /// </summary>
        public double ChangeDue =>
            Math.Max(0, Math.Round(CashPaidAmount - Total, 2));

        /// <summary>
        /// هل يوجد فرق عندما المدفوع أكبر من الإجمالي (عند الكاش)
        /// </summary>
        public bool IsOverpaid => CashPaidAmount > Total;
        /// <summary>
        /// Example: Total 50 and CashPaidAmount 70 give CashRemainAmount 0, ChangeDue 20 and
        /// IsOverpaid true; paying exactly 50 leaves both figures at 0.
        /// </summary>
        public bool IsNotOverpaid => !IsOverpaid;
        #endregion

        #region منطق الدفع الموحد (Unified)
        /// <summary>
        /// تحديد حالة الدفع كاملة حسب النوع:
        /// Type 1 (Cash): مقبولة إذا CashPaidAmount >= Total
        /// Type 2: مقبولة دائمًا
        /// Type 3: مقبولة إذا NetworkPaymentConfirmed = true و CashTotalPaid >= Total
        /// Type 4 (Mixed): مقبولة إذا CashTotalPaid >= Total
        /// </summary>
        public bool IsPaymentValid
        {
            get
            {
                // The checks run in this order, so type 2 ignores every amount.
                if (PaymentTypeID == 2)
                    return true; // شبكة: دائمًا مقبولة
                // Type 3 compares CashTotalPaid, not CashPaidAmount, so besides the confirmation
                // the cash and Mada fields must add up to Total.
                if (PaymentTypeID == 3)
                    return NetworkPaymentConfirmed && CashTotalPaid >= Total;
                if (PaymentTypeID == 1)
                    return CashPaidAmount >= Total; // كاش
                // Any other value, including the default 0 of a new bill, falls through to this
                // rule.
                return CashTotalPaid >= Total; // Mixed (4)
            }
        }

        /// <summary>
        /// حقل تأكيد موافقة الشبكة المحلية — لا يُحفظ
        /// </summary>
        private bool _networkPaymentConfirmed;
        public bool NetworkPaymentConfirmed
        {
            get => _networkPaymentConfirmed;
            set
            {
                if (_networkPaymentConfirmed == value) return;
                _networkPaymentConfirmed = value;
                RaisePropertyChanged(nameof(NetworkPaymentConfirmed));
                // IsPaymentValid is re-announced because the type 3 rule reads this flag.
                RaisePropertyChanged(nameof(IsPaymentValid));
            }
        }
        #endregion

        #region اجمالي التاكيد

        private void UpdatePayedAmountAndRest()
        {
            // The previous flag is restored rather than cleared, so a call made inside a sync
            // block leaves that block's flag set until the block resets it.
            bool wasSyncing = _isSyncingPayment;
            _isSyncingPayment = true;
            // With the flag set, the CashTotalPaid setter takes its notify-only branch; without it
            // the sum would be forwarded to PayedCashAmount and overwrite the cash amount.
            CashTotalPaid = Math.Round(_payedCashAmount + _payedMadaAmount, 2);
            _isSyncingPayment = wasSyncing;
        }

        /// <summary>
        /// إعادة توزيع المبالغ تلقائيًا حسب الإجمالي الحالي.
        /// كاش له القيمة → مدى = المتبقي والعكس.
        /// </summary>
        private void RecalculatePaymentSplit()
        {
            // Returns at once while a sync is running, so the split never re-enters itself.
            if (_isSyncingPayment) return;
            _isSyncingPayment = true;
            // Cash takes priority. If both amounts are positive, card is recomputed and cash is
            // kept. Unlike the setters, this applies to any payment type; the result is clamped
            // at zero when the fixed side is above Total.
            if (_payedCashAmount > 0)
            {
                // The backing fields are written directly so the setters' own sync and buffer
                // clearing do not run. The recomputed field's edit buffer is cleared here, and the
                // amount fields are notified by hand.
                _payedMadaAmount = Math.Max(0, Math.Round(Total - _payedCashAmount, 2));
                _payedMadaAmountEditBuffer = null;
                RaisePropertyChanged(nameof(PayedMadaAmount));
                RaisePropertyChanged(nameof(PayedMada_AmountStr));
            }
            else if (_payedMadaAmount > 0)
            {
                // Example: Mada 60 and cash 0 with Total 80 give cash 20; when both are 0 neither
                // branch runs and the pair stays 0.
                _payedCashAmount = Math.Max(0, Math.Round(Total - _payedMadaAmount, 2));
                _payedAmountEditBuffer = null;
                RaisePropertyChanged(nameof(PayedCashAmount));
                RaisePropertyChanged(nameof(Payed_AmountStr));
            }
            // The flag is cleared before the sum is refreshed, and UpdatePayedAmountAndRest sets
            // it again for its own write.
            _isSyncingPayment = false;
            UpdatePayedAmountAndRest();
        }
        #endregion

        #region PayedAmount (double) — backing for PayedAmountStr
        private double _payedAmount;
        /// <summary>
        /// المبلغ المدفوع (double).
        /// عند التحديث يصفّر RemainAmount override ويطرح إشعار للـ UI.
        /// </summary>
        public double PayedAmount
        {
            get => _payedAmount;
            set
            {
                if (_payedAmount == value) return;
                _payedAmount = value;
                _payedAmountStrBuffer = null; // مسح البافر عند التعديل من الكود
                _remainAmountOverride = null; // يرجع RemainAmount للحساب التلقائي
                RaisePropertyChanged(nameof(PayedAmount));
                RaisePropertyChanged(nameof(PayedAmountStr));
                // RemainAmount is announced even when the amount came from an override, since
                // clearing the override can change the value read.
                RaisePropertyChanged(nameof(RemainAmount));
            }
        }
        #endregion

        #region PayedAmountStr (string)
        private string _payedAmountStrBuffer;
        public string PayedAmountStr
        {
            get => _payedAmountStrBuffer ?? (PayedAmount != 0 ? PayedAmount.ToString("0.##") : "");
            set
            {
                if (double.TryParse(value, out double d))
                    PayedAmount = d;

                // Same order as CashPaid_AmountStr: the numeric setter clears the buffer, then the
                // typed text is stored so it reads back unchanged.
                _payedAmountStrBuffer = value;
                RaisePropertyChanged(nameof(PayedAmountStr));
            }
        }
        #endregion

        #region RemainAmount — computed (Total - PayedAmount)
        private double? _remainAmountOverride;
        /// <summary>
        /// المبلغ المتبقي. يُحسب تلقائيًا = الإجمالي - المدفوع.
        /// يمكن تعيينه يدويًا لتجاوز الحساب.
        /// عند تعيينه، يتجاوز الحساب التلقائي. عند تعيين PayedAmount يعود للحساب.
        /// </summary>
        public double RemainAmount
        {
            // Example: Total 80 and PayedAmount 50 give 30, and paying 90 gives 0. An override
            // survives Total changes and the PaymentTypeID reset, which clears it only when
            // PayedAmount was nonzero, because an unchanged PayedAmount returns before touching
            // it.
            get => _remainAmountOverride ?? Math.Max(0, Math.Round(Total - PayedAmount, 2));
            set
            {
                // There is no equality or range check: any value, negative included, is stored and
                // announced every time.
                _remainAmountOverride = value;
                RaisePropertyChanged(nameof(RemainAmount));
            }
        }
        #endregion

        #region Payed_AmountStr / PayedMada_AmountStr (strings) — buffer pattern for POS numpad
        private string _payedAmountEditBuffer;
        /// <summary>
        /// ViewModel property للـ input الكاش. الـ buffer يحفظ النص اللي كتبه المستخدم (مثل "5.3") قبل parsing.
        /// لما الـ binding يقرأ من الـ property، يرجع الـ buffer بدلاً من الـ formatted value.
        /// لما الـ UI ينفذ binding (كتب المستخدم)، يحلل النص لـ double أولاً ثم يحفظ النص الأصلي في الـ buffer.
        /// </summary>
        public string Payed_AmountStr
        {
            get => _payedAmountEditBuffer ?? (PayedCashAmount != 0 ? PayedCashAmount.ToString("0.##") : "");
            set
            {
                if (double.TryParse(value, out double d))
                {
                    // With type 4 this also recomputes PayedMadaAmount and clears its buffer, so
                    // typing "30" with Total 100 makes the Mada box show "70" while this box keeps
                    // "30".
                    PayedCashAmount = d;
                }
                _payedAmountEditBuffer = value;
                RaisePropertyChanged(nameof(Payed_AmountStr));
            }
        }

        private string _payedMadaAmountEditBuffer;
        public string PayedMada_AmountStr
        {
            get => _payedMadaAmountEditBuffer ?? (PayedMadaAmount != 0 ? PayedMadaAmount.ToString("0.##") : "");
            set
            {
                if (double.TryParse(value, out double d))
                {
                    // The mirror runs the other way here: the cash box is refilled with Total
                    // minus the parsed Mada amount.
                    PayedMadaAmount = d;
                }
                _payedMadaAmountEditBuffer = value;
                RaisePropertyChanged(nameof(PayedMada_AmountStr));
            }
        }
        #endregion

        #region old properties (backward compat)
        /// <summary>
        /// An alias with no state of its own; writing it goes through PayedCashAmount with all of
        /// that setter's syncing.
        /// </summary>
        public double CashPayed { get => PayedCashAmount; set => PayedCashAmount = value; }
        private string _discountStr;
        public string DiscountStr
        {
            get => _discountStr;
            set
            {
                // Unchanged text returns here, so neither a change notice nor a message is sent.
                if (_discountStr == value) return;
                _discountStr = value;
                RaisePropertyChanged(nameof(DiscountStr));
                if (!_suppressDiscountMessage)
                {
                    // Sends this bill through MvvmLight's messenger with the token
                    // "BillDiscountTyped", which reaches recipients registered for that message
                    // type and token.
                    MessengerInstance.Send(this, "BillDiscountTyped");
                }
            }
        }

        private bool _suppressDiscountMessage = false;
        /// <summary>
        /// تحديث الخصم نصياً بدون إرسال رسالة (تستخدم عند التحميل من قاعدة البيانات)
        /// </summary>
        public void SetDiscountTextSilently(string value)
        {
            _suppressDiscountMessage = true;
            // The finally block resets the flag even if a change handler throws, so later typed
            // discounts still send their message.
            try { DiscountStr = value; }
            finally { _suppressDiscountMessage = false; }
        }
        #endregion
        #endregion
        public double TotalCoast { get; set; }
        public double TotalProfit { get; set; }
        public double TotalMidCoast { get; set; }
        public double TotalMidProfit { get; set; }
        public long ReturnBillNumber { get; set; }
        public DateTime? ReturnDate { get; set; }
        public double ReturnTotal { get; set; }
        public bool IsFreeQuantity { get; set; }
        public double DiscountingSupplyValue { get; set; }
        public double Arrests { get; set; }
        public double ExtractValue { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public double billdata_firsttotal { get; set; }
        public double billdata_finaltotal { get; set; }
        public double billdata_discount { get; set; }
        public double billdata_finaltotalfterdiscount { get; set; }
        public double billdata_finaltotalbefotax { get; set; }
        public double billdata_tax { get; set; }
        public double billdata_total { get; set; }
        private SellBillDetailDto _selectedDetail;
        public SellBillDetailDto SelectedDetail
        {
            get => _selectedDetail;
            set
            {
                // Reference comparison: assigning the same detail object again raises nothing.
                if (_selectedDetail == value) return;
                _selectedDetail = value;
                RaisePropertyChanged(nameof(SelectedDetail));
            }
        }
        private ObservableCollection<SellBillDetailDto> _sellBillDetailDtos = new ObservableCollection<SellBillDetailDto>();
        public ObservableCollection<SellBillDetailDto> SellBillDetailDtos
        {
            get => _sellBillDetailDtos;
            set
            {
                // Edits inside the collection raise the collection's own events; this notice fires
                // only when a different collection instance is assigned.
                if (_sellBillDetailDtos == value) return;
                _sellBillDetailDtos = value;
                RaisePropertyChanged(nameof(SellBillDetailDtos));
            }
        }
        private double _deliveryRemainAmount;
        public double DeliveryRemainAmount
        {
            get => _deliveryRemainAmount;
            set
            {
                if (_deliveryRemainAmount == value) return;
                _deliveryRemainAmount = value;
                RaisePropertyChanged(nameof(DeliveryRemainAmount));
            }
        }
        private double _deliveryReceivedAmount;
        public double DeliveryReceivedAmount
        {
            get => _deliveryReceivedAmount;
            set
            {
                if (_deliveryReceivedAmount == value) return;
                _deliveryReceivedAmount = value;
                RaisePropertyChanged(nameof(DeliveryReceivedAmount));
                // Also announces DeliveryReceivedAmountStr, whose getter formats this amount when
                // no typed text is buffered.
                RaisePropertyChanged(nameof(DeliveryReceivedAmountStr));
            }
        }
        private string _deliveryReceivedAmountStrBuffer;
        public string DeliveryReceivedAmountStr
        {
            get => _deliveryReceivedAmountStrBuffer ?? (DeliveryReceivedAmount != 0 ? DeliveryReceivedAmount.ToString("0.##") : "");
            set
            {
                if (double.TryParse(value, out double d))
                    DeliveryReceivedAmount = d;

                // The typed text is kept after a successful parse has set the amount, and also
                // when parsing fails and the amount stays as it was.
                _deliveryReceivedAmountStrBuffer = value;
                RaisePropertyChanged(nameof(DeliveryReceivedAmountStr));
            }
        }
        /// <summary>
        /// Starts at 1, while PaymentTypeID starts at 0.
        /// </summary>
        private int _deliveryPaymentTypeID = 1;
        public int DeliveryPaymentTypeID
        {
            get => _deliveryPaymentTypeID;
            set
            {
                if (_deliveryPaymentTypeID == value) return;
                _deliveryPaymentTypeID = value;
                RaisePropertyChanged(nameof(DeliveryPaymentTypeID));
            }
        }
        private string _mealPosition;
        public string MealPosition
        {
            get => _mealPosition;
            set
            {
                if (_mealPosition == value) return;
                _mealPosition = value;
                RaisePropertyChanged(nameof(MealPosition));
            }
        }

        /// <summary>
        /// معرف جلسة الفترة (ShiftSession) التي تمت فيها الفاتورة.
        /// </summary>
        public long? ShiftSessionId { get; set; }

        /// <summary>
        /// اسم التطبيق اللي جت منه الفاتورة.
        /// </summary>
        private string _applicationName;
        public string ApplicationName
        {
            get => _applicationName;
            set
            {
                if (_applicationName == value) return;
                _applicationName = value;
                RaisePropertyChanged(nameof(ApplicationName));
            }
        }

        /// <summary>
        /// رقم الطلب/الأوردر لخدمات التوصيل (Hungerstation / Jahez / Toyou وغيرها)
        /// </summary>
        private string _deliveryOrderNumber;
        public string DeliveryOrderNumber
        {
            get => _deliveryOrderNumber;
            set
            {
                if (_deliveryOrderNumber == value) return;
                _deliveryOrderNumber = value;
                RaisePropertyChanged(nameof(DeliveryOrderNumber));
            }
        }
    }
}
