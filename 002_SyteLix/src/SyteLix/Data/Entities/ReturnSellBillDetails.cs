using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// One returned line inside a sales return. It carries both Quantity and ReturnQuantity, both
    /// as double so fractional amounts such as weighted items are allowed; the code sets no rule
    /// between the two, so anything that reads them must decide which one it trusts.
    /// ReturnSellBillId is the foreign key used by ReturnSellBills.Details, so it must match the
    /// parent row's Id for the line to load with its header. ReturnSellBillGId and GItemId repeat
    /// those links as GUIDs for matching across systems. Price, tax, discount, cost and profit
    /// fields default to zero, which means a line saved without them counts as zero in any totals
    /// instead of failing. As on the header, the audit dates are non-nullable and hold
    /// DateTime.MinValue until they are set.
    /// </summary>
    public class ReturnSellBillDetails
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Soft Delete flag
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Record create date
        /// </summary>
        public DateTime AddDate { get; set; }
        /// <summary>
        /// Record created by user
        /// </summary>
        public string AddedBy { get; set; }
        /// <summary>
        /// Last modification date
        /// </summary>
        public DateTime ModifyDate { get; set; }
        /// <summary>
        /// Last modified by user
        /// </summary>
        public string ModifiedBy { get; set; }
        /// <summary>
        /// Deletion date
        /// </summary>
        public DateTime DeleteDate { get; set; }
        /// <summary>
        /// Deleted by user
        /// </summary>
        public string DeletedBy { get; set; }

        /// <summary>
        /// Parent Return Sell Bill Id
        /// </summary>
        public long ReturnSellBillId { get; set; }
        /// <summary>
        /// Item Id
        /// </summary>
        public long ItemId { get; set; }
        /// <summary>
        /// Return quantity
        /// </summary>
        public double Quantity { get; set; }
        /// <summary>
        /// Item price without tax
        /// </summary>
        public double PriceNoTax { get; set; }
        /// <summary>
        /// Item tax amount
        /// </summary>
        public double Tax { get; set; } = 0;
        /// <summary>
        /// Item price with tax
        /// </summary>
        public double PriceWithTax { get; set; } = 0;
        /// <summary>
        /// Discount amount
        /// </summary>
        public double Discount { get; set; } = 0;
        /// <summary>
        /// Barcode for item
        /// </summary>
        public string Barcode { get; set; }
        /// <summary>
        /// Purchase price of item
        /// </summary>
        public double BuyPrice { get; set; } = 0;
        /// <summary>
        /// Transaction year
        /// </summary>
        public int Year { get; set; }
        /// <summary>
        /// Item name
        /// </summary>
        public string ItemName { get; set; }
        /// <summary>
        /// Item package/unit name
        /// </summary>
        public string PackageName { get; set; }
        /// <summary>
        /// Returned quantity
        /// </summary>
        public double ReturnQuantity { get; set; } = 0;
        /// <summary>
        /// Sell price tax included flag
        /// </summary>
        public bool IsSellTaxIncluded { get; set; } = false;
        /// <summary>
        /// Item display price
        /// </summary>
        public double ItemDisplayPrice { get; set; } = 0;
        /// <summary>
        /// Total after discount before tax
        /// </summary>
        public double SubTotal { get; set; } = 0;
        /// <summary>
        /// Sell tax applied flag
        /// </summary>
        public bool IsSellTaxApplied { get; set; }
        /// <summary>
        /// Item cost when original bill created
        /// </summary>
        public double ItemCoast { get; set; } = 0;
        /// <summary>
        /// Item profit after deducting costs
        /// </summary>
        public double ItemProfit { get; set; } = 0;
        /// <summary>
        /// Gold karat value
        /// </summary>
        public double GoldKarat { get; set; }
        /// <summary>
        /// Gold karat price value
        /// </summary>
        public double GoldKaratPrice { get; set; }
        /// <summary>
        /// Gold item total weight
        /// </summary>
        public double GoldWight { get; set; }
        /// <summary>
        /// Additional details
        /// </summary>
        public string Details { get; set; }
        /// <summary>
        /// Item GUID
        /// </summary>
        public Guid GItemId { get; set; }
        /// <summary>
        /// Return Sell Bill GUID
        /// </summary>
        public Guid ReturnSellBillGId { get; set; }
        /// <summary>
        /// Price after discount
        /// </summary>
        public double priceAfterDiscount { get; set; }
        /// <summary>
        /// Total price before tax
        /// </summary>
        public double priceNoTaxTotal { get; set; }
    }
}
