namespace SyteLix.Data.Import;

/// <summary>
/// One item read from an import file, before it becomes a StockItem.
/// </summary>
public class ImportedItemRow
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double SellPrice { get; set; }
    public double LastBuyPrice { get; set; }
}
