using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Repositories;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The POS reports screen on the shift of SalesReportTests (cash, card and on-account sales and a
/// cash return). PosReportsVM needs WPF to be built, so these run the repository calls it makes,
/// in its order.
/// </summary>
public class ShiftReportTests
{
    [Fact]
    public async Task Shifts_tab_reads_the_shift_strip_figures_and_the_shifts_lists()
    {
        var (t, shiftId) = await SalesReportTests.ShiftWithSalesAsync();
        using var _ = t;
        using var db = t.Open();
        var reports = new SalesReportRepository(db);

        // LoadShiftsTabAsync: the last 48 hours; UpdateRangeTotals sums these per shift.
        var shift = Assert.Single(await reports.GetShiftsInRangeAsync(DateTime.Now.AddHours(-48), DateTime.Now));
        Assert.Equal((true, 3, 23d, 11.5, 11.5, 11.5, 34.5, 111.5),
            (shift.IsOpen, shift.TotalSalesCount, shift.TotalCashSales, shift.TotalMadaSales, shift.TotalAjelSales,
             shift.TotalCashReturns, shift.NetSalesAmount, shift.ExpectedClosingCash));

        // LoadShiftDetailsAsync: the invoices, returns and categories cards.
        var invoices = await reports.GetTodaySalesByShiftAsync(shiftId);
        Assert.Equal((3, 46d), (invoices.Count, invoices.Sum(x => x.Total)));
        var ret = Assert.Single(await reports.GetReturnSalesByShiftAsync(shiftId));
        Assert.Equal((11.5, "نقد"), (ret.Total, ret.PayMethod));
        var categories = await reports.GetCategorySalesByShiftAsync(shiftId);
        Assert.Equal((4d, 46d), (categories.Sum(x => x.Quantity), categories.Sum(x => x.Total)));
    }

    [Fact]
    public async Task Period_tab_filters_by_employee_and_by_the_shift_picked_from_that_employees_shifts()
    {
        var (t, shiftId) = await SalesReportTests.ShiftWithSalesAsync();
        using var _ = t;
        using var db = t.Open();
        var reports = new SalesReportRepository(db);
        var (from, to) = (DateTime.Today, DateTime.Today.AddDays(1));

        var admin = Assert.Single(await reports.GetShiftEmployeesAsync());
        Assert.Equal((1L, "admin"), (admin.Id, admin.Name));
        // LoadPeriodAsync fills the shift options from the chosen employee's shifts.
        Assert.Equal(shiftId, Assert.Single(await reports.GetShiftsReportAsync(admin.Id, null, from, to)).Id);
        Assert.Empty(await reports.GetShiftsReportAsync(2, null, from, to));

        var byShift = await reports.GetPeriodReportAsync(new PosPeriodFilterDto { From = from, To = to, EmpId = admin.Id, ShiftId = shiftId });
        Assert.Equal((3, 46d, 11.5), (byShift.Sales.Count, byShift.Sales.Sum(x => x.Total), Assert.Single(byShift.Returns).Total));
        var other = await reports.GetPeriodReportAsync(new PosPeriodFilterDto { From = from, To = to, EmpId = 2 });
        Assert.Empty(other.Sales);
        Assert.Empty(other.Returns);
    }
}
