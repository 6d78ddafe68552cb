using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto;
using SyteLix.Data.Helpers;
using SyteLix.Data.Import;
using SyteLix.Data.Repositories;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The stock flow of the data layer, through the repositories as the screens call them.
/// </summary>
public class StockFlowTests
{
    [Fact]
    public async Task SellBill_is_numbered_moves_stock_out_and_logs_the_movement()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();

        var bill = TestDb.Sale(item.Id, 2);
        var id = await new SellBillRepository(db).SaveNewBillAsync(bill, 1);

        Assert.True(id > 0);
        // The first bill in an empty database is numbered 1, and the number is written back into
        // the DTO.
        Assert.Equal(1, bill.BillNumber);
        var saved = await db.SellBills.AsNoTracking().SingleAsync();
        // 2 units at a display price of 11.5 give 23. The amount paid equals the total.
        Assert.Equal(23, saved.Total, 2);
        Assert.Equal(23, saved.PayedAmount, 2);
        Assert.Equal(8, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
        var move = await db.StockMovements.AsNoTracking().SingleAsync();
        // One movement per line: the balance goes from 10 to 8. RefNumber is the bill number, not
        // the row id.
        Assert.Equal((StockMoveType.Sale, "SellBill", 1L, 2d, 10d, 8d),
            (move.MoveType, move.RefType, move.RefNumber, move.QtyOut, move.BalanceBefore, move.BalanceAfter));
        Assert.Equal(11.5, move.UnitPrice, 3);
    }

    [Fact]
    public async Task Suspended_bill_is_saved_without_moving_stock()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();

        // A suspended bill is saved, but it writes no movement and leaves the quantity at 10.
        await new SellBillRepository(db).SaveNewBillAsync(TestDb.Sale(item.Id, 3, suspended: true), 1);

        Assert.True((await db.SellBills.AsNoTracking().SingleAsync()).IsSusbend);
        Assert.Equal(10, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
        Assert.Empty(db.StockMovements);
    }

    [Fact]
    public async Task Sales_return_brings_stock_back_in()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        var sale = TestDb.Sale(item.Id, 4);
        await new SellBillRepository(db).SaveNewBillAsync(sale, 1);

        var ret = new ReturnSellBillDto
        {
            SellBillId = sale.Id, BillNumber = sale.BillNumber, EmpId = 1, PayMethodId = "Cash", Total = 11.5,
            Details = new ObservableCollection<ReturnSellBillDetailDto>
            {
                new() { ItemId = item.Id, ItemName = "صنف", Quantity = 4, ReturnQuantity = 1, ItemDisplayPrice = 11.5 }
            }
        };
        // 4 were sold out of 10, leaving 6. Returning 1 brings the quantity to 7, logged as a
        // SaleReturn from 6 to 7.
        await new ReturnSellBillRepository(db).SaveReturnSellBillAsync(ret, 1);

        Assert.Equal(1, ret.ReturnBillNumber);
        Assert.Equal(7, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
        var back = await db.StockMovements.AsNoTracking().SingleAsync(m => m.MoveType == StockMoveType.SaleReturn);
        Assert.Equal((1d, 6d, 7d, "ReturnSellBill"), (back.QtyIn, back.BalanceBefore, back.BalanceAfter, back.RefType));
    }

    /// <summary>
    /// SubTotal is set to qty × price, as the purchases screen fills it.
    /// </summary>
    private static BuyBillDto PurchaseOf(long itemId, double qty, double price, bool suspended = false) => new()
    {
        EmpId = 1,
        IsSusbend = suspended,
        BuyBillDetailDtos = new ObservableCollection<BuyBillDetailDto>
        {
            new() { ItemId = itemId, ItemName = "صنف", Quantity = qty, PriceNoTax = price, SubTotal = qty * price }
        }
    };

