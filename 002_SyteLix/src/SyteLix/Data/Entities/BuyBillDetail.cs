using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// One line of a purchase bill. Prices are per unit; Tax, Discount and SubTotal are line
    /// totals. The Guid fields link the line to its bill and item on the head-office copy.
    /// </summary>
    public class BuyBillDetail
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        public long BuyBillId { get; set; }
        public Guid GId { get; set; }
        public Guid BuyBillGId { get; set; }
        public long ItemId { get; set; }
        public Guid GItemId { get; set; }
        public string ItemName { get; set; }
        public string Barcode { get; set; }
        public double Quantity { get; set; }
        public double BuyPriceNoTax { get; set; }
        public double BuyPriceWithTax { get; set; }
        public double Tax { get; set; }
        public double Discount { get; set; }
        public double SubTotal { get; set; }
        public bool IsBuyTaxIncluded { get; set; }
        public bool IsBuyTaxApplied { get; set; }
        /// <summary>
        /// The item's average and last buy price when the line was entered
        /// </summary>
        public double AvgBuyPrice { get; set; }
        public double LastBuyPrice { get; set; }
        public string Notes { get; set; }
    }
}
