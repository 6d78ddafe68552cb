using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Cashier shift record. A new instance gets a fresh GId, opens with Status set to "Open" and
    /// stamps AddDate with local time from DateTime.Now, so timestamps follow the machine's clock
    /// and time zone. ActualClosingCash and CashDifference are nullable and stay null until the
    /// shift is counted and closed. The summary for CashDifference describes it as actual minus
    /// expected; for example, expected 500 with actual 480 gives -20. This class does not compute
    /// that value, so the caller must set it. The sales and return totals are plain stored numbers
    /// and are not recalculated from the bills here. Unlike the bill entities, ModifyDate is
    /// nullable on this type, so an unmodified shift holds null rather than DateTime.MinValue.
    /// </summary>
    public class ShiftSessions
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Public UUID between Systems
        /// </summary>
        public Guid GId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Branch Id
        /// </summary>
        public long BranchId { get; set; }

        /// <summary>
        /// Branch name
        /// </summary>
        public string BranchName { get; set; }

        /// <summary>
        /// Store Id
        /// </summary>
        public long? StoreId { get; set; }

        /// <summary>
        /// Store name
        /// </summary>
        public string StoreName { get; set; }

        /// <summary>
        /// Employee Id (Cashier)
        /// </summary>
        public long EmpId { get; set; }

        /// <summary>
        /// Employee name
        /// </summary>
        public string EmpName { get; set; }

        /// <summary>
        /// Shift open date
        /// </summary>
        public DateTime OpenDate { get; set; }

        /// <summary>
        /// Shift close date
        /// </summary>
        public DateTime? CloseDate { get; set; }

        /// <summary>
        /// Opening cash
        /// </summary>
        public double OpeningCash { get; set; }

        /// <summary>
        /// Expected closing cash
        /// </summary>
        public double ExpectedClosingCash { get; set; }

        /// <summary>
        /// Actual closing cash
        /// </summary>
        public double? ActualClosingCash { get; set; }

        /// <summary>
        /// Cash difference = ActualClosingCash - ExpectedClosingCash
        /// </summary>
        public double? CashDifference { get; set; }

        /// <summary>
        /// Total sales count in this shift
        /// </summary>
        public int TotalSalesCount { get; set; }

        /// <summary>
        /// Total sales amount in this shift
        /// </summary>
        public double TotalSalesAmount { get; set; }

        /// <summary>
        /// Total cash sales
        /// </summary>
        public double TotalCashSales { get; set; }

        /// <summary>
        /// Total MADA sales
        /// </summary>
        public double TotalMadaSales { get; set; }

        /// <summary>
        /// Total Ajel sales
        /// </summary>
        public double TotalAjelSales { get; set; }

        /// <summary>
        /// Total returns
        /// </summary>
        public double TotalReturns { get; set; }

        /// <summary>
        /// Notes
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Status: Open / Closed
        /// </summary>
        public string Status { get; set; } = "Open";

        /// <summary>
        /// Soft Delete flag
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Record create date
        /// </summary>
        public DateTime AddDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Record created by user
        /// </summary>
        public string AddedBy { get; set; }

        /// <summary>
        /// Last modification date
        /// </summary>
        public DateTime? ModifyDate { get; set; }

        /// <summary>
        /// Last modified by user
        /// </summary>
        public string ModifiedBy { get; set; }
    }
}
