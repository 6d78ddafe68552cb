namespace SyteLix.Data.Import;

/// <summary>
/// The settings every imported item gets: its tax flags, whether it keeps stock, and the branch,
/// store and year it belongs to.
/// </summary>
public class ItemsImportOptions
{
    public bool IsSellTaxApplied { get; set; }
    public bool IsSellTaxIncluded { get; set; }
    public bool IsBuyTaxApplied { get; set; }
    public bool IsBuyTaxIncluded { get; set; }
    public bool IsStockRequired { get; set; }
    public long BranchId { get; set; }
    public long StoreId { get; set; }
    public int Year { get; set; }
    public string BranchName { get; set; } = "";
    public string StoreName { get; set; } = "";
}
