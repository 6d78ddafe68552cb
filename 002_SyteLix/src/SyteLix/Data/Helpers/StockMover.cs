using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Helpers;

public sealed record StockMovementLine(
    long ItemId,
    double Quantity,
    double UnitPrice = 0);

/// <summary>
/// محرّك الحركة: يجمّع السطور حسب الصنف ويسجّل لكل صنف حركة واحدة،
/// ويعدّل الرصيد الجاري للصنف بكمية الحركة ويحفظ الكل مرة وحدة.
/// وفي الحركة الخارجة يمنع سحب ما يخلي الجاري محلياً سالباً.
/// </summary>
public static class StockMover
{
    public static async Task ApplyAsync(
        SyteLixContext context,
        IEnumerable<StockMovementLine> lines,
        StockDirection direction,
        StockMoveType moveType,
        StockRef? reference = null,
        string? modifiedBy = null)
    {
        // Lines with item id 0 or below, or zero quantity, are dropped; duplicates of one item
        // merge into one movement, e.g. 3 at 2.0 and 2 at 5.0 give Qty 5 and Cost 16 (a total,
        // written as the unit price 3.2).
        var groups = lines
            .Where(l => l.ItemId > 0 && l.Quantity != 0)
            .GroupBy(l => l.ItemId)
            .Select(g => (
                ItemId: g.Key,
                Qty: g.Sum(x => x.Quantity),
                Cost: g.Sum(x => x.Quantity * x.UnitPrice)))
            .ToList();
        // Nothing left after filtering means no movement is written and nothing is saved.
        if (groups.Count == 0) return;

        var now = DateTime.Now;
        var by = modifiedBy ?? "";
        // Quantities are added as given, so a negative line quantity lowers the grouped total of
        // either direction.
        var delta = direction switch
        {
            StockDirection.In => 1.0,
            StockDirection.Out => -1.0,
            _ => throw new ArgumentOutOfRangeException(nameof(direction)),
        };

        foreach (var g in groups)
        {
            // Other screens move stock through their own contexts: an item this context tracks and
            // this save has not changed is read again from the database; one changed earlier in the
            // same save (a bill edit reverses its old lines first) is kept as it is. An item not
            // tracked yet is read fresh by the lookup below.
            var tracked = context.StockItems.Local.FirstOrDefault(i => i.Id == g.ItemId);
            if (tracked != null && context.Entry(tracked).State == EntityState.Unchanged)
                await context.Entry(tracked).ReloadAsync();
            // Checks tracked entities first so an item already tracked in this context is reused.
            var item = context.StockItems.Local.FirstOrDefault(i => i.Id == g.ItemId)
                       ?? context.StockItems.FirstOrDefault(i => i.Id == g.ItemId);
            // Service items keep no stock, so their quantities are never moved.
            if (item is { IsStockRequired: false }) continue;

            // The movement carries the grouped quantity and its average unit price.
            var movement = new StockHistoryEntry
            {
                ItemId = g.ItemId,
                QtyIn = direction == StockDirection.In ? g.Qty : 0,
                QtyOut = direction == StockDirection.Out ? g.Qty : 0,
                UnitPrice = g.Qty != 0 ? g.Cost / g.Qty : 0,
                MoveType = moveType,
                MoveDate = now,
                CreatedBy = by,
            };
            reference?.ApplyTo(movement);
            context.StockMovements.Add(movement);

            // An unknown item still gets its movement row, but no stock check and no
            // recalculation.
            if (item == null) continue;

            // الحركة الخارجة ما لها أن تخلي الجاري محلياً سالباً.
            if (direction == StockDirection.Out)
            {
                var current = item.CurrentQuantity;
                // Throws before SaveChangesAsync, so movements added for earlier groups stay
                // unsaved in the context and must be discarded by the caller.
                if (current - g.Qty < 0)
                    throw new InvalidOperationException(
                        $"الكمية تسمح بـ {Math.Max(0, current):N0} {item.PackageName} فقط، والحركة طلبت {g.Qty:N0}");
            }

            movement.ItemGId = item.GId;
            movement.ItemCode = item.ItemCode ?? "";
            movement.ItemName = item.ItemName ?? "";
            movement.BalanceBefore = item.CurrentQuantity;
            item.CurrentQuantity += delta * g.Qty;
            movement.BalanceAfter = item.CurrentQuantity;
            item.ModifyDate = now;
        }

        // One save for all groups, so either every movement and stock update is stored or none.
        await context.SaveChangesAsync();
    }
}
