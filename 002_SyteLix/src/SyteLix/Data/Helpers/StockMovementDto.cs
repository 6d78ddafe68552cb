namespace SyteLix.Data.Helpers;

/// <summary>
/// One row of an item's stock card as the history window shows it.
/// </summary>
public class StockMovementDto
{
    public DateTime MoveDate { get; set; }
    /// <summary>
    /// The StockMoveType number
    /// </summary>
    public int MoveType { get; set; }
    public string MoveTypeName { get; set; } = "";
    public string RefType { get; set; } = "";
    public long RefNumber { get; set; }
    public double QtyIn { get; set; }
    public double QtyOut { get; set; }
    public double BalanceBefore { get; set; }
    public double BalanceAfter { get; set; }
    public double UnitPrice { get; set; }
    public string Notes { get; set; } = "";
    public string CreatedBy { get; set; } = "";
}
