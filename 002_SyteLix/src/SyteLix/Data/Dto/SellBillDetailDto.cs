/*
 * Holds one sales bill line as a bindable object. Text properties bound to input boxes are parsed
 * into numeric properties, and the numeric setters raise change notifications only when the value
 * actually changes. Changing Quantity or Discount also sends a true message under the
 * "FixSalesBillDetails" token through the view model's messenger, so any registered recipient can
 * react after the new value is stored. Most other members are plain auto-properties that carry
 * item, price, tax, cost, shipping, customer and account data without any notification.
 */
using GalaSoft.MvvmLight;
using System;
using System.Globalization;

namespace SyteLix.Data.Dto
{
    /// <summary>
    /// ViewModelBase supplies RaisePropertyChanged and MessengerInstance. Only the properties with
    /// explicit setters below use them, so changing an auto-property after binding does not refresh
    /// a bound view.
    /// </summary>
    public class SellBillDetailDto : ViewModelBase
    {
        /// <summary>
        /// Starts true for every new instance; no setter in this class reads it.
        /// </summary>
        public bool EditPrice { get; set; } = true;

        /// <summary>
        /// _quantity and _quantityStr start at 1 and "1", so the numeric and text forms agree on a
        /// new line before any input.
        /// </summary>
        private double _quantity = 1;
        private string _quantityStr = "1";

        /// <summary>
        /// Starts empty while _itemDisplayPrice starts at 0; the two forms only line up once
        /// UnitPriceStr is assigned a parsable value.
        /// </summary>
        private string _unitPriceStr = "";

        public long Id { get; set; }
        public long SellBillId { get; set; }
        public long ItemId { get; set; }
        public long MainCategoryId { get; set; }
        public long PackageId { get; set; }
        public long BranchId { get; set; }
        public long StoreId { get; set; }

        private string _itemName;
        public string ItemName
        {
            get => _itemName;
            set
            {
                // Ordinal string equality, so assigning the same name again raises nothing.
                if (_itemName == value) return;
                _itemName = value;
                RaisePropertyChanged("ItemName");
            }
        }
        public string ItemNameEng { get; set; }
        public string Barcode { get; set; }
        public string PackageName { get; set; }
        public string Details { get; set; }
        public string Notes { get; set; }
        public string Size { get; set; }
        public string MainCategryName { get; set; }
        public string StoreName { get; set; }
        public string BranchName { get; set; }
        public bool IsRaw { get; set; }
        public bool? IsCompound { get; set; }
        public bool IsMultiPackage { get; set; }

        public double Quantity
        {
            get => _quantity;
            set
            {
                // Exact comparison, unlike the 0.0001 tolerance used by the price setters, so any
                // change however small stores the value and sends the message.
                if (_quantity == value)
                    return;

                _quantity = value;
                RaisePropertyChanged(nameof(Quantity));
                // Sent after the notification, so a recipient of this token already sees the new
                // Quantity. A recipient that assigns the same value back is stopped by the
                // equality check above and sends nothing further.
                MessengerInstance.Send(true, "FixSalesBillDetails");
            }
        }
        public string QuantityStr
        {
            get => _quantityStr;
            set
            {
                // The text is stored and announced on every set, even when it fails to parse or
                // matches the current text.
                _quantityStr = value;
                // Parses with the current culture. "3" sets Quantity to 3 and sends the message,
                // while "" or "abc" leaves Quantity at its last good number, so the text and the
                // number can disagree.
                if (double.TryParse(_quantityStr, out double val))
                {
                    Quantity = val;
                }
                RaisePropertyChanged(nameof(QuantityStr));
            }
        }
        public double FreeQuantity { get; set; }
        public double CurrentQuantity { get; set; }
        public double ConvQuantity { get; set; }
        public double PackagePieces { get; set; }
        public double PricePiece { get; set; }
        private double _priceNoTax;
        public double PriceNoTax
        {
            get { return _priceNoTax; }
            set
            {
                // Changes under 0.0001 are ignored: assigning 10.00005 while holding 10 keeps 10
                // and raises nothing. The same tolerance applies to every price, total and tax
                // setter below.
                if (Math.Abs(_priceNoTax - value) < 0.0001) return;
                _priceNoTax = value;
                RaisePropertyChanged("PriceNoTax");
            }
        }

        private double _priceWithTax;
        public double PriceWithTax
        {
            get { return _priceWithTax; }
            set
            {
                if (Math.Abs(_priceWithTax - value) < 0.0001) return;
                _priceWithTax = value;
                RaisePropertyChanged("PriceWithTax");
            }
        }

