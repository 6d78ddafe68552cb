using SyteLix.Data.Dto;
using SyteLix.Data.Repositories;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The home dashboard, the sales/purchase/inventory lists and the e-invoicing bill list.
/// </summary>
public class ReportsListTests
{
    [Fact]
    public async Task Dashboard_and_report_lists_read_todays_bills_and_the_stock()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 20);
        t.AddItem("00002", 3);
        using var db = t.Open();
        // The sale of 2 units comes to 23.00 including tax, as the dashboard total below shows.
        await new SellBillRepository(db).SaveNewBillAsync(TestDb.Sale(item.Id, 2), 1);
        // Called through IBuyBillRepository for its two-argument SaveNewBillAsync.
        await ((IBuyBillRepository)new BuyBillRepository(db)).SaveNewBillAsync(new BuyBillDto
        {
            EmpId = 1, EmpName = "admin",
            BuyBillDetailDtos = new() { new BuyBillDetailDto { ItemId = item.Id, ItemName = "صنف", Quantity = 5, PriceNoTax = 4, SubTotal = 20 } }
        }, 0);

        var dash = await new HomeRepository(db).GetDashboardAsync();
        // Two items exist. Only 00002, with a stock of 3, counts as low stock.
        Assert.Equal((23d, 1, 2, 1), (dash.TodaySalesTotal, dash.TodayBillsCount, dash.ItemsCount, dash.LowStockCount));

        var reports = new ReportsRepository(db);
        var sales = await reports.GetSalesReportAsync(DateTime.Today, DateTime.Today, 1);
        Assert.Contains(sales, r => r.Total == 23);
        Assert.Single(await reports.GetPurchaseReportAsync(DateTime.Today, null, null));
        var stock = await reports.GetInventoryReportAsync();
        // 20 at start, less 2 sold, plus 5 bought, gives 23.
        Assert.Equal(23, stock.Single(r => r.ItemCode == "00001").CurrentQuantity);
    }

    [Fact]
    public async Task Zatca_lists_a_bill_builds_its_invoice_and_stores_the_result()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 20);
        using var db = t.Open();
        var sale = TestDb.Sale(item.Id, 2);
        await new SellBillRepository(db).SaveNewBillAsync(sale, 1);
        var zatca = new ZatcaRepository(db);

        // The NotSent filter lists a bill whose status reads Pending.
        var bill = Assert.Single(await zatca.GetBillsAsync(DateTime.Today, DateTime.Today, ZatcaInvoiceType.All, ZatcaStatus.NotSent, null));
        Assert.Equal((ZatcaInvoiceType.Simplified, ZatcaStatus.Pending), (bill.InvoiceType, bill.Status));
        var invoice = Assert.IsType<SellBillSimplifiedInvoice>(await zatca.GetInvoiceAsync(sale.Id, ZatcaInvoiceType.Simplified));
        Assert.Equal(23, invoice.PayableAmount, 2);
        // The 15% VAT on a net of 20 is 3.
        Assert.Equal(3, Assert.Single(invoice.Items).VatValue, 2);

        await zatca.UpdateZatcaResultAsync(sale.Id, ZatcaBillKind.Sale, new ZatcaResult { IsSuccess = false, Error = "رفض" }, "admin");
        // An empty search string narrows nothing, the same as null.
        Assert.Equal(ZatcaStatus.Failed, Assert.Single(await zatca.GetBillsAsync(DateTime.Today, DateTime.Today, ZatcaInvoiceType.All, ZatcaStatus.Failed, "")).Status);
        await zatca.UpdateZatcaResultAsync(sale.Id, ZatcaBillKind.Sale, new ZatcaResult { IsSuccess = true, UUID = "u-1", InvoiceHash = "h", QRCode = "q" }, "admin");

        Assert.True(await zatca.IsSentAsync(sale.Id, ZatcaBillKind.Sale));
        // A successful result marks the bill Sent and keeps the UUID it returned.
        Assert.Equal("u-1", Assert.Single(await zatca.GetBillsAsync(DateTime.Today, DateTime.Today, ZatcaInvoiceType.Simplified, ZatcaStatus.Sent, null)).UUID);
    }
}
