using SyteLix.Data.Entities;

namespace SyteLix.Data.Helpers;

/// <summary>
/// The document behind a stock movement: its type (SellBill, ReturnSellBill, BuyBill,
/// StockItem), its id and number, and an optional note.
/// </summary>
public sealed record StockRef(string RefType, long RefId, long RefNumber, string? Notes)
{
    public void ApplyTo(StockHistoryEntry movement)
    {
        movement.RefType = RefType;
        movement.RefId = RefId;
        movement.RefNumber = RefNumber;
        movement.Notes = Notes ?? "";
    }
}
