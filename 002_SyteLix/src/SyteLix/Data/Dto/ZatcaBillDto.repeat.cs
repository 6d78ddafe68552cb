// A repeat of ZatcaInvoiceType (ZatcaEnums.cs holds the fuller copy, with All); kept out of the build.
namespace SyteLix.Data.Dto;

// نوع الفاتورة
public enum ZatcaInvoiceType
{
    Simplified = 1,
    Standard = 2,
    SimplifiedReturn = 3,
    StandardReturn = 4
}
