using System;

namespace SyteLix.Data.Entities
{
    public class StockItem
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
        /// Store Id
        /// </summary>
        public long StoreId { get; set; }
        /// <summary>
        /// Branch Id
        /// </summary>
        public long BranchId { get; set; }
        /// <summary>
        /// Store name
        /// </summary>
        public string StoreName { get; set; }
        /// <summary>
        /// Branch name
        /// </summary>
        public string BranchName { get; set; }
        /// <summary>
        /// Item Id
        /// </summary>
        public long ItemId { get; set; }
        /// <summary>
        /// Item code for barcode search
        /// </summary>
        public string ItemCode { get; set; }
        /// <summary>
        /// Item name
        /// </summary>
        public string ItemName { get; set; }



        /// <summary>
        /// Opening quantity at stock creation date (for stock account statement report)
        /// </summary>
        public double OpeningQuantity { get; set; }
        /// <summary>
        /// Current quantity (increase and decrease with every new transaction)
        /// </summary>
        public double CurrentQuantity { get; set; }
        /// <summary>
        /// Beginning date of stock creation
        /// </summary>
        public DateTime BeginingDate { get; set; }
        /// <summary>
        /// Transaction year
        /// </summary>
        public int Year { get; set; }
        /// <summary>
        /// Purchase price without tax
        /// </summary>
        public double BuyPriceNoTax { get; set; }
        /// <summary>
        /// Purchase tax percentage
        /// </summary>
        public double BuyPriceTax { get; set; }
        /// <summary>
        /// Purchase tax value
        /// </summary>
        public double BuyPriceTaxVal { get; set; }
        /// <summary>
        /// Purchase price with tax
        /// </summary>
        public double BuyPriceWithTax { get; set; }
        /// <summary>
        /// Display purchase price
        /// </summary>
        public double DisplayBuyPrice { get; set; }
        /// <summary>
        /// Display sell price
        /// </summary>
        public double DisplaySellPrice { get; set; }
        /// <summary>
        /// Buy tax applied flag
        /// </summary>
        public bool IsBuyTaxApplied { get; set; }
        /// <summary>
        /// Buy tax included flag
        /// </summary>
        public bool IsBuyTaxIncluded { get; set; }
        /// <summary>
        /// Sell tax applied flag
        /// </summary>
        public bool IsSellTaxApplied { get; set; }
        /// <summary>
        /// Sell tax included flag
        /// </summary>
        public bool IsSellTaxIncluded { get; set; }
        /// <summary>
        /// Last purchase price
        /// </summary>
        public double LastBuyPrice { get; set; }
        /// <summary>
        /// Mid purchase price
        /// </summary>
        public double MidBuyPrice { get; set; }
        /// <summary>
        /// Minimum sell price
        /// </summary>
        public double MinSellPrice { get; set; }
        /// <summary>
        /// Sell price without tax
        /// </summary>
        public double SellPriceNoTax { get; set; }
        /// <summary>
        /// Sell price tax percentage
        /// </summary>
        public double SellPriceTax { get; set; }
        /// <summary>
        /// Sell tax value
        /// </summary>
        public double SellPriceTaxVal { get; set; }
        /// <summary>
        /// Sell price with tax
        /// </summary>
        public double SellPriceWithTax { get; set; }
        /// <summary>
        /// Package name (unit)
        /// </summary>
        public string PackageName { get; set; }
        /// <summary>
        /// Display order for menu items sorting
        /// </summary>
        public int DisplayOrder { get; set; }
        /// <summary>
        /// Main category Id
        /// </summary>
        public long MainCategoryId { get; set; }
        /// <summary>
        /// Sub category Id
        /// </summary>
        public long SubCategoryId { get; set; }
        /// <summary>
        /// Minimum stock alert threshold
        /// </summary>
        public double MinStock { get; set; }
        /// <summary>
        /// Item color description
        /// </summary>
        public string ItemColor { get; set; }
        /// <summary>
        /// Discount percentage
        /// </summary>
        public long? DiscountPercent { get; set; }
        /// <summary>
        /// Expire date for items
        /// </summary>
        public DateTime? ExpireDate { get; set; }
        /// <summary>
        /// Item has private discount flag
        /// </summary>
        public bool HasPrivateDiscount { get; set; }
        /// <summary>
        /// Stock required flag
        /// </summary>
        public bool IsStockRequired { get; set; }
        /// <summary>
        /// Item is weighted flag
        /// </summary>
        public bool IsWeightItem { get; set; }
        /// <summary>
        /// Package Id
        /// </summary>
        public long PackageId { get; set; }
        /// <summary>
        /// Parent item Id
        /// </summary>
        public long? ParentItemId { get; set; }
        /// <summary>
        /// Parent item name
        /// </summary>
        public string ParentItemName { get; set; }
        /// <summary>
        /// Picture file URL
        /// </summary>
        public string PictureFileUrl { get; set; }
        /// <summary>
        /// Production date
        /// </summary>
        public DateTime? ProductionDate { get; set; }
        /// <summary>
        /// Supplier Id
        /// </summary>
        public long? SupplierId { get; set; }
        /// <summary>
        /// Main category name
        /// </summary>
        public string MainCategryName { get; set; }
        /// <summary>
        /// Opening stock
        /// </summary>
        public long OpeningStock { get; set; }
        /// <summary>
        /// Sub category name
        /// </summary>
        public string SubCategryName { get; set; }
        /// <summary>
        /// Public UUID between Systems
        /// </summary>
        public Guid GId { get; set; }
        /// <summary>
        /// Item weight for each package
        /// </summary>
        public double? PackageWight { get; set; }
        /// <summary>
        /// Parent package Id
        /// </summary>
        public double? ParentPackageId { get; set; }
        /// <summary>
        /// Closed flag (0-Active, 1-Closed)
        /// </summary>
        public bool IsClosed { get; set; }
        /// <summary>
        /// Compound item flag
        /// </summary>
        public bool IsCompound { get; set; }
        /// <summary>
        /// Offer quantity if offer available
        /// </summary>
        public double OfferQuantity { get; set; }
        /// <summary>
        /// Has special offer flag
        /// </summary>
        public bool Hasoffer { get; set; }
        /// <summary>
        /// Offer sell price
        /// </summary>
        public double OfferDisplaySellPrice { get; set; }
        /// <summary>
        /// Sync status flag
        /// </summary>
        public bool Issync { get; set; }
        /// <summary>
        /// Synchronization date
        /// </summary>
        public DateTime? SyncDate { get; set; }
        /// <summary>
        /// Sync error flag
        /// </summary>
        public bool IsSyncError { get; set; }
        /// <summary>
        /// Sync error message
        /// </summary>
        public string SyncError { get; set; }
        /// <summary>
        /// Local inserted flag
        /// </summary>
        public bool Localinserted { get; set; }
        /// <summary>
        /// Remote inserted flag
        /// </summary>
        public bool RemotInserted { get; set; }
        /// <summary>
        /// Updated flag
        /// </summary>
        public bool IsUpdated { get; set; }
    }
}
