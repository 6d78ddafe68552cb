using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// The branch this device works for: one row per device, downloaded from the head office with
    /// the server's id kept. It carries the shop's tax and address data printed on bills and the
    /// defaults of the sale screen (pay method, printer type, automatic discount).
    /// </summary>
    public class Branches
    {
        /// <summary>
        /// Unique Id key (the server's branch id)
        /// </summary>
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string StoreName { get; set; }
        public string BranchName { get; set; }
        public string BranchNameEng { get; set; }
        /// <summary>
        /// Whether bills of this branch carry VAT
        /// </summary>
        public bool enableVat { get; set; }
        public string VatNo { get; set; }
        public string CommercialRegister { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string Address { get; set; }
        public string AddressEng { get; set; }
        public string BuildingNo { get; set; }
        public string StreetName { get; set; }
        public string Neighborhood { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string AdditionalNo { get; set; }
        /// <summary>
        /// Text printed at the foot of sales bills
        /// </summary>
        public string SalesBillFooter { get; set; }
        /// <summary>
        /// Path of the logo file; LogoImage holds the picture itself when it is stored
        /// </summary>
        public string ImgUrl { get; set; }
        public byte[]? LogoImage { get; set; }
        /// <summary>
        /// Default payment method of a new bill: a payment id as text, or its name
        /// </summary>
        public string DefaultPayedMethod { get; set; }
        public string DefaultPrinterType { get; set; }
        /// <summary>
        /// Automatic bill discount in percent, applied when IsActivDiscount is set
        /// </summary>
        public double DiscountAvg { get; set; }
        public bool IsActivDiscount { get; set; }
        public int CurrentYear { get; set; }
        /// <summary>
        /// Last bill number used on the server, where new local numbering starts
        /// </summary>
        public long LastMaxBillNumber { get; set; }
    }
}
