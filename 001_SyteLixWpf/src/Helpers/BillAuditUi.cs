using System.Windows;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Helpers;
using SyteLix.Wpf.Views.Reports;
using SyteLix.WPF.Helpers;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// واجهة تدقيق الفواتير: فتح فاتورة بيع أو شراء بتفاصيلها وملاحظات الفحص (BillInspector)،
/// وتنبيه عند فتح فاتورة شراء تحتاج مراجعة، وإعادة احتساب أسعار الشراء من فواتير الشراء.
/// </summary>
public static class BillAuditUi
{
    public static SyteLixContext CreateContext() => DbContextFactory.CreateContext();

    /// <summary>
    /// Recomputes the last and average buy price of every item bought on a saved (not suspended)
    /// purchase bill; returns how many items that is.
    /// </summary>
    public static async Task<int> RecalculateBuyPricesAsync()
    {
        using var ctx = CreateContext();
        var ids = await (from d in ctx.BuyBillDetail
                         join b in ctx.BuyBill on d.BuyBillId equals b.Id
                         where !b.IsSusbend
                         select d.ItemId).Distinct().ToListAsync();
        await PurchaseCostUpdater.RecalculateAsync(ctx, ids);
        return await ctx.StockItems.CountAsync(i => ids.Contains(i.Id));
    }

    /// <summary>Opens the bill with its lines and audit notes.</summary>
    public static async Task OpenAsync(BillKind kind, long id)
    {
        BillView bill;
        using (var ctx = CreateContext())
            bill = kind == BillKind.Sale
                ? await BillInspector.GetSalesBillAsync(ctx, id)
                : await BillInspector.GetPurchaseBillAsync(ctx, id);
        if (bill == null)
        {
            MessageBox.Show("الفاتورة غير موجودة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Show(bill);
    }

    /// <summary>
    /// Audits a purchase bill when it is opened; one that needs review (warning or error) is
    /// reported, with an offer to show its details.
    /// </summary>
    public static async Task CheckPurchaseBillOnOpenAsync(long id)
    {
        BillView bill;
        using (var ctx = CreateContext())
            bill = await BillInspector.GetPurchaseBillAsync(ctx, id);
        if (bill == null || bill.OverallLevel < AuditLevel.Warning) return;

        var notes = string.Join("\n", bill.Issues.Where(i => i.Level >= AuditLevel.Warning).Select(i => $"{i.Icon} {i.Title}"));
        if (MessageBox.Show($"{bill.AuditHeadline}\n\n{notes}\n\nعرض تفاصيل الفاتورة؟", "تدقيق فاتورة الشراء",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            Show(bill);
    }

    private static void Show(BillView bill)
    {
        new BillDetailsWindow(bill)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        }.ShowDialog();
    }
}
