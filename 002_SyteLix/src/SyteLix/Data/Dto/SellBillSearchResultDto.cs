/*
 * Holds one row of a sell-bill search: bill number and date, customer name and phone, state name
 * and total.
 */
using System;

namespace SyteLix.Data.Dto
{
    /// <summary>
    /// نتيجة عملية البحث في فواتير البيع
    /// </summary>
    public class SellBillSearchResultDto
    {
        public long Id { get; set; }
        public long BillNumber { get; set; }
        public DateTime BillDate { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string BillStateName { get; set; }
        public double Total { get; set; }
    }
}
