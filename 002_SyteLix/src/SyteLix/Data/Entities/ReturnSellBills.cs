using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace SyteLix.Data.Entities
{
    public class ReturnSellBills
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
        /// Linked sell bill Id
        /// </summary>
        public long SellBillId { get; set; }
        /// <summary>
        /// Return bill serial number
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
        /// Return bill date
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
        /// Total return amount
        /// </summary>
        public double Total { get; set; }
        /// <summary>
        /// Payment status (0-Unpaid, 1-Paid)
        /// </summary>
        public bool IsPayed { get; set; }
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
        /// Payment method 1
        /// </summary>
        public string PayMethodId { get; set; }
        /// <summary>
        /// Payment method 2
        /// </summary>
        public string PayMethodId2 { get; set; }
        /// <summary>
        /// Total coast
        /// </summary>
        public double TotalCoast { get; set; }
        /// <summary>
        /// Total profit
        /// </summary>
        public double TotalProfit { get; set; }
        /// <summary>
        /// Total return sell no tax
        /// </summary>
        public double TotalReturnSellNoTax { get; set; }
        /// <summary>
        /// Employee Id
        /// </summary>
        public long EmpId { get; set; }
        /// <summary>
        /// Name of the employee
        /// </summary>
        public string EmpName { get; set; }
        /// <summary>
        /// Bill gold weight
        /// </summary>
        public double BillGoldWight { get; set; }
        /// <summary>
        /// Bill type
        /// </summary>
        public int? BillType { get; set; }
        /// <summary>
        /// Bill type name
        /// </summary>
        public string BillTypeName { get; set; }
        /// <summary>
        /// Payment method in Arabic
        /// </summary>
        public string PayMethodAr { get; set; }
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
        /// Application ID
        /// </summary>
        public int AppID { get; set; }
        /// <summary>
        /// Return bill GUID
        /// </summary>
        public Guid ReturnSellBillGId { get; set; }
        /// <summary>
        /// Free quantity flag
        /// </summary>
        public bool IsFreeQuantity { get; set; }
        /// <summary>
        /// Synchronization date
        /// </summary>
        public DateTime? SyncDate { get; set; }
        /// <summary>
        /// Sync status flag
        /// </summary>
        public bool IsSync { get; set; }
        /// <summary>
        /// Return bill serial number
        /// </summary>
        public long ReturnBillNumber { get; set; }
        /// <summary>
        /// Closed flag (0-Open, 1-Closed)
        /// </summary>
        public bool IsClosed { get; set; }
        /// <summary>
        /// ربط الفاتورة بجلسة الشفت
        /// </summary>
        public long? ShiftSessionId { get; set; }

        /// <summary>
        /// Navigation property for details
        /// </summary>
        [ForeignKey(nameof(ReturnSellBillDetails.ReturnSellBillId))]
        public virtual ICollection<ReturnSellBillDetails> Details { get; set; }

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
        /// سبب الإرجاع
        /// </summary>
        public string ReturnReason { get; set; }

        #endregion
    }
}
