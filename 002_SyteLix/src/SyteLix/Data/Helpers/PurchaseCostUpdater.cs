using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;

namespace SyteLix.Data.Helpers;

/// <summary>
/// يعيد احتساب آخر سعر شراء ومتوسطه لكل صنف من سطور فواتير المشتريات غير المعلّقة.
/// سعر الوحدة صافي خصم السطر وبدون ضريبة، وآخر سعر من أحدث فاتورة (بالتاريخ ثم الرقم).
/// </summary>
public static class PurchaseCostUpdater
{
    public static async Task RecalculateAsync(SyteLixContext context, List<long> itemIds)
    {
        var ids = itemIds?.Where(i => i > 0).Distinct().ToList() ?? new List<long>();
        if (ids.Count == 0) return;

        var lines = await (from d in context.BuyBillDetail.AsNoTracking()
                           join b in context.BuyBill.AsNoTracking() on d.BuyBillId equals b.Id
                           where !b.IsSusbend && ids.Contains(d.ItemId)
                           select new { d.ItemId, b.BillDate, BillId = b.Id, d.Quantity, d.BuyPriceNoTax, d.Discount })
                          .ToListAsync();

        var items = await context.StockItems.Where(x => ids.Contains(x.Id)).ToListAsync();
        foreach (var item in items)
        {
            var mine = lines.Where(l => l.ItemId == item.Id).ToList();
            // An item with no purchase left keeps the prices it had.
            if (mine.Count == 0) continue;

            static double UnitPrice(double qty, double price, double discount)
                => qty > 0 ? (qty * price - discount) / qty : price;

            var last = mine.OrderByDescending(l => l.BillDate).ThenByDescending(l => l.BillId).First();
            item.LastBuyPrice = Math.Round(UnitPrice(last.Quantity, last.BuyPriceNoTax, last.Discount), 4);

            var qty = mine.Where(l => l.Quantity > 0).Sum(l => l.Quantity);
            item.MidBuyPrice = qty > 0
                ? Math.Round(mine.Where(l => l.Quantity > 0).Sum(l => l.Quantity * l.BuyPriceNoTax - l.Discount) / qty, 4)
                : item.LastBuyPrice;
        }
        await context.SaveChangesAsync();
    }
}
