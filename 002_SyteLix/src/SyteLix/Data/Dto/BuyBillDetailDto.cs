using GalaSoft.MvvmLight;
using System;

namespace SyteLix.Data.Dto
{
    /// <summary>
    /// Editable purchase-bill line bound to the UI. Changing the quantity, unit price or discount
    /// sends the "FixBuyBillDetails" message through the MvvmLight messenger so that whatever is
    /// listening can recompute the derived price fields and the bill totals. Those derived fields
    /// are updated from outside this class and never send the message themselves, which keeps a
    /// recalculation from setting off another round of recalculation.
    /// </summary>
    public class BuyBillDetailDto : ViewModelBase
    {
        /// <summary>
        /// Unique GUID identifier for the line item
        /// </summary>
        public Guid GId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Item Id reference
        /// </summary>
        public long ItemId { get; set; }
        /// <summary>
        /// Item name
        /// </summary>
        public string ItemName { get; set; }
        /// <summary>
        /// Barcode of item
        /// </summary>
        public string Barcode { get; set; }
        /// <summary>
        /// Item GUID reference
        /// </summary>
        public Guid GItemId { get; set; }

        /// <summary>
        /// Starts at 1 so a newly added line counts as one unit, in step with QuantityStr's initial
        /// value of "1".
        /// </summary>
        private double _quantity = 1;
        /// <summary>
        /// Purchase quantity
        /// </summary>
        public double Quantity
        {
            get { return _quantity; }
            set
            {
                // Exact comparison: any change to the value at all, however small, raises
                // notifications and sends the recalculation message.
                if (_quantity != value)
                {
                    _quantity = value;
                    RaisePropertyChanged(nameof(Quantity));
                    // Notify listeners (e.g., BuyBill recalculations) to update totals only when quantity truly changes
                    MessengerInstance.Send(true, "FixBuyBillDetails");
                }
            }
        }

        private string _quantityStr = "1";
        /// <summary>
        /// String representation of quantity for UI binding
        /// </summary>
        public string QuantityStr
        {
            get { return _quantityStr; }
            set
            {
                _quantityStr = value;
                // Typing "2.5" sets Quantity to 2.5, which sends the recalculation message only if
                // the value differs from the current quantity.
                if (double.TryParse(_quantityStr, out double parsed))
                {
                    Quantity = parsed;
                }
                RaisePropertyChanged(nameof(QuantityStr));
            }
        }

        /// <summary>
        /// Current store quantity at time of entry
        /// </summary>
        public double CurrentQuantity { get; set; }

        private double _itemDisplayPrice;
        /// <summary>
        /// Unit purchase price (displayed)
        /// </summary>
        public double ItemDisplayPrice
        {
            get { return _itemDisplayPrice; }
            set
            {
                // Changes smaller than 0.0001 are ignored, which stops rounding noise from
                // starting another recalculation.
                if (!(Math.Abs(_itemDisplayPrice - value) < 0.0001))
                {
                    _itemDisplayPrice = value;
                    RaisePropertyChanged(nameof(ItemDisplayPrice));
                    // Notify to fix/recalculate bill details when unit price changes
                    MessengerInstance.Send(true, "FixBuyBillDetails");
                }
            }
        }

        private string _unitPriceStr = "";
        /// <summary>
        /// String representation of unit price for UI binding
        /// </summary>
        public string UnitPriceStr
        {
            get { return _unitPriceStr; }
            set
            {
                // Unchanged text returns early, so setting the same string again neither notifies
                // nor re-parses.
                if (_unitPriceStr != value)
                {
                    _unitPriceStr = value;
                    RaisePropertyChanged(nameof(UnitPriceStr));
                    // Commas are turned into dots before parsing with the invariant culture, so
                    // "12,5" becomes 12.5. Because NumberStyles.Any allows thousands separators,
                    // "1,234.5" becomes "1.234.5" after the replacement, and that string fails to
                    // parse. Text that does not parse leaves ItemDisplayPrice unchanged.
                    if (double.TryParse((_unitPriceStr ?? "").Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double price))
                    {
                        ItemDisplayPrice = price;
                    }
                }
            }
        }

