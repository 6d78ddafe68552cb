/*
 * Holds the data shapes the sales repository fills for return summaries, per-employee return lines
 * and the daily or range dashboard. PosEmployeeReturnSummaryDto and EmployeeSalesDetailDto are
 * built from return bills. The nested Reports namespace holds the dashboard groups and payment
 * breakdowns that DashboardSummaryDto bundles together.
 */
using SyteLix.Data.Dto.ReportsDto.SyteLix.Data.Dto.Reports;
using System.Collections.Generic;

namespace SyteLix.Data.Dto.ReportsDto
{
    // ═══════════════════════════════════════════════════════════
    // موظف بيع POS
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// ملخص أداء موظف واحد
    /// </summary>
    public class PosEmployeeReturnSummaryDto
    {
        public long EmpId { get; set; }
        public string EmployeeName { get; set; } = null!;
        /// <summary>
        /// GetPosReturnBillsAsync sets neither PhotoPath nor Attendance, so both stay null from
        /// that method.
        /// </summary>
        public string? PhotoPath { get; set; }
        public int BillsCount { get; set; }
        /// <summary>
        /// Sum of line quantities across the employee's return lines, not a count of lines.
        /// </summary>
        public decimal ItemsCount { get; set; }
        public decimal Total { get; set; }
        public PosAvailabilitySummaryDto? Attendance { get; set; }
    }

    /// <summary>
    /// تفاصيل موظف مع قائمة الأصناف
    /// </summary>
    public class EmployeeSalesDetailDto
    {
        public string EmployeeName { get; set; }
        /// <summary>
        /// Starts as an empty list, so Items is never null for a freshly built object.
        /// </summary>
        public List<EmployeeSalesItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// حضور الموظف خلال الفترة؛ لا يملؤه أي تقرير بعد.
    /// </summary>
    public class PosAvailabilitySummaryDto
    {
    }

    /// <summary>
    /// سطر صنف واحد في تفاصيل موظف
    /// </summary>
    public class EmployeeSalesItemDto
    {
        public string ItemName { get; set; } = null!;
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Total { get; set; }
        public decimal DiscountAmount { get; set; }
        public int BillId { get; set; }
        public DateTime BillDate { get; set; }
    }

    namespace SyteLix.Data.Dto.Reports
    {
        /// <summary>
        /// مبيعات مجموعة واحدة (كاشير أو موظف) في لوحة اليوم
        /// </summary>
        public class SalesCategoryGroupDto
        {
            public string GroupName { get; set; } = null!;
            public int SalesCount { get; set; }
            /// <summary>
            /// Sum of bill Total values in the group.
            /// </summary>
            public double Amount { get; set; }
        }

        public class PaymentTypeAmountsDto
        {
            public double Cash { get; set; }
            public double MadaNetwork { get; set; }
            public double Visa { get; set; }
            public double BankTransfer { get; set; }
            public double Wallet { get; set; }
            public double Other { get; set; }
            public double Credit { get; set; }
            /// <summary>
            /// Sums all seven amounts. The dashboards fill only Cash and MadaNetwork, so there
            /// Total equals those two added together.
            /// </summary>
            public double Total => Cash + MadaNetwork + Visa + BankTransfer + Wallet + Other + Credit;
        }

        public class PaymentTypeCountsDto
        {
            public int Cash { get; set; }
            public int MadaNetwork { get; set; }
            public int Visa { get; set; }
            public int BankTransfer { get; set; }
            public int Wallet { get; set; }
            public int Other { get; set; }
            public int Credit { get; set; }
            /// <summary>
            /// One bill can count under several methods, so this Total counts payment uses rather
            /// than bills.
            /// </summary>
            public int Total => Cash + MadaNetwork + Visa + BankTransfer + Wallet + Other + Credit;
        }

        public class DashboardSummaryDto
        {
            public List<SalesCategoryGroupDto> ByCashier { get; set; } = new();
            public List<SalesCategoryGroupDto> ByEmployee { get; set; } = new();
            public PaymentTypeAmountsDto PaymentAmounts { get; set; } = new();
            public PaymentTypeCountsDto PaymentCounts { get; set; } = new();
        }
    }
}
