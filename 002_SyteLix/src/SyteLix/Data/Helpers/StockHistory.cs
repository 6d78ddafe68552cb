using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Helpers;

/// <summary>
/// كارت الصنف: يسجّل أحداث الصنف وحركاته في جدول StockMovements ويقرأها.
/// </summary>
public static class StockHistory
{
    /// <summary>
    /// Rows of one item from oldest to newest; from is inclusive and to exclusive, null leaves
    /// that end open.
    /// </summary>
    public static async Task<List<StockMovementDto>> GetItemHistoryAsync(
        SyteLixContext context, long itemId, DateTime? from, DateTime? to)
    {
        var query = context.StockMovements.AsNoTracking().Where(m => m.ItemId == itemId);
        if (from.HasValue)
            query = query.Where(m => m.MoveDate >= from.Value);
        if (to.HasValue)
            query = query.Where(m => m.MoveDate < to.Value);

        var rows = await query.OrderBy(m => m.MoveDate).ThenBy(m => m.Id).ToListAsync();
        return rows.Select(m => new StockMovementDto
        {
            MoveDate = m.MoveDate,
            MoveType = (int)m.MoveType,
            MoveTypeName = GetMoveTypeName(m.MoveType),
            RefType = m.RefType ?? "",
            RefNumber = m.RefNumber,
            QtyIn = m.QtyIn,
            QtyOut = m.QtyOut,
            BalanceBefore = m.BalanceBefore,
            BalanceAfter = m.BalanceAfter,
            UnitPrice = m.UnitPrice,
            Notes = m.Notes ?? "",
            CreatedBy = m.CreatedBy ?? ""
        }).ToList();
    }

    /// <summary>
    /// Stamps the row with the current time when it has none and saves it at once.
    /// </summary>
    public static async Task LogAsync(SyteLixContext context, StockHistoryEntry entry)
    {
        if (entry.MoveDate == default)
            entry.MoveDate = DateTime.Now;
        entry.CreatedBy ??= "";
        context.StockMovements.Add(entry);
        await context.SaveChangesAsync();
    }

    public static string GetMoveTypeName(StockMoveType type) => type switch
    {
        StockMoveType.HistoryStart => "بداية التسجيل",
        StockMoveType.ItemCreated => "إنشاء الصنف",
        StockMoveType.ItemEdited => "تعديل الصنف",
        StockMoveType.ManualAdjust => "تسوية/جرد يدوي",
        StockMoveType.ItemDeleted => "حذف الصنف",
        StockMoveType.CostChange => "تعديل السعر",
        StockMoveType.Sale => "بيع",
        StockMoveType.SaleEditReverse => "عكس حركة بيع",
        StockMoveType.SaleReturn => "مرتجع مبيعات",
        StockMoveType.Purchase => "شراء",
        StockMoveType.PurchaseEditReverse => "عكس حركة شراء",
        _ => type.ToString()
    };
}
