using System;
using SyteLix.Data.Helpers;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// One row of an item's stock card (table StockMovements): a quantity in or out with the
    /// balance before and after it, or an item event (created, edited, deleted) with no quantity.
    /// RefType, RefId and RefNumber name the document that moved the stock.
    /// </summary>
    public class StockHistoryEntry
    {
        public long Id { get; set; }
        public long ItemId { get; set; }
        public Guid ItemGId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        /// <summary>
        /// Stored as its number; 0 (history start) and 3 (manual adjust) are read by raw SQL
        /// </summary>
        public StockMoveType MoveType { get; set; }
        public DateTime MoveDate { get; set; }
        public double QtyIn { get; set; }
        public double QtyOut { get; set; }
        public double BalanceBefore { get; set; }
        public double BalanceAfter { get; set; }
        public double UnitPrice { get; set; }
        /// <summary>
        /// SellBill, ReturnSellBill, BuyBill or StockItem
        /// </summary>
        public string RefType { get; set; }
        public long RefId { get; set; }
        public long RefNumber { get; set; }
        public string Notes { get; set; }
        public string CreatedBy { get; set; }
    }
}