        private double _priceNoTaxTotal;
        /// <summary>
        /// The lowercase name is passed as a string literal, so renaming the property requires
        /// changing "priceNoTaxTotal" as well or bindings stop updating.
        /// </summary>
        public double priceNoTaxTotal
        {
            get { return _priceNoTaxTotal; }
            set
            {
                if (Math.Abs(_priceNoTaxTotal - value) < 0.0001) return;
                _priceNoTaxTotal = value;
                RaisePropertyChanged("priceNoTaxTotal");
            }
        }
        public double SellPriceTax { get; set; }
        public double BuyPrice { get; set; }
        public double MinSellPrice { get; set; }


        private double _subTotal;
        public double SubTotal
        {
            get { return _subTotal; }
            set
            {
                if (Math.Abs(_subTotal - value) < 0.0001) return;
                _subTotal = value;
                RaisePropertyChanged("SubTotal");
            }
        }


        private double _priceAfterDiscount;
        /// <summary>
        /// Like priceNoTaxTotal, the notification string must match this lowercase name exactly.
        /// </summary>
        public double priceAfterDiscount
        {
            get { return _priceAfterDiscount; }
            set
            {
                if (Math.Abs(_priceAfterDiscount - value) < 0.0001) return;
                _priceAfterDiscount = value;
                RaisePropertyChanged("priceAfterDiscount");
            }
        }

        private double _sellPriceTotal;
        public double SellPriceTotal
        {
            get { return _sellPriceTotal; }
            set
            {
                if (Math.Abs(_sellPriceTotal - value) < 0.0001) return;
                _sellPriceTotal = value;
                RaisePropertyChanged("SellPriceTotal");
            }
        }

        private double _sellPriceNoTaxTotal;
        public double SellPriceNoTaxTotal
        {
            get { return _sellPriceNoTaxTotal; }
            set
            {
                if (Math.Abs(_sellPriceNoTaxTotal - value) < 0.0001) return;
                _sellPriceNoTaxTotal = value;
                RaisePropertyChanged("SellPriceNoTaxTotal");
            }
        }

        private double _offerDisplaySellPrice;
        /// <summary>
        /// Same 0.0001 tolerance as the other prices; nothing in this class writes it besides its
        /// own setter.
        /// </summary>
        public double OfferDisplaySellPrice
        {
            get { return _offerDisplaySellPrice; }
            set
            {
                if (Math.Abs(_offerDisplaySellPrice - value) < 0.0001) return;
                _offerDisplaySellPrice = value;
                RaisePropertyChanged("OfferDisplaySellPrice");
            }
        }

        private double _offerQuantity;
        public double OfferQuantity
        {
            get { return _offerQuantity; }
            set
            {
                if (Math.Abs(_offerQuantity - value) < 0.0001) return;
                _offerQuantity = value;
                RaisePropertyChanged("OfferQuantity");
            }
        }

        public bool Hasoffer { get; set; }
        // The line's price before an offer replaced it, restored when the quantity leaves the offer.
        public double PriceBeforeOffer { get; set; }

        private double _itemDisplayPrice;
        public double ItemDisplayPrice
        {
            get { return _itemDisplayPrice; }
            set
            {
                if (Math.Abs(_itemDisplayPrice - value) < 0.0001) return;
                _itemDisplayPrice = value;
                RaisePropertyChanged("ItemDisplayPrice");
            }
        }

