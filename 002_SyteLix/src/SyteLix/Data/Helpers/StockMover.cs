using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Models;

namespace SyteLix.Data.Helpers;

public sealed record StockMovementLine(
    long ItemId,
    double Quantity,
    double UnitPrice = 0);

/// <summary>
/// محرّك الحركة: يجمّع السطور حسب الصنف ويسجّل لكل صنف حركة واحدة،
/// ثم يعيد حساب الجاري من كل حركات الصنف ويحفظ الكل مرة وحدة.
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
        // merge into one movement, e.g. 3 at 2.0 and 2 at 5.0 give Qty 5 and Cost 16 (a total, not
        // a unit price).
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
        var by = modifiedBy ?? LearningHelper.GetActiveUser();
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
            var movement = new StockMovement
            {
                ItemId = g.ItemId,
                Quantity = g.Qty,
                UnitPrice = g.Cost,
                Direction = StockMovement.ToDirectionInt(direction),
                MoveType = StockMovement.ToMoveTypeInt(moveType),
                Date = now,
                CreatedAt = now,
                ModifiedAt = now,
                CreatedBy = by,
                ModifiedBy = by,
            };
            reference?.ApplyTo(movement);
            context.StockMovements.Add(movement);

            // Checks tracked entities first so an item already changed in this context is reused
            // instead of queried again.
            var item = context.Items.Local.FirstOrDefault(i => i.Id == g.ItemId)
                       ?? context.Items.FirstOrDefault(i => i.Id == g.ItemId);
            // An unknown item still gets its movement row, but no stock check and no
            // recalculation.
            if (item == null) continue;

            // الحركة الخارجة ما لها أن تخلي الجاري محلياً سالباً.
            if (direction == StockDirection.Out)
            {
                // Only locations with a StockLimit are loaded; the outgoing check sums those
                // limits as the local stock.
                await context.Entry(item)
                    .Collection(i => i.Locations)
                    .Query()
                    .Where(l => l.StockLimit != null)
                    .LoadAsync();
                var current = item.Locations.Sum(l => l.StockLimit ?? 0);
                // Throws before SaveChangesAsync, so movements added for earlier groups stay
                // unsaved in the context and must be discarded by the caller.
                if (current - g.Qty < 0)
                    throw new InvalidOperationException(
                        $"الكمية تسمح بـ {Math.Max(0, current):N0} {item.Unit} فقط، والحركة طلبت {g.Qty:N0}");
            }

            // The database sum sees only saved movements, not the one just added; Direction 1
            // counts as incoming and every other value as outgoing.
            item.Stock = await context.StockMovements
                .Where(m => m.ItemId == g.ItemId)
                .SumAsync(m => m.Quantity * (m.Direction == 1 ? 1 : -1));
            item.ModifiedAt = now;
        }

        // One save for all groups, so either every movement and stock update is stored or none.
        await context.SaveChangesAsync();
    }
}
