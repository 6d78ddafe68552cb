/*
 * Builds one cashier shift with known bills and checks that the shift close, the shift summary,
 * the period report, the invoice history and the short cashier report all read the same figures
 * back. The shared fixture opens a shift at branch 7 with 100 opening cash and saves three sales
 * by employee 1 under it: a cash bill of two units at 23, and two single-unit bills at 11.5 with
 * pay types 3 and 2. It then returns one unit of the cash bill for 11.5. Each test opens its own
 * context on the database the fixture returns.
 */
using System.Collections.ObjectModel;
using SyteLix.Data.Dto;
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Dto.SyteLix.Data.Dto.Reports;
using SyteLix.Data.Dto.SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Repositories;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// A cashier's shift: opened, three sales (cash, card, on account) and a cash return, then closed;
/// the shift and period reports read back over the same bills.
/// </summary>
public class SalesReportTests
{
    /// <summary>
    /// The context used here is disposed when the method ends, but the TestDb is returned
    /// undisposed and each caller must dispose it.
    /// </summary>
    internal static async Task<(TestDb Db, long ShiftId)> ShiftWithSalesAsync()
    {
        var t = new TestDb();
        var item = t.AddItem("00001", 50);
        using var db = t.Open();
        var shiftId = await new ShiftSessionRepository(db).OpenShiftAsync(new ShiftSessionDto
        {
            EmpId = 1, EmpName = "admin", BranchId = 7, OpeningCash = 100
        });
        var sales = new SellBillRepository(db);
        var cash = TestDb.Sale(item.Id, 2, payType: 1, shiftId: shiftId);
        await sales.SaveNewBillAsync(cash, 1);
        await sales.SaveNewBillAsync(TestDb.Sale(item.Id, 1, payType: 3, shiftId: shiftId), 1);
        await sales.SaveNewBillAsync(TestDb.Sale(item.Id, 1, payType: 2, shiftId: shiftId), 1);
        // The return is tied to the cash bill and the same shift, and its cash pay method is what
        // lowers the expected drawer amount.
        await new ReturnSellBillRepository(db).SaveReturnSellBillAsync(new ReturnSellBillDto
        {
            SellBillId = cash.Id, BillNumber = cash.BillNumber, EmpId = 1, EmpName = "admin", PayMethodId = "Cash",
            ShiftSessionId = shiftId, Total = 11.5,
            Details = new ObservableCollection<ReturnSellBillDetailDto>
            {
                new() { ItemId = item.Id, ItemName = "صنف", Quantity = 2, ReturnQuantity = 1, ItemDisplayPrice = 11.5, SubTotal = 11.5 }
            }
        }, 1);
        return (t, shiftId);
    }

    [Fact]
    public async Task Closing_a_shift_stores_the_expected_cash_and_the_difference()
    {
        var (t, shiftId) = await ShiftWithSalesAsync();
        using var _ = t;
        using var db = t.Open();
        var shifts = new ShiftSessionRepository(db);

        // 100 opening cash + 23 cash sale − 11.5 cash return = 111.5; the card and on-account
        // sales add nothing to the drawer.
        Assert.Equal(111.5, await shifts.CalculateExpectedCashAsync(shiftId, 100), 2);
        var dto = new ShiftSessionDto { Id = shiftId, EmpName = "admin", ActualClosingCash = 110 };
        await shifts.CloseShiftAsync(dto);

        var closed = (await shifts.GetShiftsByIdsAsync(new[] { shiftId })).Single();
        // All three sales count toward the shift, whatever their pay method.
        Assert.Equal(("Closed", 111.5, 3, 11.5), (closed.Status, closed.ExpectedClosingCash, closed.TotalSalesCount, closed.TotalReturns));
        // Counted 110 against 111.5 expected gives −1.5.
        Assert.Equal(-1.5, db.ShiftSessions.Single().CashDifference!.Value, 2);
        Assert.Null(await shifts.GetActiveShiftForEmployeeAsync(1));
        // A closed shift cannot be closed a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shifts.CloseShiftAsync(dto));
    }

