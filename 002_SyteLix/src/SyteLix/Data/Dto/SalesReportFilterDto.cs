/*
 * Filter for a sales widget: a date range and a cashier id held as text.
 */
using System;

namespace SyteLix.Data.Dto
{
    namespace SyteLix.Data.Dto.Reports
    {
        // ═══════════════════════════════════════════════════════════
        // دخول
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// فلتر الودجت — حسب الكاشير والتاريخ
        /// </summary>
        public class SalesWidgetFilterDto
        {
            public DateTime FromDate { get; set; }
            public DateTime ToDate { get; set; }
            public string CashierId { get; set; } = null!;
        }
    }
}
