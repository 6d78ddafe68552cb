/*
 * Builds a sales summary for a report filter from sell bills and return bills that are not
 * deleted. Both sets are narrowed by cashier, branch, closed state and date range as deferred
 * queries. Three grouped queries then run against them. The result holds one row per payment
 * method (Type 1), then a discount total (Type 2), then a returns total (Type 3).
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto;
using SyteLix.Data.Dto.SyteLix.Data.Dto.Reports;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories.@interface.ReportInterface;
using SyteLix.Data.Dto.ReportsDto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories;

public partial class SalesReportRepository : ISalesReportRepository
{
    public async Task<List<SalesReportSummaryDto>> GetSummary(SalesReportFilterDto filter)
    {
        try
        {
            // With UseTime set, the exact instants bound the range. Otherwise the time of day is
            // dropped and the end moves to the midnight after DateTo, so a DateTo at 15:30 still
            // covers that whole day.
            var fromDate = filter.UseTime
            ? filter.DateFrom
            : filter.DateFrom.Date;

            var toDate = filter.UseTime
                ? filter.DateTo
                : filter.DateTo.Date.AddDays(1);

            // The query is only composed here and is not yet executed. Each ToListAsync below runs
            // it with every filter that was added in between.
            var sales = _context.SellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted);

            // A null or 0 CashierId means all cashiers; sales and returns are filtered alike, by
            // cashier and by the bill's branch when one is chosen.
            var cashierId = filter.CashierId ?? 0;
            var returns = _context.ReturnSellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted &&
                           (cashierId == 0 ||
                            x.EmpId == cashierId));
            sales = sales.Where(x => (cashierId == 0 || x.EmpId == cashierId) && (filter.BranchId == null || x.BranchId == filter.BranchId));
            returns = returns.Where(x => filter.BranchId == null || x.BranchId == filter.BranchId);

            // When the filter's IsClosed flag is set, only bills whose own IsClosed is false are
            // kept, for sales and returns alike.
            if (filter.IsClosed)
            {
                sales = sales.Where(x => x.IsClosed == false);
                returns = returns.Where(x => x.IsClosed == false);
            }

            // Time-based ranges include both ends. Whole-day ranges use a strict less-than because
            // toDate is already the following midnight.
            if (filter.UseTime)
            {
                sales = sales.Where(x =>
                    x.BillDate >= fromDate &&
                    x.BillDate <= toDate);

                returns = returns.Where(x =>
                    x.BillDate >= fromDate &&
                    x.BillDate <= toDate);
            }
            else
            {
                sales = sales
                    .Where(x => x.BillDate >= fromDate && x.BillDate < toDate)
                    .AsQueryable();

                returns = returns
                    .Where(x => x.BillDate >= fromDate && x.BillDate < toDate)
                    .AsQueryable();
            }

            // ===== ص07 GROUPING =====

            var salesGroup = await sales
                .GroupBy(x => x.PayMethod)
                .Select(g => new SalesReportSummaryDto
                {
                    Total = g.Sum(x => x.Total),
                    PayMethod = g.Key,
                    PayMethodAr = g.Select(x => x.PayMethodAr).FirstOrDefault(),
                    CashPayed = g.Sum(x => x.CashPayed),
                    MadaPayed = g.Sum(x => x.Madapayed),
                    Type = 1
                })
                .ToListAsync();

            // Grouping by a constant folds all filtered sales into one group, which gives a single
            // discount row. When no sales match, there is no group and therefore no row.
            var discountRow = await sales
                .GroupBy(x => 1)
                .Select(g => new SalesReportSummaryDto
                {
                    Total = g.Sum(x => x.Discount),
                    PayMethod = null,
                    PayMethodAr = "إجمالي الخصومات",
                    CashPayed = 0,
                    MadaPayed = 0,
                    Type = 2
                })
                .ToListAsync();


            // return summary row
            var returnRow = await returns
                .GroupBy(x => 1)
                .Select(g => new SalesReportSummaryDto
                {
                    Total = g.Sum(x => x.Total),
                    PayMethod = null,
                    PayMethodAr = "إجمالي المرتجعات",
                    CashPayed = 0,
                    MadaPayed = 0,
                    Type = 3
                })
                .ToListAsync();

            // Each pay-method row takes its PayMethodAr from the first bill in its group. Rows
            // come out as pay methods, then discount, then returns.
            return salesGroup.Concat(discountRow).Concat(returnRow).ToList();
        }
        catch
        {
            // Any exception, including a database failure, yields an empty list, the same result
            // as a range with no bills.
            return new List<SalesReportSummaryDto>();
        }
    }
}
