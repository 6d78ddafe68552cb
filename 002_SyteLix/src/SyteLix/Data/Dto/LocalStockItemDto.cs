/*
 * Holds one stock item for editing and display, and most of its properties notify on change so
 * bound controls refresh. Setting DisplaySellPrice to a new value fills SellPriceWithTax,
 * SellPriceNoTax and SellPriceTaxVal automatically. It does this by calling RecalculateSellPrices,
 * which reads IsSellTaxIncluded and the fixed VatRate. Sync state is read from the Issync flag
 * through IsLocalOnly and SyncStatus, while CloudId holds the remote key. Many properties are
 * plain auto-properties and raise no notification, so a bound view will not see later changes to
 * them.
 */
using GalaSoft.MvvmLight;
using System;

namespace SyteLix.Data.Dto
{
    public class LocalStockItemDto : ViewModelBase
    {
        private long _id;
        private long? _cloudId;
        private string _itemCode;
        private string _itemCodeId;
        private string _itemName;
        private string _itemNameEng;
        private string _mainCategoryName;
        private string _subCategoryName;
        private double _displaySellPrice;
        private double _sellPriceWithTax;
        private double _sellPriceNoTax;
        private double _sellPriceTaxVal;
        private double _minSellPrice;
        private double _openingQuantity;
        private double _currentQuantity;
        private double _minStock;
        private string _packageName;
        private bool _isStopSell;

        /// <summary>
        /// The 15% rate used by both branches of RecalculateSellPrices. Buy prices are never
        /// derived from it here.
        /// </summary>
        private const double VatRate = 0.15;

        // ===== Properties مع RaisePropertyChanged =====

        public long Id
        {
            get => _id;
            // Each notifying setter returns early when the value is unchanged, so assigning the
            // same value again raises no PropertyChanged. Doubles are compared with exact ==.
            set { if (_id == value) return; _id = value; RaisePropertyChanged(nameof(Id)); }
        }
        /// <summary>
        /// ID الخاص بالـ Cloud (null = صنف محلي لم يتزامن)
        /// </summary>
        public long? CloudId
        {
            get => _cloudId;
            // Besides its own notification, this setter also raises SyncStatus, so a bound status
            // label re-reads it whenever the remote key changes.
            set
            {
                if (_cloudId == value) return;
                _cloudId = value;
                RaisePropertyChanged(nameof(CloudId));
                RaisePropertyChanged(nameof(SyncStatus));
            }
        }
        /// <summary>
        /// True while the item waits for sync (its Issync flag is off).
        /// </summary>
        public bool IsLocalOnly => !Issync;
        /// <summary>
        /// Picks one of two fixed display strings from Issync. Issync has no notification of its
        /// own, so this label refreshes only when something else raises SyncStatus, such as a
        /// CloudId change.
        /// </summary>
        public string SyncStatus => Issync ? "✓ متزامن" : "⏳ في الانتظار";
        public string ItemCode
        {
            get => _itemCode;
            set { if (_itemCode == value) return; _itemCode = value; RaisePropertyChanged(nameof(ItemCode)); }
        }
        public string ItemCodeID
        {
            get => _itemCodeId;
            set { if (_itemCodeId == value) return; _itemCodeId = value; RaisePropertyChanged(nameof(ItemCodeID)); }
        }
        public string ItemName
        {
            get => _itemName;
            set { if (_itemName == value) return; _itemName = value; RaisePropertyChanged(nameof(ItemName)); }
        }
        public string ItemNameEng
        {
            get => _itemNameEng;
            set { if (_itemNameEng == value) return; _itemNameEng = value; RaisePropertyChanged(nameof(ItemNameEng)); }
        }
        /// <summary>
        /// Year through BranchName are plain auto-properties: assigning them after binding does not
        /// update the view.
        /// </summary>
        public int Year { get; set; }
        public long StoreId { get; set; }
        public long BranchId { get; set; }
        public string StoreName { get; set; }
        public string BranchName { get; set; }
        private long _mainCategoryId;
        public long MainCategoryId
        {
            get => _mainCategoryId;
            set { if (_mainCategoryId == value) return; _mainCategoryId = value; RaisePropertyChanged(nameof(MainCategoryId)); }
        }
        /// <summary>
        /// Nullable and not notifying, unlike MainCategoryId, so an item may have no sub-category.
        /// </summary>
        public long? SubCategoryId { get; set; }

