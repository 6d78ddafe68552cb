using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The reports screen's purchases tab. ReportsVM gets its context from BillAuditUi.CreateContext,
/// which goes through App, so these run the calls it makes on a test database.
/// </summary>
public class BillAuditTests
{
    [Fact]
    public async Task Purchase_list_opens_the_bill_and_recalculation_restores_the_buy_prices()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 0);
        using var db = t.Open();
        // The stock log starts when the item is created, as the items screen records it.
        db.StockMovements.Add(new StockHistoryEntry { ItemId = item.Id, ItemCode = "", ItemName = "", MoveType = StockMoveType.ItemCreated,
            MoveDate = DateTime.Now.AddDays(-1), RefType = "StockItem", Notes = "", CreatedBy = "" });
        await db.SaveChangesAsync();
        var bill = new BuyBillDto
        {
            EmpId = 1, EmpName = "admin", Total = 24,
            BuyBillDetailDtos = new() { new BuyBillDetailDto { ItemId = item.Id, ItemName = "صنف", Quantity = 4, PriceNoTax = 6, SubTotal = 24 } }
        };
        await ((IBuyBillRepository)new BuyBillRepository(db)).SaveNewBillAsync(bill, 0);

        // ApplyFilterAsync: today's purchases for every employee.
        var row = Assert.Single(await BillInspector.GetPurchaseListAsync(db, DateTime.Today, DateTime.Today, null));
        Assert.Equal((BillKind.Purchase, bill.Id, 1, 4d, AuditLevel.Ok), (row.Kind, row.Id, row.ItemsCount, row.TotalQuantity, row.StockStatus));
        Assert.Empty(await BillInspector.GetPurchaseListAsync(db, DateTime.Today, DateTime.Today, 2));

        // OpenBillCommand → BillAuditUi.OpenAsync shows this view in BillDetailsWindow.
        var view = await BillInspector.GetPurchaseBillAsync(db, row.Id);
        Assert.Equal((AuditLevel.Ok, 4d, 6d), (view!.OverallLevel, Assert.Single(view.Lines).Quantity, view.Lines[0].UnitPrice));

        // RecalcBuyPricesCommand → BillAuditUi.RecalculateBuyPricesAsync: every item on a saved
        // purchase gets its prices back from the bills; the inventory tab then reloads.
        await db.StockItems.ExecuteUpdateAsync(s => s.SetProperty(i => i.LastBuyPrice, 1).SetProperty(i => i.MidBuyPrice, 1));
        using (var ctx = t.Open())
        {
            var ids = await (from d in ctx.BuyBillDetail join b in ctx.BuyBill on d.BuyBillId equals b.Id where !b.IsSusbend select d.ItemId).Distinct().ToListAsync();
            await PurchaseCostUpdater.RecalculateAsync(ctx, ids);
        }
        var stock = (await BillInspector.GetInventoryAsync(db)).Single(r => r.Id == item.Id);
        Assert.Equal((6d, 6d, 1, 4d), (stock.LastBuyPrice, stock.MidBuyPrice, stock.PurchaseBills, stock.PurchasedQty));
    }

    [Fact]
    public async Task Sales_list_shows_a_synced_bill_as_posted_and_a_held_sale_as_no_stock_mismatch()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        db.StockMovements.Add(new StockHistoryEntry { ItemId = item.Id, ItemCode = "", ItemName = "", MoveType = StockMoveType.ItemCreated,
            QtyIn = 10, MoveDate = DateTime.Now.AddDays(-1), RefType = "StockItem", Notes = "", CreatedBy = "" });
        await db.SaveChangesAsync();
        var sales = new SellBillRepository(db);
        var synced = TestDb.Sale(item.Id, 2, payType: 2);
        await sales.SaveNewBillAsync(synced, 1);
        await db.SellBills.Where(b => b.Id == synced.Id).ExecuteUpdateAsync(s => s.SetProperty(b => b.IsSync, true));
        var held = TestDb.Sale(item.Id, 1, suspended: true);
        await sales.SaveNewBillAsync(held, 1);

        // ApplyFilterAsync on the sales tab, then the held bill opened.
        var rows = await BillInspector.GetSalesListAsync(db, DateTime.Today, DateTime.Today, null);
        var posted = rows.Single(r => r.Id == synced.Id);
        var suspended = rows.Single(r => r.Id == held.Id);
        Assert.Equal(("مرحّلة", AuditLevel.Ok, "آجل"), (posted.SyncText, posted.StockStatus, posted.PayMethod));
        Assert.Equal(("غير مرحّلة", AuditLevel.Ok, "معلّقة"), (suspended.SyncText, suspended.StockStatus, suspended.StockStatusText));
        Assert.Equal(AuditLevel.Info, (await BillInspector.GetSalesBillAsync(db, held.Id))!.OverallLevel);
    }
}
