using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Header row of a sale. The two lists declared at the end are NotMapped, so EF Core never
    /// loads or saves the bill's lines through this entity; they start as empty lists and must be
    /// filled by hand. Qrimg is also NotMapped, so whatever it holds is lost whenever the bill is
    /// read back from the database. The payment fields are independent of each other: nothing in
    /// this class keeps Total, PayedAmount, RemainAmount, CashPayed and Madapayed consistent, so
    /// code that writes one of them has to update the others itself. A paid-in-full example would
    /// be Total 115 split as CashPayed 100 plus Madapayed 15, with RemainAmount 0, but only if the
    /// calling code enforces it. HasReturn defaults to false and ReturnBillNumber defaults to 0, so
    /// a bill that has never had a return reads as having none. The audit dates are non-nullable
    /// and hold DateTime.MinValue until set. CountPrint starts at 0 and only changes when code
    /// outside this type increments it.
    /// </summary>
    public class SellBill
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Soft Delete flag
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Record create date
        /// </summary>
        public DateTime AddDate { get; set; }
        /// <summary>
        /// Record created by user
        /// </summary>
        public string AddedBy { get; set; }
        /// <summary>
        /// Last modification date
        /// </summary>
        public DateTime ModifyDate { get; set; }
        /// <summary>
        /// Last modified by user
        /// </summary>
        public string ModifiedBy { get; set; }
        /// <summary>
        /// Deletion date
        /// </summary>
        public DateTime DeleteDate { get; set; }
        /// <summary>
        /// Deleted by user
        /// </summary>
        public string DeletedBy { get; set; }
        /// <summary>
        /// Bill serial number
        /// </summary>
        public long BillNumber { get; set; }
        /// <summary>
        /// Customer Id
        /// </summary>
        public long? CustomerId { get; set; }
        /// <summary>
        /// Customer name
        /// </summary>
        public string CustomerName { get; set; }
        /// <summary>
        /// Customer phone number
        /// </summary>
        public string CustomerPhone { get; set; }
        /// <summary>
        /// Payment method
        /// </summary>
        public string PayMethod { get; set; }
        /// <summary>
        /// Bill date
        /// </summary>
        public DateTime BillDate { get; set; }
        /// <summary>
        /// Total before tax
        /// </summary>
        public double TotalBeforTax { get; set; }
        /// <summary>
        /// Tax amount
        /// </summary>
        public double Tax { get; set; }
        /// <summary>
        /// Discount amount
        /// </summary>
        public double Discount { get; set; }
        /// <summary>
        /// Total amount after tax and discount
        /// </summary>
        public double Total { get; set; }
        /// <summary>
        /// Payment status (0-Unpaid, 1-Paid)
        /// </summary>
        public bool IsPayed { get; set; }
        /// <summary>
        /// Paid amount
        /// </summary>
        public double PayedAmount { get; set; }
        /// <summary>
        /// Store Id
        /// </summary>
        public long StoreId { get; set; }
        /// <summary>
        /// Branch Id
        /// </summary>
        public long BranchId { get; set; }
        /// <summary>
        /// Store name
        /// </summary>
        public string StoreName { get; set; }
        /// <summary>
        /// Branch name
        /// </summary>
        public string BranchName { get; set; }
        /// <summary>
        /// Queue done flag (0-Not Done, 1-Done)
        /// </summary>
        public bool IsQueedDone { get; set; }
        /// <summary>
        /// Queue serial number
        /// </summary>
        public long? QueedNumber { get; set; }
        /// <summary>
        /// Queue date
        /// </summary>
        public DateTime? QueedDate { get; set; }
        /// <summary>
        /// Transaction year
        /// </summary>
        public int Year { get; set; }
        /// <summary>
        /// Application Id
        /// </summary>
        public int? AppID { get; set; }
        /// <summary>
        /// Bill type
        /// </summary>
        public int? BillType { get; set; }
        /// <summary>
        /// Statement for sales
        /// </summary>
        public string Statement { get; set; }
        /// <summary>
        /// Total coast
        /// </summary>
        public double TotalCoast { get; set; }
        /// <summary>
        /// Total profit
        /// </summary>
        public double TotalProfit { get; set; }
        /// <summary>
        /// Total sell without tax
        /// </summary>
        public double TotalSellNoTax { get; set; }
        /// <summary>
        /// Remaining amount to be paid
        /// </summary>
        public double RemainAmount { get; set; }
        /// <summary>
        /// Employee Id
        /// </summary>
        public long EmpId { get; set; }
        /// <summary>
        /// Name of the employee
        /// </summary>
        public string EmpName { get; set; }
        /// <summary>
        /// Total insurance amount
        /// </summary>
        public double InsuranceTotal { get; set; }

        /// <summary>
        /// Name of the cooking type
        /// </summary>
        public string KookingTypeName { get; set; }
        /// <summary>
        /// Name of the meal 
        /// </summary>
        public string MealName { get; set; }
        /// <summary>
        /// Delivery date
        /// </summary>
        public DateTime? ReciveDate { get; set; }
        /// <summary>
        /// Meal position
        /// </summary>
        public string MealPositon { get; set; }
        /// <summary>
        /// Bill type name
        /// </summary>
        public string BillTypeName { get; set; }
        /// <summary>
        /// Maintenance status
        /// </summary>
        public string MaintenanceStatus { get; set; }
        /// <summary>
        /// Last notification date
        /// </summary>
        public DateTime? LastNotifDate { get; set; }
        /// <summary>
        /// Reference Bill Id for multiple bills scenario
        /// </summary>
        public string ReferenceBillId { get; set; }
        /// <summary>
        /// Closed flag (0-Open, 1-Closed)
        /// </summary>
        public bool IsClosed { get; set; }
        /// <summary>
        /// Average tax percentage
        /// </summary>
        public double TaxAvg { get; set; }
        /// <summary>
        /// Total after discount
        /// </summary>
        public double totalAfterDiscount { get; set; }
        /// <summary>
        /// Application name
        /// </summary>
        public string ApplicationName { get; set; }
        /// <summary>
        /// Sync status flag
        /// </summary>
        public bool IsSync { get; set; }
        /// <summary>
        /// Synchronization date
        /// </summary>
        public DateTime? SyncDate { get; set; }
        /// <summary>
        /// Commission amount for employee
        /// </summary>
        public double CommisAmountEmp { get; set; }
        /// <summary>
        /// Bill gold weight
        /// </summary>
        public double BillGoldWight { get; set; }
        /// <summary>
        /// Payment method in Arabic
        /// </summary>
        public string PayMethodAr { get; set; }
        /// <summary>
        /// Free quantity flag
        /// </summary>
        public bool IsFreeQuantity { get; set; }
        /// <summary>
        /// Public UUID between Systems
        /// </summary>
        public Guid GId { get; set; }
        /// <summary>
        /// Box/Safe Id
        /// </summary>
        public long? BoxId { get; set; }
        /// <summary>
        /// Bank Id
        /// </summary>
        public long? BankId { get; set; }
        /// <summary>
        /// Check number
        /// </summary>
        public string CheckNo { get; set; }
        /// <summary>
        /// Due date
        /// </summary>
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Account name
        /// </summary>
        public string AccountName { get; set; }
        /// <summary>
        /// Cost center Id
        /// </summary>
        public int? CostCenterId { get; set; }
        /// <summary>
        /// Attachment file name
        /// </summary>
        public string AttachName { get; set; }
        /// <summary>
        /// Attachment file content
        /// </summary>
        public string Attachfile { get; set; }
        /// <summary>
        /// Currency name
        /// </summary>
        public string CurrencyName { get; set; }
        /// <summary>
        /// Total material
        /// </summary>
        public double TotalMatirial { get; set; }
        /// <summary>
        /// Total minute of material
        /// </summary>
        public double TotalMinuteMatirial { get; set; }
        /// <summary>
        /// End date of publisher and copyright rights
        /// </summary>
        public DateTime? EndcopyrightDate { get; set; }
        /// <summary>
        /// Start date of publisher and copyright rights
        /// </summary>
        public DateTime? StartcopyrightDate { get; set; }
        /// <summary>
        /// Cash payment amount
        /// </summary>
        public double CashPayed { get; set; }
        /// <summary>
        /// MADA payment amount
        /// </summary>
        public double Madapayed { get; set; }
        /// <summary>
        /// Tax included in bill flag
        /// </summary>
        public bool isTaxInBill { get; set; }
        /// <summary>
        /// Payment type Id
        /// </summary>
        public int? PaymentTypeID { get; set; }
        /// <summary>
        /// Bill has return flag
        /// </summary>
        public bool HasReturn { get; set; } = false;
        /// <summary>
        /// Return bill serial number
        /// </summary>
        public long ReturnBillNumber { get; set; }
        /// <summary>
        /// Return date
        /// </summary>
        public DateTime? ReturnDate { get; set; }
        /// <summary>
        /// Return total amount
        /// </summary>
        public double ReturnTotal { get; set; }
        /// <summary>
        /// Bill order number
        /// </summary>
        public int OrderNo { get; set; }
        /// <summary>
        /// Bill suspended flag
        /// </summary>
        public bool IsSusbend { get; set; }
        /// <summary>
        /// Customer VAT/Fiscal number
        /// </summary>
        public string CustomerVatNo { get; set; }
        /// <summary>
        /// QR code image
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string Qrimg { get; set; }
        /// <summary>
        /// Delivery remaining amount
        /// </summary>
        public double Deliveryremainamount { get; set; }
        /// <summary>
        /// Bill state Id
        /// </summary>
        public string BillStateId { get; set; }
        /// <summary>
        /// Bill state name
        /// </summary>
        public string BillStateName { get; set; }
        /// <summary>
        /// Delivery date
        /// </summary>
        public DateTime? DeliveryDate { get; set; }

        /// <summary>
        /// ربط الفاتورة بجلسة الشفت
        /// </summary>
        public long? ShiftSessionId { get; set; }

        #region حقول التكامل مع منصة فاتورة رقمي (الفترة الرابعة)

        /// <summary>
        /// هل تم الإرسال إلى منصة فاتورة الرقمي؟
        /// </summary>
        public bool ZTisSend { get; set; } = false;

        /// <summary>
        /// نتيجة API فاتورة الرقمي (JSON)
        /// </summary>
        public string ZTResult { get; set; }

        /// <summary>
        /// معرّف الفاتورة (UUID) المُرسل إلى منصة فاتورة
        /// </summary>
        public string ZTUUID { get; set; }

        /// <summary>
        /// التجزئة (Hash) المُولَّدة لفهرسة الفاتورة في منصة فاتورة
        /// </summary>
        public string ZTinvoiceHash { get; set; }

        /// <summary>
        /// رمز QR المُولَّد من منصة فاتورة
        /// </summary>
        public string ZTQr { get; set; }

        /// <summary>
        /// تاريخ الإرسال لمنصة فاتورة
        /// </summary>
        public DateTime? ZTisSendDate { get; set; }

        #endregion

        #region Additional Parameters

        /// <summary>
        /// Count print
        /// </summary>
        public int CountPrint { get; set; }   // default 0

        /// <summary>
        /// Discount
        /// </summary>
        public string DefaultDiscount { get; set; }

        #endregion

        /// <summary>
        /// Temporary list for Sell Invoice Items
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<DAL.SellBillDetails> SellBillDetails { get; set; } = new List<DAL.SellBillDetails>();

        /// <summary>
        /// Second NotMapped line list alongside SellBillDetails. The two lists are separate
        /// instances, so adding a line to one does not add it to the other, and EF Core persists
        /// neither of them.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<DAL.SellBillDetails> Details { get; set; } = new List<DAL.SellBillDetails>();

    }
}