        /// <summary>
        /// Edit price flag (0-Can't Edit, 1-Can Edit)
        /// </summary>
        public bool EditPrice { get; set; } = false;
        /// <summary>
        /// Last purchase price recorded for the item
        /// </summary>
        public double LastBuyPrice { get; set; } = 0;
        /// <summary>
        /// Average purchase price for the item
        /// </summary>
        public double AvgBuyPrice { get; set; } = 0;
        /// <summary>
        /// Buy tax applied flag
        /// </summary>
        public bool IsBuyTaxApplied { get; set; } = false;
        /// <summary>
        /// Buy tax included flag
        /// </summary>
        public bool IsBuyTaxIncluded { get; set; } = false;

        private double _priceNoTax;
        /// <summary>
        /// Purchase price without tax
        /// </summary>
        public double PriceNoTax
        {
            get { return _priceNoTax; }
            set
            {
                // These derived price fields use the same 0.0001 threshold but send no message, so
                // the recalculation code can set them without calling itself again.
                if (!(Math.Abs(_priceNoTax - value) < 0.0001))
                {
                    _priceNoTax = value;
                    RaisePropertyChanged(nameof(PriceNoTax));
                }
            }
        }

        private double _tax;
        /// <summary>
        /// Purchase tax amount
        /// </summary>
        public double Tax
        {
            get { return _tax; }
            set
            {
                if (!(Math.Abs(_tax - value) < 0.0001))
                {
                    _tax = value;
                    RaisePropertyChanged(nameof(Tax));
                }
            }
        }

        private double _priceWithTax;
        /// <summary>
        /// Purchase price with tax
        /// </summary>
        public double PriceWithTax
        {
            get { return _priceWithTax; }
            set
            {
                if (!(Math.Abs(_priceWithTax - value) < 0.0001))
                {
                    _priceWithTax = value;
                    RaisePropertyChanged(nameof(PriceWithTax));
                }
            }
        }

        private double _discount;
        /// <summary>
        /// Discount amount
        /// </summary>
        public double Discount
        {
            get { return _discount; }
            set
            {
                // Exact comparison, the same as Quantity: any change to the discount sends the
                // recalculation message.
                if (_discount != value)
                {
                    _discount = value;
                    RaisePropertyChanged(nameof(Discount));
                    // Notify to fix/recalculate bill details when discount changes
                    MessengerInstance.Send(true, "FixBuyBillDetails");
                }
            }
        }

        private double _priceAfterDiscount;
        /// <summary>
        /// Price after discount
        /// </summary>
        public double priceAfterDiscount
        {
            get { return _priceAfterDiscount; }
            set
            {
                if (!(Math.Abs(_priceAfterDiscount - value) < 0.0001))
                {
                    _priceAfterDiscount = value;
                    RaisePropertyChanged(nameof(priceAfterDiscount));
                }
            }
        }

        private double _priceNoTaxTotal;
        /// <summary>
        /// Total price before tax
        /// </summary>
        public double priceNoTaxTotal
        {
            get { return _priceNoTaxTotal; }
            set
            {
                if (!(Math.Abs(_priceNoTaxTotal - value) < 0.0001))
                {
                    _priceNoTaxTotal = value;
                    RaisePropertyChanged(nameof(priceNoTaxTotal));
                }
            }
        }

        private double _subTotal;
        /// <summary>
        /// Sub total
        /// </summary>
        public double SubTotal
        {
            get { return _subTotal; }
            set
            {
                if (!(Math.Abs(_subTotal - value) < 0.0001))
                {
                    _subTotal = value;
                    RaisePropertyChanged(nameof(SubTotal));
                }
            }
        }

        /// <summary>
        /// Additional notes
        /// </summary>
        public string Notes { get; set; }
    }
}
