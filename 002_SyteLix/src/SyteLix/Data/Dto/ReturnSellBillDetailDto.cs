using GalaSoft.MvvmLight;
using System;

namespace SyteLix.Data.Dto
{
    /// <summary>
    /// A return line. Quantity follows ReturnQuantity, so user edits reach the saved quantity.
    /// </summary>
    public class ReturnSellBillDetailDto : ObservableObject
    {
        private double _quantity;
        private double _returnQuantity;
        private double _discount;
        private double _tax;     // ← مخفي من الشاشة — pri-priceNoTax
        private double _subTotal;      // ← مخفي من الشاشة — pri-total

        public long Id { get; set; }
        public long ReturnSellBillId { get; set; }
        public long ItemId { get; set; }    // ← مخفي
        public string Barcode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string PackageName { get; set; } = "";

        /// <summary>الكمية المرتجعة فعلاً</summary>
        public double Quantity
        {
            get => _quantity;
            set { if (_quantity == value) return; _quantity = value; RaisePropertyChanged(nameof(Quantity)); }
        }

        /// <summary>الكمية المطلوب إرجاعها (مدخل المستخدم — قابلة للتعديل)</summary>
        public double ReturnQuantity
        {
            get => _returnQuantity;
            set
            {
                if (_returnQuantity == value) return;
                _returnQuantity = value;
                // Copies the value into Quantity before announcing ReturnQuantity, so a listener
                // on either property sees the two already equal.
                Quantity = value;
                RaisePropertyChanged(nameof(ReturnQuantity));
            }
        }

        public double PriceNoTax { get; set; }   // مخفي
        public double PriceWithTax { get; set; }   // مخفي
        public double ItemDisplayPrice { get; set; } // ← مخفي (pri-unitPrice)

        public double Discount
        {
            get => _discount;
            set { if (_discount == value) return; _discount = value; RaisePropertyChanged(nameof(Discount)); }
        }

        // ← مخفي من الشاشة — pri-priceNoTax في البروسيجر
        public double Tax
        {
            get => _tax;
            set { if (_tax == value) return; _tax = value; RaisePropertyChanged(nameof(Tax)); }
        }

        // ← مخفي من الشاشة — pri-total في البروسيجر
        public double SubTotal
        {
            get => _subTotal;
            set { if (_subTotal == value) return; _subTotal = value; RaisePropertyChanged(nameof(SubTotal)); }
        }

        // ← مخفي من الشاشة — pri-priceNoTaxTotal
        public double priceNoTaxTotal { get; set; }

        // ← مخفي من الشاشة — pri-net
        public double priceAfterDiscount { get; set; }

        // ← مخفي من الشاشة
        public double BuyPrice { get; set; }
        public double ItemCoast { get; set; }
        public double ItemProfit { get; set; }

        public bool IsSellTaxIncluded { get; set; }
        public bool IsSellTaxApplied { get; set; }

        /// <summary>الكمية الأصلية في الفاتورة الأصلية</summary>
        public double OriginalQuantity { get; set; }

        /// <summary>الكمية التي تم إرجاعها سابقاً</summary>
        public double PreviousReturnedQuantity { get; set; }

        /// <summary>الحد الأقصى لما يمكن إرجاعه الآن</summary>
        public double MaxReturnableQuantity =>
            OriginalQuantity > 0
                ? Math.Max(0, OriginalQuantity - PreviousReturnedQuantity)
                : double.MaxValue;

        /// <summary>الخصم الأصلي للسطر من الفاتورة الأصلية (نسبة أو قيمة)</summary>
        public double OriginalLineDiscount { get; set; }
    }
}
