using SyteLix.Data.Repositories;
using SyteLix.Wpf.ViewModel;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The sales report screen's view model, built as SalesVMLocator builds it, on a database of
/// saved bills.
/// </summary>
public class SalesReportVMTests
{
    /// <summary>Waits for the view model's fire-and-forget load to finish.</summary>
    internal static async Task UntilAsync(Func<bool> done)
    {
        // Polls up to 200 × 25 ms, about 5 s, before failing.
        for (int i = 0; i < 200 && !done(); i++)
            await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task Report_loads_pages_of_twenty_and_narrows_by_search_cashier_and_branch()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 100);
        using (var db = t.Open())
        {
            var sales = new SellBillRepository(db);
            for (int i = 0; i < 25; i++)
            {
                var bill = TestDb.Sale(item.Id, 1);
                // Bills 1–20 belong to cashier 1 and bills 21–25 to cashier 2.
                bill.EmpId = i < 20 ? 1 : 2;
                await sales.SaveNewBillAsync(bill, bill.EmpId);
            }
            // Bill 25 alone is moved to branch 8.
            db.SellBills.Single(b => b.BillNumber == 25).BranchId = 8;
            await db.SaveChangesAsync();
        }
        using var ctx = t.Open();
        var vm = new SalesReportVM(new SalesReportRepository(ctx), new BranchRepository(ctx));

        // The constructor starts the first load, and the test waits for it.
        await UntilAsync(() => !vm.IsBusy && vm.TotalBills == 25);
        // 25 bills at 20 a page make 2 pages, newest first.
        Assert.Equal((20, 2), (vm.Bills.Count, vm.TotalPages));
        Assert.Equal("25", vm.Bills[0].BillNumber);

        vm.SearchText = "2";
        // Checked with no wait, so the search filters the loaded page (bills 25–6) at once. Of
        // those, 25–20 and 12 contain "2".
        Assert.Equal(new[] { "25", "24", "23", "22", "21", "20", "12" }, vm.Bills.Select(b => b.BillNumber));

        vm.SearchText = "";
        vm.NextPageCommand.Execute(null);
        await UntilAsync(() => !vm.IsBusy && vm.CurrentPage == 2 && vm.Bills.Count == 5);
        // There is no third page.
        Assert.False(vm.NextPageCommand.CanExecute(null));

        // Cashier 2's 5 bills fit on page 1.
        vm.CurrentPage = 1;
        vm.SelectedCashier = "2";
        vm.LoadCommand.Execute(null);
        await UntilAsync(() => !vm.IsBusy && vm.TotalBills == 5);

        vm.SelectedBranch = "8";
        vm.LoadCommand.Execute(null);
        // The branch filter adds to the cashier filter still set, leaving bill 25.
        await UntilAsync(() => !vm.IsBusy && vm.TotalBills == 1);
        Assert.Equal("25", Assert.Single(vm.Bills).BillNumber);
    }
}