        // الخاصية الجديدة لربطها بالـ TextBox (نص خام)
        public string UnitPriceStr
        {
            get => _unitPriceStr;
            set
            {
                // Exact text comparison, so retyping the same string skips both the notification
                // and the parse.
                if (_unitPriceStr == value) return;
                _unitPriceStr = value;
                RaisePropertyChanged(nameof(UnitPriceStr));

                // تحديث الـ ItemDisplayPrice الرقمي أثناء الكتابة
                string sanitizedVal = (_unitPriceStr ?? "").Replace(",", ".");
                // Commas are turned into dots before an invariant parse, so "12,5" and "12.5" both
                // give 12.5. A null value becomes "", which fails to parse and leaves the numeric
                // price unchanged.
                if (double.TryParse(sanitizedVal, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
                {
                    // Writes the field directly, bypassing the ItemDisplayPrice setter and its
                    // tolerance check, so ItemDisplayPrice is announced even when the value is
                    // unchanged. Setting ItemDisplayPrice never updates UnitPriceStr, so the
                    // synchronisation runs one way only.
                    _itemDisplayPrice = val;
                    RaisePropertyChanged(nameof(ItemDisplayPrice));
                }
            }
        }

        private double _discount;
        public double Discount
        {
            get { return _discount; }
            set
            {
                // Exact comparison, as with Quantity, so any nonzero change triggers the message
                // below.
                if (_discount == value)
                    return;

                _discount = value;
                RaisePropertyChanged(nameof(Discount));

                // Same token and payload as the Quantity setter, so recipients cannot tell from
                // the message whether the quantity or the discount changed.
                MessengerInstance.Send(true, "FixSalesBillDetails");
            }
        }
        public double DiscountAvg { get; set; }
        public string DiscountStr
        {
            get => _discountStr;
            set
            {
                // Stored and announced on every set, whether or not it parses.
                _discountStr = value;
                // Uses the current culture and default number styles, unlike UnitPriceStr's
                // comma-to-dot invariant parse, so the two fields may read the same text
                // differently. Unparsable text leaves Discount at its last value.
                if (double.TryParse(_discountStr, out double val))
                {
                    Discount = val;
                }
                RaisePropertyChanged(nameof(DiscountStr));
            }
        }
        /// <summary>
        /// Starts null while Discount starts at 0, so DiscountStr returns null until something
        /// assigns it.
        /// </summary>
        private string _discountStr;

        private double _tax;
        public double Tax
        {
            get { return _tax; }
            set
            {
                // Uses the same 0.0001 tolerance as the prices; TaxAvg and ItemTax below are plain
                // properties and never raise notifications.
                if (Math.Abs(_tax - value) < 0.0001) return;
                _tax = value;
                RaisePropertyChanged("Tax");
            }
        }
        public double TaxAvg { get; set; }
        public double ItemTax { get; set; }
        public bool IsSellTaxIncluded { get; set; }
        public bool IsSellTaxApplied { get; set; }

        public double ItemCoast { get; set; }
        public double ItemProfit { get; set; }
        public double ItemLastCoast { get; set; }
        public double ItemLastProfit { get; set; }
        public double ItemMidCoast { get; set; }
        public double ItemMidProfit { get; set; }
        public double GoldKarat { get; set; }
        public double GoldKaratPrice { get; set; }
        public double GoldWight { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? PaymentDate { get; set; }
        public string Statement { get; set; }
        public string Period { get; set; }
        public string lobesAvg { get; set; }
        public string CasetNo { get; set; }
        public string ChanelNo { get; set; }
        public string ThopNo { get; set; }
        public double ThopPrice { get; set; }
        public double clothCount { get; set; }
        public bool IsTotalFooter { get; set; }
        public TimeSpan? NoHours { get; set; }
        public string Hour { get; set; }
        public string Minutes { get; set; }
        public string ChassisNumber { get; set; }
        public string PlateNumber { get; set; }
        public int? ShippingCompanyId { get; set; }
        public string ShippingCompanyName { get; set; }
        public double? VolumetricWeight { get; set; }
        public double? Height { get; set; }
        public double? Width { get; set; }
        public double? Lengths { get; set; }
        public int? WaybillNo { get; set; }
        public int? WaybillId { get; set; }
        public int? ParcelTypeId { get; set; }
        /// <summary>
        /// The nullable annotation only affects compiler warnings; at runtime it stores the same
        /// string as the non-annotated properties around it.
        /// </summary>
        public string? ParcelTypeName { get; set; }
        public double? PriceKG { get; set; }
        public double? TaxRate { get; set; }
        public int FromCityId { get; set; }
        public int FromCountryId { get; set; }
        public string FromCityName { get; set; }
        public string FromCountryName { get; set; }
        public int ToCityId { get; set; }
        public int ToCountryId { get; set; }
        public string ToCityName { get; set; }
        public string ToCountryName { get; set; }
        public string ToBranchName { get; set; }
        public int ToBranchId { get; set; }
        public string FirstPoint { get; set; }
        public string SecondPoint { get; set; }
        public string LastPoint { get; set; }
        public int? SourceId { get; set; }
        public string SourceCode { get; set; }
        public string SourceName { get; set; }
        public int? DestinationId { get; set; }
        public string DestinationCode { get; set; }
        public string DestinationName { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerTaxNo { get; set; }
        public long? ReciveId { get; set; }
        public string ReciveName { get; set; }
        public string ReciveAddress { get; set; }
        public string RecivePhone { get; set; }
        public int? AccountId { get; set; }
        public string AccountName { get; set; }
        public int? AnalyticalId { get; set; }
        public int CostCenterId { get; set; }
        public string CostCenterName { get; set; }



        /// <summary>
        /// The field initializers above have already set Quantity to 1, QuantityStr to "1" and
        /// EditPrice to true before this empty body runs.
        /// </summary>
        public SellBillDetailDto()
        { }
    }
}