        public string MainCategoryName
        {
            get => _mainCategoryName;
            set { if (_mainCategoryName == value) return; _mainCategoryName = value; RaisePropertyChanged(nameof(MainCategoryName)); }
        }
        public string SubCategoryName
        {
            get => _subCategoryName;
            set { if (_subCategoryName == value) return; _subCategoryName = value; RaisePropertyChanged(nameof(SubCategoryName)); }
        }
        public double DisplaySellPrice
        {
            get => _displaySellPrice;
            // Raises its own change first and then recalculates the three derived prices. Because
            // the equality check comes first, toggling IsSellTaxIncluded and assigning the same
            // price again does not recompute. Set IsSellTaxIncluded before assigning the price.
            set { if (_displaySellPrice == value) return; _displaySellPrice = value; RaisePropertyChanged(nameof(DisplaySellPrice)); RecalculateSellPrices(); }
        }
        public double SellPriceWithTax
        {
            get => _sellPriceWithTax;
            // The derived price properties can also be set directly. The next change to
            // DisplaySellPrice overwrites them.
            set { if (_sellPriceWithTax == value) return; _sellPriceWithTax = value; RaisePropertyChanged(nameof(SellPriceWithTax)); }
        }
        public double SellPriceNoTax
        {
            get => _sellPriceNoTax;
            set { if (_sellPriceNoTax == value) return; _sellPriceNoTax = value; RaisePropertyChanged(nameof(SellPriceNoTax)); }
        }
        public double SellPriceTaxVal
        {
            get => _sellPriceTaxVal;
            set { if (_sellPriceTaxVal == value) return; _sellPriceTaxVal = value; RaisePropertyChanged(nameof(SellPriceTaxVal)); }
        }
        public double MinSellPrice
        {
            get => _minSellPrice;
            set { if (_minSellPrice == value) return; _minSellPrice = value; RaisePropertyChanged(nameof(MinSellPrice)); }
        }
        /// <summary>
        /// Buy prices are plain values with no derivation and no notification. IsBuyTaxApplied and
        /// IsBuyTaxIncluded do not change them.
        /// </summary>
        public double DisplayBuyPrice { get; set; }
        public double BuyPriceWithTax { get; set; }
        public double BuyPriceNoTax { get; set; }
        public double OpeningQuantity
        {
            get => _openingQuantity;
            set { if (_openingQuantity == value) return; _openingQuantity = value; RaisePropertyChanged(nameof(OpeningQuantity)); }
        }
        public double CurrentQuantity
        {
            get => _currentQuantity;
            set { if (_currentQuantity == value) return; _currentQuantity = value; RaisePropertyChanged(nameof(CurrentQuantity)); }
        }
        public double MinStock
        {
            get => _minStock;
            set { if (_minStock == value) return; _minStock = value; RaisePropertyChanged(nameof(MinStock)); }
        }
        public long PackageId { get; set; }
        public string PackageName
        {
            get => _packageName;
            set { if (_packageName == value) return; _packageName = value; RaisePropertyChanged(nameof(PackageName)); }
        }
        public bool IsStopSell
        {
            get => _isStopSell;
            set { if (_isStopSell == value) return; _isStopSell = value; RaisePropertyChanged(nameof(IsStopSell)); }
        }

        // ===== Properties بدون Notify (عادية) =====
        public bool IsWeightItem { get; set; }
        public bool HasPrivateDiscount { get; set; }
        public long? DiscountPercent { get; set; }
        public bool IsActivAlertMinimum { get; set; }
        /// <summary>
        /// true = تم رفع الصنف على Cloud بنجاح
        /// </summary>
        public bool Issync { get; set; }
        /// <summary>
        /// وقت آخر مزامنة
        /// </summary>
        public DateTime? SyncedAt { get; set; }
        /// <summary>
        /// Plain flags with no notification. Nothing in this class reads them.
        /// </summary>
        public bool Localinserted { get; set; }
        public bool RemotInserted { get; set; }
        public bool IsUpdated { get; set; }
        private bool _isBuyTaxApplied;
        public bool IsBuyTaxApplied
        {
            get => _isBuyTaxApplied;
            set { if (_isBuyTaxApplied == value) return; _isBuyTaxApplied = value; RaisePropertyChanged(nameof(IsBuyTaxApplied)); }
        }
        private bool _isBuyTaxIncluded;
        public bool IsBuyTaxIncluded
        {
            get => _isBuyTaxIncluded;
            set { if (_isBuyTaxIncluded == value) return; _isBuyTaxIncluded = value; RaisePropertyChanged(nameof(IsBuyTaxIncluded)); }
        }

        // ===== دالة مساعدة مشتركة =====
        private void RecalculateSellPrices()
        {
            // In the tax-included case the display price is the gross. For example, 115 gives
            // SellPriceWithTax 115, SellPriceNoTax round(115 / 1.15, 2) = 100 and SellPriceTaxVal
            // round(100 * 0.15, 2) = 15.
            if (IsSellTaxIncluded)
            {
                SellPriceWithTax = Math.Round(_displaySellPrice, 2);
                SellPriceNoTax = Math.Round(_displaySellPrice / (1 + VatRate), 2);
                // The tax is taken from the already rounded no-tax figure. Each assignment goes
                // through the property setter, so each derived price raises its own notification.
                SellPriceTaxVal = Math.Round(SellPriceNoTax * VatRate, 2);
            }
            else
            {
                // In the tax-excluded case the display price is the net. For example, 100 gives
                // SellPriceNoTax 100, SellPriceTaxVal 15 and SellPriceWithTax round(100 + 15, 2) =
                // 115.
                SellPriceNoTax = Math.Round(_displaySellPrice, 2);
                SellPriceTaxVal = Math.Round(_displaySellPrice * VatRate, 2);
                SellPriceWithTax = Math.Round(_displaySellPrice + SellPriceTaxVal, 2);
            }
        }

        // ACC
        public Guid GId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// These defaults apply to every new instance. Because IsSellTaxIncluded starts true, a
        /// fresh item treats DisplaySellPrice as tax-inclusive. These are plain properties, so
        /// changing them does not trigger RecalculateSellPrices.
        /// </summary>
        public bool IsSellTaxApplied { get; set; } = true;
        public bool IsSellTaxIncluded { get; set; } = true;
        public bool IsStockRequired { get; set; } = true;
        public double PackagePieces { get; set; } = 1;
        public int CountCopy { get; set; } = 1;
        public double DefaultQuantityInSell { get; set; } = 1;
        /// <summary>
        /// CreatedAt takes the local clock when the object is constructed, and GId above gets a new
        /// Guid per instance unless a value is assigned.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
