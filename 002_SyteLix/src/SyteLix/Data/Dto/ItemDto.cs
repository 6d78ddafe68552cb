/*
 * Holds one stock item as a flat record: identity and codes, category links, buy and sell prices
 * with and without tax, package and parent-item links, per-branch quantities, offer data and sync
 * flags. Apart from CanEditQuantity, every property just stores what it is given. Prices and
 * quantities are not derived from each other, so the code that fills the object must keep them
 * consistent. Three flags use explicit backing fields without notification, and of these only
 * IsSellTaxApplied starts true.
 */
using System;

namespace SyteLix.Data.Dto
{
    public class ItemDto
    {
        public long Id { get; set; }
        public Guid GId { get; set; }
        public int ItemTypeId { get; set; }
        public string ItemName { get; set; }
        public string? MainCategryName { get; set; }
        public string? SubCategryName { get; set; }
        public string Barcode { get; set; }
        public string Code2 { get; set; }
        public string Code1 { get; set; }
        public string ItemCode { get; set; }
        public long MainCategoryId { get; set; }
        public long? SubCategoryId { get; set; }
        /// <summary>
        /// The Display, NoTax, WithTax and TaxVal buy prices are independent doubles. For a price
        /// of 100 at an assumed 15% rate, the caller must itself set 100, 115 and 15, because
        /// nothing here calculates them.
        /// </summary>
        public double DisplayBuyPrice { get; set; }
        public double BuyPriceNoTax { get; set; }
        public double BuyPriceWithTax { get; set; }
        public double BuyPriceTaxVal { get; set; }
        public double MinStock { get; set; }

        /// <summary>
        /// The sell prices follow the same pattern as the buy prices: each of the four values must
        /// be set separately.
        /// </summary>
        public double DisplaySellPrice { get; set; }
        public double SellPriceNoTax { get; set; }
        public double SellPriceWithTax { get; set; }
        public double SellPriceTaxVal { get; set; }
        public double MinSellPrice { get; set; }

        public double LastBuyPrice { get; set; }
        public double MidBuyPrice { get; set; }

        public double OldQuantity { get; set; }

        /// <summary>
        /// Starts true, unlike IsBuyTaxApplied and the other flags, which default to false.
        /// </summary>
        private bool _IsSellTaxApplied = true;
        public bool IsSellTaxApplied
        {
            get { return _IsSellTaxApplied; }
            set
            {
                _IsSellTaxApplied = value;
            }
        }

        /// <summary>
        /// The setter only stores the value and runs no notification or validation, the same as an
        /// auto-property.
        /// </summary>
        private bool _GardItem;
        public bool GardItem
        {
            get { return _GardItem; }
            set
            {
                _GardItem = value;
            }
        }

        private bool _IsSellTaxIncluded;
        public bool IsSellTaxIncluded
        {
            get { return _IsSellTaxIncluded; }
            set
            {
                _IsSellTaxIncluded = value;
            }
        }
        public bool IsBuyTaxApplied { get; set; }
        public bool IsBuyTaxIncluded { get; set; }

        public double SellPriceTax { get; set; }
        public double BuyPriceTax { get; set; }
        public string PictureFileUrl { get; set; }

        public long? SupplierId { get; set; }
        public DateTime? ProductionDate { get; set; }
        public DateTime? ExpireDate { get; set; }
        public string PackageName { get; set; }
        public long? ParentItemId { get; set; }
        public double? ParentPackageId { get; set; }
        public double? PackageWight { get; set; }
        public long PackageId { get; set; }
        public bool IsStockRequired { get; set; }

        public bool HasPrivateDiscount { get; set; }
        /// <summary>
        /// A nullable long, so it holds only whole-number percents, and null is distinct from 0.
        /// </summary>
        public long? DiscountPercent { get; set; }
        public bool IsWeightItem { get; set; }
        public string ParentItemName { get; set; }
        public long? BranchId { get; set; }
        public long? StoreId { get; set; }
        public double CurrentQuantity { get; set; }
        public double BarcodCopyQuantity { get; set; }
        public double openingQuantity { get; set; }
        public int displayOrder { get; set; }
        public double OpeningStock { get; set; }
        public bool IsMultiPackage { get; set; }
        public string ItemPackageCode { get; set; }
        public string ItemPackageName { get; set; }
        public bool Isdel { get; set; }
        public int SortOrder { get; set; }
        public double ConvQuantity { get; set; }
        public string BranchName { get; set; }
        public string StoreName { get; set; }
        public double Quantity { get; set; }


        public string ItemColor { get; set; }
        public long ItemId { get; set; }

        public bool SharedItemsOnBranch { get; set; }
        public bool activItemModificationOnBranch { get; set; }
        public bool IsCheckStock { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCompound { get; set; }
        /// <summary>
        /// Not nullable, so an unassigned BeginingDate reads as DateTime.MinValue.
        /// </summary>
        public DateTime BeginingDate { get; set; }

        public double OfferQuantity { get; set; }
        public double OfferDisplaySellPrice { get; set; }

        public bool Hasoffer { get; set; }

        private bool canEditQuantity = false;

        /// <summary>
        /// The getter recomputes the result from Id on each read: an item with Id 0 reports true,
        /// and any other Id, such as 42, reports false.
        /// </summary>
        public bool CanEditQuantity
        {
            get
            {
                if (this.Id == 0)
                {
                    canEditQuantity = true;
                }
                else
                {
                    canEditQuantity = false;
                }
                return canEditQuantity;
            }
            set
            {
                canEditQuantity = value;
            }
        }

        public bool ItemOpenInvenotry { get; set; }
        public double InvenotryQuantity { get; set; }
        public DateTime? InvenotryDate { get; set; }
        public double MarketPrice { get; set; }
        public double ItemDisplayPrice { get; set; }

        public string Discription { get; set; }
        public bool IsRaw { get; set; }

        /// <summary>
        /// The sync flags, SyncError and SyncDate are plain properties; nothing here clears
        /// SyncError or SyncDate when IsSyncError is reset.
        /// </summary>
        public bool IsSync { get; set; }
        public bool IsSyncError { get; set; }
        public string SyncError { get; set; }
        public DateTime? SyncDate { get; set; }
        public bool Localinserted { get; set; }
        public bool RemotInserted { get; set; }
        /// <summary>
        /// The explicit false matches the bool default.
        /// </summary>
        public bool IsUpdated { get; set; } = false;
    }
}
