/*
 * Builds a per-main-category sales report for a date range. The method first builds a deferred
 * query of bill details joined to their bills, keeping only rows where neither the detail nor the
 * bill is deleted and the bill is not suspended. It then runs that query twice: once to sum the
 * grand total, and once grouped by main category id and name to produce bill counts, quantities,
 * totals and each category's share of the grand total.
 */
using DAL;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    public partial class SalesReportRepository : SyteLix.Data.Repositories.@interface.ReportInterface.ISalesReportRepository
    {
        public async Task<List<PosCategorySalesDto>> GetSalesByMainCategoryAsync(
    DateTime fromDate, DateTime toDate)
        {
             // Dropping the time makes the range start at midnight of the first day.
             var fromd = fromDate.Date;
            // The upper bound is midnight after the last day and is used with a strict "<", so
            // sales late on the last day are still counted.
            var to = toDate.Date.AddDays(1);

            // This query is not executed here; it runs once for the grand total and once for the
            // grouped results.
            var details = _context.SellBillDetails
                .AsNoTracking()
                .Join(_context.SellBills.AsNoTracking(),
                    d => d.SellBillId,
                    b => b.Id,
                    (d, b) => new { d, b })
                .Where(x =>
                    !x.d.IsDeleted &&
                    !x.b.IsDeleted &&
                    !x.b.IsSusbend &&
                    x.b.BillDate >= fromd &&
                    x.b.BillDate < to)
                .Select(x => x.d);

            // Every category shares this denominator. For example, a category total of 250 against
            // a grand total of 1000 gives a Percent of 25.00.
            var grandTotal = await details
                .SumAsync(x => x.SubTotal);


            // 1) تجميع خام حسب MainCategoryId + MainCategryName
            var query =
                details
                    .GroupBy(d => new
                    {
                        d.MainCategoryId,
                        d.MainCategryName
                    });

            // 2) إسقاط إلى PosCategorySalesDto
            var result = await query
                .Select(g => new PosCategorySalesDto
                {
                    CategoryId = g.Key.MainCategoryId,
                    CategoryName = g.Key.MainCategryName ?? "غير محدد",

                    BillCount = g
                        .Select(x => x.SellBillId)
                        .Distinct()
                        .Count(),

                    Quantity = g.Sum(x => x.Quantity),
                    Total = g.Sum(x => x.SubTotal),

                    Percent = grandTotal > 0
                        ? Math.Round(
                            (g.Sum(x => x.SubTotal) / grandTotal) * 100,
                            2
                          )
                        : 0
                })
                .OrderByDescending(x => x.Total)
                .ToListAsync();

            // The list is sorted by Total, largest first, and is empty when no bills fall in the
            // range.
            return result;
        }
    
}
}
