/*
 * Carries dashboard figures: today's sales total and bill count, plus item, customer and low-stock
 * counts.
 */
namespace SyteLix.Data.Dto
{
    public class DashboardStatsDto
    {
        public double TodaySalesTotal { get; set; }
        public int TodayBillsCount { get; set; }
        public int ItemsCount { get; set; }
        public int CustomersCount { get; set; }
        public int LowStockCount { get; set; }
    }
}
