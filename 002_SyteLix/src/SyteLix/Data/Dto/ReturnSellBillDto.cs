/*
 * Header of a sales return bill: source and return bill numbers, customer and employee, totals,
 * and the collection of return lines. CustomerName, EmpName, the four totals and Details raise
 * change notifications when their value changes; the rest are plain auto-properties. The totals
 * are only stored here, and nothing in this class computes them from Details.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;

namespace SyteLix.Data.Dto
{
    public class ReturnSellBillDto : ObservableObject
    {
        private double _totalBeforTax;   // ← مخفي من الشاشة — pt-priceNoTax
        private double _tax;             // ← مخفي من الشاشة — pt-priceTax
        private double _discount;

        private double _total;
        private string _customerName = "";
        private string _empName = "";

        // ── فواتير ──
        public long Id { get; set; }
        public long SellBillId { get; set; }
        public long BillNumber { get; set; }
        public long ReturnBillNumber { get; set; }

        public long CustomerId { get; set; }
        public string CustomerName
        {
            get => _customerName;
            set { if (_customerName == value) return; _customerName = value; RaisePropertyChanged(nameof(CustomerName)); }
        }
        public string CustomerPhone { get; set; } = "";

        public string Notes { get; set; }
        public string PayMethodId { get; set; }

        /// <summary>
        /// Defaults to the local clock at the moment the object is constructed, not to the time the
        /// bill is saved.
        /// </summary>
        public DateTime BillDate { get; set; } = DateTime.Now;

        public long BranchId { get; set; }       // ← مخفي من الشاشة
        public string BranchName { get; set; } = ""; // ← مخفي من الشاشة

        public long StoreId { get; set; }        // ← مخفي من الشاشة
        public string StoreName { get; set; } = "";   // ← مخفي من الشاشة

        public long EmpId { get; set; }
        public string EmpName
        {
            get => _empName;
            set { if (_empName == value) return; _empName = value; RaisePropertyChanged(nameof(EmpName)); }
        }

        public bool IsClosed { get; set; }

        // ← الكل مخفي من الشاشة — تتحسب تلقائياً عند التحميل
        public double TotalBeforTax
        {
            // The totals compare with exact ==, so only a different double raises a notification.
            // A recomputed total that equals the old one stays silent.
            get => _totalBeforTax;
            set { if (_totalBeforTax == value) return; _totalBeforTax = value; RaisePropertyChanged(nameof(TotalBeforTax)); }
        }

        public double Tax
        {
            get => _tax;
            set { if (_tax == value) return; _tax = value; RaisePropertyChanged(nameof(Tax)); }
        }

        public double Discount
        {
            get => _discount;
            set { if (_discount == value) return; _discount = value; RaisePropertyChanged(nameof(Discount)); }
        }

        public double Total
        {
            get => _total;
            set { if (_total == value) return; _total = value; RaisePropertyChanged(nameof(Total)); }
        }

        // ← مخفي من الشاشة — pt-payMethodAr
        public string PayMethodAr { get; set; } = "مرتجع مبيعات";

        /// <summary>
        /// Nullable, so a return can exist without a shift session.
        /// </summary>
        public long? ShiftSessionId { get; set; }

        /// <summary>
        /// Replacing the whole collection raises Details. Adding or removing lines raises only the
        /// collection's own CollectionChanged event, not Details.
        /// </summary>
        public ObservableCollection<ReturnSellBillDetailDto> Details
        {
            get => _details;
            set { if (_details == value) return; _details = value; RaisePropertyChanged(nameof(Details)); }
        }
        /// <summary>
        /// Starts as an empty collection, so a new bill can take lines without a null check. The
        /// setter still accepts null.
        /// </summary>
        private ObservableCollection<ReturnSellBillDetailDto> _details = new();

        // UI
        public ReturnSellBillDetailDto SelectedDetail { get; set; }
    }
}