    [Fact]
    public async Task Purchase_moves_stock_in_and_recalculates_buy_prices()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 0);
        using var db = t.Open();
        var repo = new BuyBillRepository(db);

        await repo.SaveNewBillAsync(PurchaseOf(item.Id, 4, 6), 0, null);
        var second = PurchaseOf(item.Id, 2, 9);
        // Passing 10 as the last argument makes this bill's number 11.
        await repo.SaveNewBillAsync(second, 0, 10);
        // A suspended purchase must not move stock or change the prices: its 5 units at 100 would
        // show in both.
        await repo.SaveNewBillAsync(PurchaseOf(item.Id, 5, 100, suspended: true), 0, null);

        Assert.Equal(11, second.BillNumber);
        var stock = await db.StockItems.AsNoTracking().SingleAsync();
        Assert.Equal(6, stock.CurrentQuantity);
        Assert.Equal(9, stock.LastBuyPrice, 4);
        // 4 units at 6 plus 2 units at 9 cost 42 for 6 units, an average of 7. The last price is
        // the 9 of the newer bill.
        Assert.Equal(7, stock.MidBuyPrice, 4);
        Assert.Equal(2, await db.StockMovements.CountAsync(m => m.MoveType == StockMoveType.Purchase));
    }

    [Fact]
    public async Task Editing_a_purchase_reverses_its_old_lines()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 0);
        using var db = t.Open();
        var repo = new BuyBillRepository(db);
        var bill = PurchaseOf(item.Id, 4, 6);
        var id = await repo.SaveNewBillAsync(bill, 0, null);

        bill.BuyBillDetailDtos[0].Quantity = 3;
        // Saving with the bill's id reverses the old line (4 out, one PurchaseEditReverse) and
        // then applies the new 3. The result is 3, not 7.
        await repo.SaveNewBillAsync(bill, id, null);

        Assert.Equal(3, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
        Assert.Equal(1, await db.StockMovements.CountAsync(m => m.MoveType == StockMoveType.PurchaseEditReverse));
    }

    [Fact]
    public async Task StockMover_groups_lines_blocks_negative_stock_and_skips_service_items()
    {
        using var t = new TestDb();
        var stocked = t.AddItem("00001", 5);
        var service = t.AddItem("00002", 0, stockRequired: false);
        using var db = t.Open();

        // The two lines for the same item are merged. 3 + 2 = 5 out, and the unit price is
        // weighted: (3×2 + 2×5) / 5 = 3.2. The item that is not stock-required gets no movement
        // and stays at 0.
        await StockMover.ApplyAsync(db,
            new[] { new StockMovementLine(stocked.Id, 3, 2), new StockMovementLine(stocked.Id, 2, 5), new StockMovementLine(service.Id, 7) },
            StockDirection.Out, StockMoveType.Sale);

        var move = await db.StockMovements.AsNoTracking().SingleAsync();
        Assert.Equal((5d, 3.2, 0d), (move.QtyOut, move.UnitPrice, move.BalanceAfter));
        Assert.Equal(0, (await db.StockItems.AsNoTracking().SingleAsync(x => x.Id == service.Id)).CurrentQuantity);

        // The stock is now 0, so taking 1 more out must throw rather than go negative.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            StockMover.ApplyAsync(db, new[] { new StockMovementLine(stocked.Id, 1) }, StockDirection.Out, StockMoveType.Sale));
        Assert.Contains("الكمية تسمح", ex.Message);
    }

    [Fact]
    public async Task Bulk_update_changes_only_items_whose_flags_differ_and_reprices_them()
    {
        using var t = new TestDb();
        var a = t.AddItem("00001", 1, sellPrice: 115);
        var b = t.AddItem("00002", 1, sellPrice: 100);
        using (var db = t.Open())
        {
            var row = await db.StockItems.SingleAsync(x => x.Id == b.Id);
            row.IsSellTaxIncluded = false;
            await db.SaveChangesAsync();
        }
        using var ctx = t.Open();

        // Only a changes, because b is already tax-excluded. The old with-tax price 115 becomes
        // the no-tax price, and the with-tax price becomes 115 × 1.15 = 132.25. Issync is cleared
        // and IsUpdated is set, so the item goes up again.
        int changed = await new StockItemRepository(ctx).BulkUpdateItemsAsync(new[] { a.Id, b.Id }, BulkItemAction.SellTaxExcluded);

        Assert.Equal(1, changed);
        var updated = await ctx.StockItems.AsNoTracking().SingleAsync(x => x.Id == a.Id);
        Assert.Equal((false, 115d, 132.25, false, true), (updated.IsSellTaxIncluded, updated.SellPriceNoTax,
            updated.SellPriceWithTax, updated.Issync, updated.IsUpdated));
    }

    [Fact]
    public async Task Xml_import_reports_the_bad_row_merges_duplicates_and_inserts_the_rest()
    {
        using var t = new TestDb();
        t.AddItem("OLD", 1);
        var file = Path.Combine(Path.GetTempPath(), $"items-{Guid.NewGuid():N}.xml");
        // Two A1 rows merge into one. B2's non-numeric SellPrice makes it an issue and keeps it
        // out. C3, with an empty name, is skipped. That leaves A1 and D4 to insert.
        File.WriteAllText(file, """
            <Items>
              <Item><Code>A1</Code><Name>شاي</Name><Unit>كرتون</Unit><Factor>12</Factor><SellPrice>60</SellPrice><BuyPrice>40</BuyPrice></Item>
              <Item><Code>A1</Code><Name>شاي</Name><Unit>حبة</Unit><Factor>1</Factor><SellPrice>5.75</SellPrice><BuyPrice>4</BuyPrice></Item>
              <Item Code="B2" Name="قهوة" Unit="حبة" SellPrice="abc" BuyPrice="3" />
              <Item><Code>C3</Code><Name></Name></Item>
              <Item><Code>D4</Code><Name>سكر</Name><Unit>كيس</Unit><SellPrice>11.5</SellPrice></Item>
            </Items>
            """);
        try
        {
            var parsed = IasItemsXmlReader.Read(file);
            Assert.Equal((1, 1), (parsed.DuplicatesMerged, parsed.SkippedEmpty));
            Assert.Equal("B2", Assert.Single(parsed.Issues).Code);

            using var db = t.Open();
            // The options ItemsModuleVM.ImportFromXml passes: every flag on, the branch's ids and names.
            var branch = await new BranchRepository(db).GetBranchAsync();
            var result = await new StockItemRepository(db).ReplaceAllItemsFromImportAsync(parsed.Items, new ItemsImportOptions
            {
                IsSellTaxApplied = true, IsSellTaxIncluded = true, IsBuyTaxApplied = true, IsBuyTaxIncluded = true, IsStockRequired = true,
                BranchId = branch.Id, StoreId = branch.StoreId, Year = branch.CurrentYear, BranchName = branch.BranchName, StoreName = branch.StoreName
            });

            Assert.Equal(2, result.Inserted);
            Assert.Empty(result.Failed);
            var items = await db.StockItems.AsNoTracking().OrderBy(x => x.ItemCode).ToListAsync();
            Assert.Equal(new[] { "A1", "D4" }, items.Select(x => x.ItemCode));
            // The second A1 row's unit and prices are stored. With tax included, 5.75 / 1.15 = 5.0
            // and 4 / 1.15 ≈ 3.4783. The OLD item is gone, as the import replaces every item.
            Assert.Equal(("حبة", 5.75, 5.0), (items[0].PackageName, items[0].SellPriceWithTax, items[0].SellPriceNoTax));
            Assert.Equal((3L, 2026, "المتجر", 4d, 3.4783), (items[0].StoreId, items[0].Year, items[0].StoreName, items[0].BuyPriceWithTax, items[0].BuyPriceNoTax));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task Screens_open_together_move_the_stock_the_database_holds()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 5);
        // The purchases and sale screens, each with the context the locator gives it.
        using var purchases = t.Open();
        using var sales = t.Open();
        var buy = new BuyBillRepository(purchases);
        var sell = new SellBillRepository(sales);

        await buy.SaveNewBillAsync(PurchaseOf(item.Id, 5, 5), 0, null);
        await sell.SaveNewBillAsync(TestDb.Sale(item.Id, 5), 1);
        // Back to the 10 the purchases screen last saw.
        await buy.SaveNewBillAsync(PurchaseOf(item.Id, 5, 5), 0, null);
        // A sale past the stock is refused; the same screen then saves one that fits.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sell.SaveNewBillAsync(TestDb.Sale(item.Id, 11), 1));
        await sell.SaveNewBillAsync(TestDb.Sale(item.Id, 9), 1);

        using var db = t.Open();
        // 5 + 5 − 5 + 5 − 9 = 1. This holds only if each save reads the quantity from the
        // database, not from the row its own context saw earlier. The refused sale must also leave
        // its context able to save again.
        Assert.Equal(1, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
    }
}