    [Fact]
    public async Task Shift_summary_and_period_report_split_the_bills_by_pay_method()
    {
        var (t, shiftId) = await ShiftWithSalesAsync();
        using var _ = t;
        using var db = t.Open();
        var reports = new SalesReportRepository(db);

        var summary = await reports.GetShiftSalesSummaryAsync(shiftId);
        // 46 = 23 + 11.5 + 11.5, split into the cash bill and one single-unit bill for each of the
        // other two methods; the whole return of 11.5 is cash.
        Assert.Equal((3, 46d, 23d, 11.5, 11.5, 11.5, 11.5),
            (summary.TotalCount, summary.TotalAmount, summary.CashAmount, summary.MadaAmount, summary.AjelAmount,
             summary.ReturnsAmount, summary.CashReturnsAmount));

        var period = await reports.GetPeriodReportAsync(new PosPeriodFilterDto { From = DateTime.Today, To = DateTime.Today.AddDays(1) });
        Assert.Equal(3, period.Sales.Count);
        Assert.Equal(new[] { 23d, 11.5, 11.5 }, period.Payments.Select(p => p.Total));
        // The cash share is 23 / 46 = 50%.
        Assert.Equal(50, period.Payments[0].Percent, 2);
        var admin = Assert.Single(period.Employees);
        // Net is sales minus returns: 46 − 11.5 = 34.5.
        Assert.Equal((3, 46d, 1, 11.5, 34.5), (admin.BillCount, admin.Total, admin.ReturnsCount, admin.ReturnsTotal, admin.Net));
        Assert.Equal("نقد", Assert.Single(period.Returns).PayMethod);
        var category = Assert.Single(period.Categories);
        // Units sold were 2 + 1 + 1 = 4, and with one category it holds 100%.
        Assert.Equal((3, 4d, 100d), (category.BillCount, category.Quantity, category.Percent));

        // The screen offers the labels returns get ("نقد", "شبكة"); sales store their own names.
        var byCash = await reports.GetPeriodReportAsync(new PosPeriodFilterDto { From = DateTime.Today, To = DateTime.Today.AddDays(1), PayMethod = "نقد", EmpId = 1 });
        Assert.Equal(23, Assert.Single(byCash.Sales).Total);
        Assert.Single(byCash.Returns);
        // The card filter keeps only the card sale and drops the cash return.
        var byCard = await reports.GetPeriodReportAsync(new PosPeriodFilterDto { From = DateTime.Today, To = DateTime.Today.AddDays(1), PayMethod = "شبكة" });
        Assert.Equal(11.5, Assert.Single(byCard.Sales).Total);
        Assert.Empty(byCard.Returns);

        // The invoice history lists the sales and the return themselves.
        var history = await reports.GetInvoiceHistoryAsync(new InvoiceHistoryFilterDto());
        // The default filter covers today for all employees, so the 3 sales and the 1 return all
        // appear.
        Assert.Equal((4, 1), (history.Items.Count, history.Items.Count(i => i.IsReturn)));
    }

    [Fact]
    public async Task Short_cashier_report_lists_pay_methods_discounts_and_returns_for_all_cashiers()
    {
        var (t, _) = await ShiftWithSalesAsync();
        using var __ = t;
        using var db = t.Open();

        var reports = new SalesReportRepository(db);
        var rows = await reports.GetOrderOutBillsShortAsync(new SalesReportFilterDto());

        Assert.Equal(3, rows.Count(r => r.Type == 1));
        // There is one pay-method row for each of the three sales; the cash row holds the two-unit
        // bill.
        Assert.Equal(23, rows.Single(r => r.Type == 1 && r.PayMethod == "Cash").Total, 2);
        // The discount row is present with 0 because sales matched, even though no bill carried a
        // discount.
        Assert.Equal(0, rows.Single(r => r.Type == 2).Total, 2);
        Assert.Equal(11.5, rows.Single(r => r.Type == 3).Total, 2);

        // Another cashier or branch chosen: neither the sales nor the return are counted.
        Assert.Empty(await reports.GetOrderOutBillsShortAsync(new SalesReportFilterDto { CashierId = 2 }));
        Assert.Empty(await reports.GetOrderOutBillsShortAsync(new SalesReportFilterDto { BranchId = 8 }));

        // PrintCommand: the printed returns column holds the returned amount alone.
        var vm = new SyteLix.Wpf.ViewModel.SalesReportVM(reports, new BranchRepository(db));
        // The view model loads in the background once constructed; the report is built only after
        // IsBusy clears.
        await SalesReportVMTests.UntilAsync(() => !vm.IsBusy);
        var build = typeof(SyteLix.Wpf.ViewModel.SalesReportVM).GetMethod("BuildCashierReportAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var report = await (Task<DevExpress.XtraReports.UI.XtraReport>)build.Invoke(vm, null)!;
        var json = ((DevExpress.DataAccess.Json.CustomJsonSource)((DevExpress.DataAccess.Json.JsonDataSource)report.DataSource).JsonSource).Json;
        var printed = System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("list").EnumerateArray();
        // The private builder is called through reflection and its JSON data source is parsed; the
        // TotalRet values across the printed list add up to the 11.5 return alone.
        Assert.Equal(11.5, printed.Sum(r => r.GetProperty("TotalRet").GetDouble()), 2);
    }
}
