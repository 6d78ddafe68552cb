/*
 * Carries company-wide settings as plain properties with no behaviour: identity and contact text,
 * address parts, tax and numbering values, feature switches and licence limits. The StringLength
 * attributes cap the marked strings at 100 characters, and the Display attributes supply Arabic
 * labels. Both take effect only where a DataAnnotations validator or a metadata-reading UI
 * processes the object, not on assignment.
 */
using System.ComponentModel.DataAnnotations;

namespace SyteLix.Data.Dto
{
    public class CompanyInfoDto
    {
        public long Id { get; set; }

        /// <summary>
        /// Each StringLength applies only to the property right after it; SalesBillFooter, Logo,
        /// VatNoSupplier and the later strings without one have no declared limit.
        /// </summary>
        [StringLength(100)]
        public string? Name { get; set; }

        [StringLength(100)]
        public string? NameEng { get; set; }

        [StringLength(100)]
        public string? CommercialRegister { get; set; }

        [StringLength(100)]
        public string? Phone { get; set; }

        [StringLength(100)]
        public string? Mobile { get; set; }

        [StringLength(100)]
        public string? Address { get; set; }

        [StringLength(100)]
        public string? AddressEng { get; set; }

        public bool IsRemember { get; set; }

        [StringLength(100)]
        public string? BackUp_Folder { get; set; }

        /// <summary>
        /// StartBillNumber is a length-limited string, so a caller that needs a number must parse
        /// it and handle text that does not parse.
        /// </summary>
        [StringLength(100)]
        public string? StartBillNumber { get; set; }

        public string? SalesBillFooter { get; set; }
        public string? Logo { get; set; }

        [StringLength(100)]
        public string? Currency { get; set; }

        [StringLength(100)]
        public string? VatNo { get; set; }
        public string? VatNoSupplier { get; set; }

        /// <summary>
        /// The explicit false equals the bool default, so this switch and every other flag in the
        /// class start off on a new instance.
        /// </summary>
        public bool EnableVat { get; set; } = false;
        public bool EnableDiscount { get; set; }
        public double DiscountAvg { get; set; }
        public bool EnableStockMinus { get; set; }
        public bool EnableEditBasicPrice { get; set; }
        public bool EnableWightItems { get; set; }
        public bool EnableOffers { get; set; }
        public bool BillSpritItemsInBiLL { get; set; }
        /// <summary>
        /// OrderOutPrinterType, WeightBarcodeType and SystemType are plain ints; this class gives
        /// their values no meaning and checks no range.
        /// </summary>
        public int OrderOutPrinterType { get; set; }
        public bool EBillPriceTax { get; set; }
        public bool EBarcodeWithTax { get; set; }
        public bool PrintDateBarcode { get; set; }
        public bool PrintBillCheckAmount { get; set; }

        [StringLength(100)]
        public string? GenCodeFrom { get; set; }

        [StringLength(100)]
        public string? GenCodeTo { get; set; }
        public int WeightBarcodeType { get; set; }
        public int SystemType { get; set; }
        public double OfferAvg { get; set; }
        public string ImgUrl { get; set; }
        /// <summary>
        /// TaxVal, TaxMul1, TaxMul2 and TaxMul3 are stored independently; nothing here derives one
        /// from another.
        /// </summary>
        public double TaxVal { get; set; }
        public double TaxMul1 { get; set; }
        public double TaxMul2 { get; set; }
        public bool IsRememberItemsDate { get; set; }
        public bool ActivateChangeFiscalYear { get; set; }
        public int NumDayExpireItemAlert { get; set; }
        public double TaxMul3 { get; set; }
        public bool EBillNote { get; set; }
        public bool EPricesIncludeTax { get; set; }
        public bool PricesByBranch { get; set; }
        public bool PrintTitleBranch { get; set; }

        /// <summary>
        /// These address parts and their Arabic Display labels match the address fields of
        /// CustomersDto.
        /// </summary>
        [Display(Name = "رقم المبنى")]
        public string BuildingNo { get; set; }

        [Display(Name = "إسم الشارع")]
        public string StreetName { get; set; }
        [Display(Name = "الحي")]
        public string Neighborhood { get; set; }
        [Display(Name = "المدينه")]
        public string City { get; set; }
        [Display(Name = "البلد")]
        public string Country { get; set; }
        [Display(Name = "الرمز البريدي")]
        public string PostalCode { get; set; }
        [Display(Name = "معلومات اضافيه")]
        public string AdditionalNo { get; set; }
        public string EmployeeName { get; set; }
        [Display(Name = "رقم الحساب")]
        public string? accountNumber { get; set; }
        public bool SharedItemsOnBranch { get; set; }
        public bool activItemModificationOnBranch { get; set; }
        public double CashPeriod { get; set; }
        public bool ShowUpdateLink { get; set; }
        public string SystemUrl { get; set; }
        /// <summary>
        /// AvailableUsers, AvailableBranches and AvailableStores are stored counts only; this class
        /// enforces none of them.
        /// </summary>
        public int AvailableUsers { get; set; }
        public bool systemforSeparateCompanies { get; set; }
        public string SystemUser { get; set; }
        public int AccTreeLevel { get; set; }
        public int AvailableBranches { get; set; }
        public int AvailableStores { get; set; }
        public bool IsNotifyBonds { get; set; }
        public bool HasAlert { get; set; }
        public string AlertMsg { get; set; }
        public string? LicencKey { get; set; }
        /// <summary>
        /// CurrentSpace and AllowedSpace are plain longs; no comparison between them happens here.
        /// </summary>
        public long CurrentSpace { get; set; }
        public long AllowedSpace { get; set; }
        public string? WebSite { get; set; }
        public string? CityEng { get; set; }
        public string? Email { get; set; }
        public string? StreetNameEng { get; set; }
        public int year { get; set; }
        public string? SystemLang { get; set; }
        /// <summary>
        /// Nullable, so null is distinct from 0 and readers must handle the unset case themselves.
        /// </summary>
        public int? NumRound { get; set; }
        public bool ShowPayedAndRemainInBill { get; set; }
        public bool AddItemAllStores { get; set; }
        public string? Rpttemplate { get; set; }
        public bool IsAutoPurchaseOrders { get; set; }
        public int CurrencyId { get; set; }
        public string? CurrencyName { get; set; }
        public string? CurrencyCode { get; set; }
        public string? Color { get; set; }
        public bool AllowWhatsAppInvoice { get; set; }
        public string SignatureImg { get; set; }
        /// <summary>
        /// LogoImage holds raw bytes alongside the string properties Logo and ImgUrl; nothing here
        /// keeps the three in step.
        /// </summary>
        public byte[]? LogoImage { get; set; }
    }
}
