using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SyncServer;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// Each sync job built and called as SyncWindow does, against the head-office stand-in started
/// in-process with its own data.
/// </summary>
public class SyncJobTests : IAsyncLifetime
{
    private const int BranchId = 7;
    private static readonly Guid TeaGId = Guid.NewGuid();
    private HeadOfficeServer _server;

    private string Url => _server.Url;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server loaded with
    /// this data.
    /// </summary>
    public Task InitializeAsync()
    {
        var file = Path.Combine(Path.GetTempPath(), $"sync-data-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            Branches = new[] { new { Id = BranchId, StoreId = 3, BranchName = "فرع الرياض", StoreName = "المتجر", enableVat = true, CurrentYear = 2026 } },
            Employees = new[] { new { Id = 4, EmpName = "سالم", UserName = "salem", Password = "1234", MaxDiscount = 10.0 } },
            MainCategories = new[] { new { Id = 2, CategryName = "مشروبات", DisplayOrder = 1 } },
            Customers = new[] { new { Id = 9, CustomerName = "عميل الفرع", Phone = "0501111111", BranchId } },
            Suppliers = new[] { new { Id = 6, SupplierName = "مورد الفرع", Phone = "0112222222", BranchId, GId = Guid.NewGuid() } },
            Items = new[] { new { Id = 30, GId = TeaGId, ItemCode = "A1", ItemName = "شاي", DisplaySellPrice = 5.75, PackageName = "حبة", CurrentQuantity = 100.0, IsStockRequired = true, BranchId } },
        }));
        // Port 0 lets the OS choose a free port, and Url reports it. The file is deleted right
        // after Start, so the data must already be loaded by then.
        try { _server = HeadOfficeServer.Start("http://127.0.0.1:0", file); }
        finally { File.Delete(file); }
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    /// <summary>
    /// The proxy gets its own repository on the same context as the service it serves.
    /// </summary>
    private static StoreProxy ProxyOf(SyteLixContext db) => new(new StockItemRepository(db));

    // ---------- downloads into an empty database ----------

    [Fact]
    public async Task Branch_download_fills_the_empty_branch_table()
    {
        // Without a branch the branch table starts empty, and the download is its only source.
        using var t = new TestDb(withBranch: false);
        using var db = t.Open();

        int n = await new BranchSyncService(new BranchRepository(db), ProxyOf(db)).SyncAsync(Url, BranchId);

        Assert.Equal(1, n);
        var branch = await db.Branches.AsNoTracking().SingleAsync();
        Assert.Equal((7L, 3L, "فرع الرياض", true), (branch.Id, branch.StoreId, branch.BranchName, branch.enableVat));
    }

    [Fact]
    public async Task Branch_unknown_to_the_server_keeps_the_local_branch()
    {
        using var t = new TestDb();
        using var db = t.Open();

        // A branch id the server doesn't know brings down nothing, and the local branch is kept.
        int n = await new BranchSyncService(new BranchRepository(db), ProxyOf(db)).SyncAsync(Url, 99);

        Assert.Equal(0, n);
        Assert.Equal("الفرع الرئيسي", (await db.Branches.AsNoTracking().SingleAsync()).BranchName);
    }

    [Fact]
    public async Task Employee_download_fills_the_employees_who_can_then_log_in()
    {
        using var t = new TestDb(withBranch: false);
        using var db = t.Open();

        await new EmployeeSyncService(new EmployeeRepository(db), ProxyOf(db)).SyncAsync(Url, BranchId);

        var login = await new EmployeeRepository(db).CheckEmployee("salem", "1234");
        // The id and MaxDiscount come from the server, and the downloaded password works for
        // login.
        Assert.Equal((4L, 10d), (login.Single().Id, login.Single().MaxDiscount));
    }

    [Fact]
    public async Task Category_download_fills_the_main_categories()
    {
        using var t = new TestDb(withBranch: false);
        using var db = t.Open();

        await new MainCategoriesyncService(new MainCategoriesRepository(db), ProxyOf(db)).SyncAsync(Url, BranchId);

        var category = await db.MainCategories.AsNoTracking().SingleAsync();
        // Downloaded categories are marked as added by "sync".
        Assert.Equal((2L, "مشروبات", "sync"), (category.Id, category.CategryName, category.AddedBy));
    }

    [Fact]
    public async Task Item_download_fills_the_items_marked_synced()
    {
        using var t = new TestDb(withBranch: false);
        using var db = t.Open();

        int n = await new ItemSyncService(new StockItemRepository(db), ProxyOf(db), db).SyncAsync(Url, BranchId);

        Assert.Equal(1, n);
        var item = await db.StockItems.AsNoTracking().SingleAsync();
        // The item keeps the server's id and GId, and is marked synced, not locally inserted.
        Assert.Equal((30L, TeaGId, "A1", true, false), (item.Id, item.GId, item.ItemCode, item.Issync, item.Localinserted));
    }

    // ---------- uploads, then the server list comes down ----------

    [Fact]
    public async Task Customer_sync_uploads_the_new_local_customer_and_takes_the_server_list()
    {
        using var t = new TestDb(withBranch: false);
        using var db = t.Open();
        db.Customers.Add(new Customers { CustomerName = "عميل جديد", Phone = "+966 50 333 3333" });
        // FixNullValues runs before the save so the new row has no null columns.
        db.FixNullValues();
        await db.SaveChangesAsync();

        int n = await new CustomerSyncService(new CustomerRepository(db), ProxyOf(db)).SyncAsync(Url, BranchId);

        // Two rows come down: the server's customer 9 and the uploaded one. The server holds the
        // upload under this branch's id and gives it 10, and the local rows take the server's ids.
        Assert.Equal(2, n);
        var held = _server.Held("Customers").Single(c => (string)c["CustomerName"] == "عميل جديد");
        Assert.Equal(BranchId, (long)held["BranchId"]);
        var local = await db.Customers.AsNoTracking().OrderBy(c => c.Id).ToListAsync();
        Assert.Equal(new[] { 9L, 10L }, local.Select(c => c.Id));
    }

    [Fact]
    public async Task Supplier_sync_uploads_the_new_local_supplier_and_takes_the_server_list()
    {
        using var t = new TestDb(withBranch: false);
        using var db = t.Open();
        var mine = new Suppliers { SupplierName = "مورد جديد", Phone = "0553333333" };
        db.Suppliers.Add(mine);
        db.FixNullValues();
        await db.SaveChangesAsync();

        int n = await new SupplierSyncService(new SupplierRepository(db), ProxyOf(db)).SyncAsync(Url, BranchId);

        // The upload is matched back by GId. The server already held supplier 6, so the new one
        // comes down as 7, with this branch's id.
        Assert.Equal(2, n);
        Assert.Contains(_server.Held("Suppliers"), s => (string)s["GId"] == mine.GId.ToString());
        var local = await db.Suppliers.AsNoTracking().SingleAsync(s => s.GId == mine.GId);
        Assert.Equal((BranchId, 7L), (local.BranchId, local.Id));
    }

    [Fact]
    public async Task Item_upload_sends_the_new_item_marks_it_synced_and_the_download_keeps_it()
    {
        using var t = new TestDb();
        using var db = t.Open();
        var repo = new StockItemRepository(db);
        var dto = new LocalStockItemDto { ItemCode = "B2", ItemName = "قهوة", DisplaySellPrice = 20, PackageName = "حبة", BranchId = BranchId, StoreId = 3 };
        Assert.True(await repo.SaveLocalItemAsync(dto));
        var service = new ItemSyncService(repo, ProxyOf(db), db);

        // Upload, mark the sync relation, then download. Nothing is left in error or unsynced. The
        // download brings 2 items (the server's A1 and the new B2), and the local copy is no
        // longer marked updated.
        int pushed = await service.UploadItems(Url, BranchId, null);
        await service.UpdateSyncRelation();
        Assert.Empty(await repo.GetAllSyncedErrorAsync());
        int pulled = await service.SyncAsync(Url, BranchId);

        Assert.Equal((1, 2), (pushed, pulled));
        Assert.Contains(_server.Held("Items"), i => (string)i["ItemCode"] == "B2" && (string)i["GId"] == dto.GId.ToString());
        var local = await db.StockItems.AsNoTracking().SingleAsync(i => i.GId == dto.GId);
        Assert.Equal(("قهوة", true, false), (local.ItemName, local.Issync, local.IsUpdated));
        Assert.Empty(await repo.GetAllNotSyncedAsync());
    }

    private static async Task<SellBillDto> SellAsync(SyteLixContext db, long itemId)
    {
        // 2 units at 11.5 give the total of 23.
        var bill = new SellBillDto
        {
            PaymentTypeID = 1, EmpId = 1, EmpName = "admin", Total = 23,
            SellBillDetailDtos = new ObservableCollection<SellBillDetailDto>
            {
                new() { ItemId = itemId, ItemName = "صنف", Quantity = 2, PriceNoTax = 10, ItemDisplayPrice = 11.5, IsSellTaxApplied = true, IsSellTaxIncluded = true }
            }
        };
        await new SellBillRepository(db).SaveNewBillAsync(bill, 1);
        return bill;
    }

    [Fact]
    public async Task Sell_bill_upload_sends_the_bill_with_its_lines_and_marks_it_synced()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        var bill = await SellAsync(db, item.Id);

        int n = await new SellBillsService(new SellBillRepository(db), ProxyOf(db), new StockItemRepository(db)).SyncAsync(Url, BranchId);

        Assert.Equal(1, n);
        var held = _server.Held("SellBills").Single();
        Assert.Equal(bill.BillNumber, (long)held["BillNumber"]);
        // Each line carries the item's GId as GItemId, not the local item id.
        Assert.Equal(item.GId.ToString(), (string)held["SellBillDetails"][0]["GItemId"]);
        Assert.True((await db.SellBills.AsNoTracking().SingleAsync()).IsSync);
    }

    [Fact]
    public async Task Return_bill_upload_sends_the_return_with_its_lines_and_marks_it_synced()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        var sale = await SellAsync(db, item.Id);
        await new ReturnSellBillRepository(db).SaveReturnSellBillAsync(new ReturnSellBillDto
        {
            SellBillId = sale.Id, BillNumber = sale.BillNumber, EmpId = 1, PayMethodId = "Cash", Total = 11.5,
            Details = new ObservableCollection<ReturnSellBillDetailDto>
            {
                new() { ItemId = item.Id, ItemName = "صنف", Quantity = 2, ReturnQuantity = 1, ItemDisplayPrice = 11.5 }
            }
        }, 1);

        int n = await new ReturnSellBillsService(new ReturnSellBillRepository(db), ProxyOf(db), new StockItemRepository(db)).SyncAsync(Url, BranchId);

        Assert.Equal(1, n);
        var held = _server.Held("ReturnSellBills").Single();
        // The line carries the returned 1, not the 2 sold.
        Assert.Equal(1d, (double)held["Details"][0]["Quantity"]);
        Assert.True((await db.ReturnSellBills.AsNoTracking().SingleAsync()).IsSync);
    }

    [Fact]
    public async Task Buy_bill_upload_syncs_suppliers_first_then_sends_the_bill_and_marks_it_synced()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 0);
        using var db = t.Open();
        var bill = new BuyBillDto
        {
            EmpId = 1,
            BuyBillDetailDtos = new ObservableCollection<BuyBillDetailDto>
            {
                new() { ItemId = item.Id, ItemName = "صنف", Quantity = 4, PriceNoTax = 6, SubTotal = 24 }
            }
        };
        await new BuyBillRepository(db).SaveNewBillAsync(bill, 0, null);
        var proxy = ProxyOf(db);

        // The supplier job is handed in so suppliers sync before the bill. The empty supplier
        // table then holds the server's supplier, and the server's last buy bill number matches
        // the local one.
        int n = await new BuyBillSyncService(new BuyBillRepository(db), new SupplierSyncService(new SupplierRepository(db), proxy), proxy)
            .SyncAsync(Url, BranchId);

        Assert.Equal(1, n);
        // This job's JSON uses lower-case names for the lines and their quantity.
        Assert.Equal(4d, (double)_server.Held("BuyBills").Single()["details"][0]["quantity"]);
        Assert.True((await db.BuyBill.AsNoTracking().SingleAsync()).IsSync);
        Assert.Equal("مورد الفرع", (await db.Suppliers.AsNoTracking().SingleAsync()).SupplierName);
        Assert.Equal(bill.BillNumber, await proxy.GetLastBuyBillNumberAsync(Url, BranchId));
    }

    [Fact]
    public async Task Bills_uploaded_to_the_head_office_keep_their_stock_after_the_next_item_download()
    {
        using var t = new TestDb();
        using var db = t.Open();
        var proxy = ProxyOf(db);
        var items = new ItemSyncService(new StockItemRepository(db), proxy, db);
        await items.SyncAsync(Url, BranchId);
        var tea = await db.StockItems.AsNoTracking().SingleAsync();

        // Sell 2, return 1, buy 10 (100 - 2 + 1 + 10), upload each, then download the items.
        var sale = await SellAsync(db, tea.Id);
        await new ReturnSellBillRepository(db).SaveReturnSellBillAsync(new ReturnSellBillDto
        {
            SellBillId = sale.Id, BillNumber = sale.BillNumber, EmpId = 1, PayMethodId = "Cash", Total = 11.5,
            Details = { new ReturnSellBillDetailDto { ItemId = tea.Id, ItemName = "شاي", Quantity = 2, ReturnQuantity = 1, ItemDisplayPrice = 11.5 } }
        }, 1);
        var buy = new BuyBillRepository(db);
        BuyBillDto Purchase(double qty, bool held) => new()
        {
            EmpId = 1, IsSusbend = held,
            BuyBillDetailDtos = { new BuyBillDetailDto { ItemId = tea.Id, ItemName = "شاي", Quantity = qty, PriceNoTax = 4, SubTotal = 4 * qty } }
        };
        await buy.SaveNewBillAsync(Purchase(10, false), 0, null);
        // A held purchase of 7 is uploaded too and moves nothing until it is saved final.
        var held = Purchase(7, true);
        await buy.SaveNewBillAsync(held, 0, null);
        // The item's price changes after the sale, so the item goes up again before the bills.
        var stockItems = new StockItemRepository(db);
        var form = await stockItems.GetLocalItemByCodeAsync("A1");
        form!.DisplaySellPrice = 6;
        Assert.True(await stockItems.SaveLocalItemAsync(form));
        await items.UploadItems(Url, BranchId, null);
        await items.UpdateSyncRelation();
        await new SellBillsService(new SellBillRepository(db), proxy, new StockItemRepository(db)).SyncAsync(Url, BranchId);
        await new ReturnSellBillsService(new ReturnSellBillRepository(db), proxy, new StockItemRepository(db)).SyncAsync(Url, BranchId);
        var buySync = new BuyBillSyncService(new BuyBillRepository(db), new SupplierSyncService(new SupplierRepository(db), proxy), proxy);
        await buySync.SyncAsync(Url, BranchId);
        await items.SyncAsync(Url, BranchId);
        // The item download replaces the local quantity with the server's. 109 = 100 − 2 + 1 + 10
        // therefore shows the server applied the sale, the return and the final purchase once
        // each, and not the held purchase.
        Assert.Equal(109, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);

        held.IsSusbend = false;
        // Re-saving the held bill with its id as final adds its 7 locally. The next upload must
        // apply the 7 once on the server: 109 + 7 = 116.
        await buy.SaveNewBillAsync(held, held.Id, null);
        await buySync.SyncAsync(Url, BranchId);
        await items.SyncAsync(Url, BranchId);
        Assert.Equal(116, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
    }

    // ---------- the server is down ----------

    [Fact]
    public async Task Server_down_fails_the_job_with_a_classified_error_and_keeps_local_data()
    {
        // Binding port 0 finds a free port; stopping at once leaves nothing listening there, so
        // connections are refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var downUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var t = new TestDb();
        using var db = t.Open();

        var ex = await Assert.ThrowsAnyAsync<Exception>(() =>
            new BranchSyncService(new BranchRepository(db), ProxyOf(db)).SyncAsync(downUrl, BranchId));

        // SyncWindow's catch. The refused connection makes the classifier probe public hosts
        // first: without internet (as here) the kind is NoInternet, which is not retried; with
        // internet it is ServerUnreachable, retried before it fails.
        var error = SyncErrorClassifier.FromException(ex, "الفروع");
        Assert.Contains(error.Kind, new[] { SyncErrorKind.NoInternet, SyncErrorKind.ServerUnreachable });
        Assert.Equal("تنزيل بيانات الفرع", error.Operation);
        // The URL reported is the full request the branch job made to the down server.
        Assert.Equal(downUrl + "api/ApiItems/GetBranchData?BranchId=7", error.Url);
        // The failed job leaves the local branch 7 in place.
        Assert.Equal(7, (await db.Branches.AsNoTracking().SingleAsync()).Id);
    }
}
