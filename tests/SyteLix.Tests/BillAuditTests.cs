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
}
