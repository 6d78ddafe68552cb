namespace SyteLix.Data.Dto;

/// <summary>
/// إجراء جماعي على الأصناف المحدّدة في شاشة الأصناف.
/// </summary>
public enum BulkItemAction
{
    // ---- الخصائص ----
    ToStock,       // سلعة
    ToService,     // خدمة
    SellTaxIncluded,
    SellTaxExcluded,
    SellNotTaxable,
    BuyTaxIncluded,
    BuyTaxExcluded,
    BuyNotTaxable
}
