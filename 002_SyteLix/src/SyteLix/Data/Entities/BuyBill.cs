using System;
using System.Collections.Generic;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Header row of a purchase bill; its lines are Details (BuyBillDetail.BuyBillId). The pay
    /// method is stored as its English code (PayMethods name) with the Arabic label beside it.
    /// A suspended bill is saved and numbered but moves no stock. IsSync marks a bill uploaded to
    /// the head office.
    /// </summary>
    public class BuyBill
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Public UUID between Systems
        /// </summary>
        public Guid GId { get; set; }
        public long BillNumber { get; set; }
        public DateTime BillDate { get; set; }
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string SupplierPhone { get; set; }
        /// <summary>
        /// The supplier's own number of this bill
        /// </summary>
        public string SupplierBillNo { get; set; }
        public string BuyOrderNumber { get; set; }
        public DateTime? DueDate { get; set; }
        public long EmpId { get; set; }
        public string EmpName { get; set; }
        public long BranchId { get; set; }
        public string BranchName { get; set; }
        public long StoreId { get; set; }
        /// <summary>
        /// Payment method code (English)
        /// </summary>
        public string PayMethodId { get; set; }
        public string PayMethodAr { get; set; }
        public double PayedAmount { get; set; }
        public double RemainAmount { get; set; }
        public bool IsPayed { get; set; }
        public double TotalBeforTax { get; set; }
        public double Tax { get; set; }
        public double Discount { get; set; }
        public double Total { get; set; }
        public string Statement { get; set; }
        public bool IsSusbend { get; set; }
        public bool IsSync { get; set; }
        public List<BuyBillDetail> Details { get; set; } = new List<BuyBillDetail>();
    }
}
