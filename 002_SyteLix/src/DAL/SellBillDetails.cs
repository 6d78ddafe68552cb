/*
 * Holds one detail row of a sell bill as plain settable properties with no logic of its own. Its
 * properties are audit stamps, item and package identity, quantities, prices, tax, discount, cost,
 * profit and gold figures, and Guid keys next to the numeric ones.
 */
using System;

namespace DAL
{
    public class SellBillDetails
    {
        public long Id { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime AddDate { get; set; }
        public string AddedBy { get; set; }
        public DateTime ModifyDate { get; set; }
        public string ModifiedBy { get; set; }
        /// <summary>
        /// DeleteDate is a non-nullable DateTime, so it stays at DateTime.MinValue on any row where
        /// nothing sets it.
        /// </summary>
        public DateTime DeleteDate { get; set; }
        public string DeletedBy { get; set; }
        public long SellBillId { get; set; }
        public long ItemId { get; set; }
        public string ItemName { get; set; }
        public string PackageName { get; set; }
        public double Quantity { get; set; }
        public double PriceNoTax { get; set; }
        public double Tax { get; set; }
        public double PriceWithTax { get; set; }
        public double Discount { get; set; }
        public string Barcode { get; set; }
        public double BuyPrice { get; set; }
        public double SubTotal { get; set; }
        public int Year { get; set; }
        public bool IsSellTaxIncluded { get; set; }
        public double ItemDisplayPrice { get; set; }
        public double ItemCoast { get; set; }
        public double ItemProfit { get; set; }
        public bool isSellTaxApplied { get; set; }
        public double TaxAvg { get; set; }
        public double priceAfterDiscount { get; set; }
        public double priceNoTaxTotal { get; set; }
        public double ItemTax { get; set; }
        public long MainCategoryId { get; set; }
        public double GoldKarat { get; set; }
        public double GoldKaratPrice { get; set; }
        public double GoldWight { get; set; }
        public string lobesAvg { get; set; }
        public string Details { get; set; }
        public double FreeQuantity { get; set; }
        /// <summary>
        /// GItemId and SellBillGId sit beside the numeric ItemId and SellBillId, and an unset Guid
        /// reads as Guid.Empty.
        /// </summary>
        public Guid GItemId { get; set; }
        public Guid SellBillGId { get; set; }
        public string MainCategryName { get; set; }
        /// <summary>
        /// IsCompound is nullable, so a row can leave it null instead of choosing true or false.
        /// </summary>
        public bool? IsCompound { get; set; }
    }

}
