/*
 * Holds totals for one shift, split by payment type, and the Net properties subtract returns from
 * sales each time they are read.
 */
namespace SyteLix.Data.Dto
{
    public class ShiftSummaryDto
    {
        // === إجماليات ===
        public int TotalCount { get; set; }
        public double TotalAmount { get; set; }   // الإجمالي الخام (قبل خصم المرتجع)

        // === فواتير موجبة حسب النوع ===
        public double CashAmount { get; set; } // 1
        public double MadaAmount { get; set; } // 2
        public double AjelAmount { get; set; } // 10
        public double CashMadaAmount { get; set; } // 11
        public double OtherAmount { get; set; } // أي نوع خارج 1،2،10،11

        // === مرتجعات إجمالي ===
        public double ReturnsAmount { get; set; }
        /// <summary>
        /// Counts are integers, while amounts are doubles.
        /// </summary>
        public int ReturnsCount { get; set; }

        // === مرتجعات حسب النوع ===
        public double CashReturnsAmount { get; set; }
        public int CashReturnsCount { get; set; }
        public double MadaReturnsAmount { get; set; }
        public int MadaReturnsCount { get; set; }
        public double AjelReturnsAmount { get; set; }
        public int AjelReturnsCount { get; set; }

        // === صافي حسب النوع ===
        public double NetSales => TotalAmount - ReturnsAmount;
        /// <summary>
        /// Net values are computed on every read and never stored. For example, TotalAmount 1000
        /// and ReturnsAmount 150 give NetSales 850. Only cash, Mada and Ajel have return fields, so
        /// CashMadaAmount and OtherAmount have no net figure, and the three nets below need not add
        /// up to NetSales.
        /// </summary>
        public double NetCash => CashAmount - CashReturnsAmount;
        public double NetMada => MadaAmount - MadaReturnsAmount;
        public double NetAjel => AjelAmount - AjelReturnsAmount;
    }
}
