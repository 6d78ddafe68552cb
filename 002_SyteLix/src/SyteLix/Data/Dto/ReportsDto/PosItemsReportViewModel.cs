/*
 * Describes one row per return bill line in the paged return-items report, carrying bill, customer
 * and employee names with the line's price, discount and totals.
 */
using System;

namespace SyteLix.Data.Dto.ReportsDto
{
    // ═══════════════════════════════════════════════════════════
    // منتج بيع POS
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// ملخص مبيعات منتج واحد
    /// </summary>
    public class PosItemsReportViewModel
    {
        /// <summary>
        /// GetPosReturnItemBillDetailsAsync fills this with the return detail line's Id.
        /// </summary>
        public long Id { get; set; }          // SellBillDetails.Id
        public long ReturnSellBillId { get; set; }  // RetSellBillId
        public string BillSerial { get; set; } = null!;
        public string ClientName { get; set; } = null!;
        public string EmployeeName { get; set; } = null!;
        public string ItemName { get; set; } = null!;
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }      // ItemPrice
        /// <summary>
        /// Per-unit discount; DiscountTotal is this times quantity, rounded to two places.
        /// </summary>
        public decimal DiscountAmount { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal BeforeDiscount { get; set; }
        public decimal AfterDiscount { get; set; }
        /// <summary>
        /// The whole bill's tax, the same value on every line of one bill.
        /// </summary>
        public decimal Vat { get; set; }
        public DateTime BillDate { get; set; }
        /// <summary>
        /// Defaults to true, and the return report leaves it at that default.
        /// </summary>
        public bool IsReturn { get; set; } = true;
    }

}
