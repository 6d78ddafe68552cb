/*
 * Plain data holders for cashier-level POS reports: per-cashier sales, cashier return totals,
 * collection rows and a daily sales summary, with no logic beyond one derived property.
 */
namespace SyteLix.Data.Dto.ReportsDto
{
    // ═══════════════════════════════════════════════════════════
    // كاشير
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// ملخص مبيعات كاشير واحد
    /// </summary>
    public class PosCashierSalesDto
    {
        public long EmpId { get; set; }
        public string CashierName { get; set; } = null!;
        public int BillCount { get; set; }
        /// <summary>
        /// Sum of bill Total for the cashier over the window, as filled by
        /// GetPosSalesByCashierAsync.
        /// </summary>
        public double Total { get; set; }
        public double Discount { get; set; }
        public double Tax { get; set; }
        public double CashAmount { get; set; }
        public double MadaAmount { get; set; }
        /// <summary>
        /// Returns Total unchanged, with no discount or tax subtracted.
        /// </summary>
        public double NetSales => Total;
    }

    /// <summary>
    /// ملخص مرتجعات كاشير
    /// </summary>
    public class PosReturnBillSummaryDto
    {
        public string CashierName { get; set; } = null!;
        public int BillsCount { get; set; }
        public double TotalAmount { get; set; }
    }

    /// <summary>
    /// صف واحد في تقرير إيرادات التحصيل
    /// </summary>
    public class PosCollectionsDto
    {
        public int DayNumber { get; set; }
        public string EmpName { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string PayType { get; set; } = null!;
        public string BankName { get; set; } = null!;
        public string FromShift { get; set; } = null!;
        public string ToShift { get; set; } = null!;
        public double Amount { get; set; }
    }

    /// <summary>
    /// إجمالي مبيعات اليوم
    /// </summary>
    public class PosDailySummaryDto
    {
        public int BillCount { get; set; }
        public double Total { get; set; }
        public double Discount { get; set; }
        public double Tax { get; set; }
        public double CashAmount { get; set; }
        public double MadaAmount { get; set; }
        public double AmountDue { get; set; }
        /// <summary>
        /// Nullable, so a count that was not set stays apart from zero.
        /// </summary>
        public int? CustomersCount { get; set; }
    }
}
