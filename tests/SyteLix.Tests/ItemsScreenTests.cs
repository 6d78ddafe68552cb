using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The items screen's jobs: ItemsModuleVM takes a SyncWindow, so these make the repository calls
/// it makes, in its order, on a real StockItemRepository.
/// </summary>
public class ItemsScreenTests
{
    // SaveItem's steps: a code another item holds turns the save into an update of that item.
    private static async Task SaveAsTheScreenDoes(StockItemRepository repo, LocalStockItemDto item)
    {
        var existing = await repo.IsItemCodeExistsAsync(item.ItemCode, item.GId);
        if (existing != null)
            item.Id = existing.Id;
        // Only a new item starts with its opening quantity. An update keeps the stored quantity,
        // as the 5 checked below shows.
        if (item.Id <= 0)
            item.CurrentQuantity = item.OpeningQuantity;
        Assert.True(await repo.SaveLocalItemAsync(item));
    }

    [Fact]
    public async Task New_item_takes_the_next_code_and_a_second_form_with_that_code_updates_it()
    {
        using var t = new TestDb();
        t.AddItem("00041", 0);
        using var db = t.Open();
        var repo = new StockItemRepository(db);

        // After 00041 the next code is 00042, so the second form below clashes with this item.
        var form = new LocalStockItemDto { ItemCode = await repo.GenerateNextItemCodeAsync(), ItemName = "شاي", OpeningQuantity = 5 };
        await SaveAsTheScreenDoes(repo, form);
        await SaveAsTheScreenDoes(repo, new LocalStockItemDto { ItemCode = "00042", ItemName = "شاي أخضر", OpeningQuantity = 5 });

        var found = await repo.GetLocalItemByCodeAsync("00042");
        // There is still one row with the first item's Id and the second form's name. The count of
        // 2 includes 00041.
        Assert.Equal((form.Id, "شاي أخضر", 5d), (found!.Id, found.ItemName, found.CurrentQuantity));
        Assert.Equal(2, await db.StockItems.CountAsync());
    }

    [Fact]
    public async Task Item_with_movements_is_kept_and_one_without_is_deleted()
    {
        using var t = new TestDb();
        var sold = t.AddItem("00001", 10);
        var unused = t.AddItem("00002", 3);
        using var db = t.Open();
        // The sale gives "sold" a movement; "unused" has none.
        await new SellBillRepository(db).SaveNewBillAsync(TestDb.Sale(sold.Id, 1), 1);
        var repo = new StockItemRepository(db);

        // DeleteItem refuses when the count is above 0 and deletes only otherwise.
        Assert.True(await repo.IsItemmovmentExistsAsync(sold.Id, sold.GId) > 0);
        Assert.True(await repo.IsItemmovmentExistsAsync(unused.Id, unused.GId) == 0);
        Assert.True(await repo.DeleteLocalItemAsync(unused.Id));

        Assert.Null(await repo.GetLocalItemByCodeAsync("00002"));
        Assert.Equal("00001", Assert.Single(await repo.GetAllActiveAsync()).Barcode);
        Assert.Equal("00001", Assert.Single(await repo.GetItemsByCategoryAsync(0)).Barcode);
        // The ItemDeleted history entry stays after the item itself is gone.
        Assert.Equal((int)StockMoveType.ItemDeleted, Assert.Single(await repo.GetItemHistoryAsync(unused.Id)).MoveType);
    }

    [Fact]
    public async Task Item_history_lists_its_movements_oldest_first_within_the_dates()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 0);
        var other = t.AddItem("00002", 0);
        using var db = t.Open();
        // The days are out of order and another item's entry is mixed in, so the check covers both
        // the sorting and the filter. QtyIn equals the day to tell the rows apart.
        foreach (var (id, day) in new[] { (item.Id, 3), (item.Id, 1), (other.Id, 2), (item.Id, 2) })
            await StockHistory.LogAsync(db, new StockHistoryEntry
            {
                ItemId = id, ItemCode = "", ItemName = "", RefType = "", Notes = "",
                MoveType = StockMoveType.ManualAdjust, MoveDate = new DateTime(2026, 1, day), QtyIn = day
            });
        var repo = new StockItemRepository(db);

        Assert.Equal(new[] { 1d, 2d, 3d }, (await repo.GetItemHistoryAsync(item.Id)).Select(m => m.QtyIn));
        // The window passes the day after the chosen end date, so "to" is exclusive.
        var day2 = await repo.GetItemHistoryAsync(item.Id, new DateTime(2026, 1, 2), new DateTime(2026, 1, 3));
        Assert.Equal(2d, Assert.Single(day2).QtyIn);
    }

    [Fact]
    public async Task Excel_row_updating_an_item_keeps_its_branch_store_and_year()
    {
        using var t = new TestDb();
        t.AddItem("00001", 0);
        using var db = t.Open();
        var stored = await db.StockItems.SingleAsync();
        (stored.BranchId, stored.StoreId, stored.Year) = (7, 3, 2026);
        await db.SaveChangesAsync();

        using var book = new ClosedXML.Excel.XLWorkbook();
        var sheet = book.AddWorksheet("items");
        // Row 1 is a header; the item data is in row 2.
        sheet.Cell(1, 1).Value = "code";
        sheet.Cell(2, 1).Value = "00001";
        sheet.Cell(2, 2).Value = "شاي";
        sheet.Cell(2, 3).Value = "4";
        sheet.Cell(2, 4).Value = "1٬250٫50"; // #,##0.00 under Arabic regional settings
        var rows = SyteLix.Wpf.Views.Stock.ItemsExcelImport.ReadRows(sheet);
        Assert.True(await SyteLix.Wpf.Views.Stock.ItemsExcelImport.ImportAsync(new StockItemRepository(db), await db.Branches.SingleAsync(),
            rows, new Progress<SyteLix.Wpf.Views.Stock.ImportStep>()));

        var item = await db.StockItems.AsNoTracking().SingleAsync();
        // "1٬250٫50", written with the Arabic separators, is read as 1250.5.
        Assert.Equal((7L, 3L, 2026, "شاي", 1250.5), (item.BranchId, item.StoreId, item.Year, item.ItemName, item.DisplaySellPrice));
    }
}
