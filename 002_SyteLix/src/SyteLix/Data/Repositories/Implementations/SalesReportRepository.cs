/*
 * Builds sales reports from sell bills and their detail lines. GetSalesReportAsync applies the
 * date range, pay method, branch, cashier and search filters in the database. It then loads the
 * matching bills into memory and derives, from that full set, one page of bill rows plus summary
 * totals, top items, cashier performance, category shares and hourly sales.
 * GetCurrentShiftSalesAsync and GetTodaySalesReportAsync each run a single projection query over
 * bills that are neither deleted nor suspended. GetPaymentSalesReportAsync first sums that same
 * set so it can express each group as a percentage. Every method reads through the one injected
 * context with no-tracking queries, so returned data is not tracked for saving.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories.@interface.ReportInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    public partial class SalesReportRepository : ISalesReportRepository
    {
        private readonly SyteLixContext _context;

        public SalesReportRepository(SyteLixContext context)
        {
            _context = context;
        }
        public async Task<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportResultDto> GetSalesReportAsync(SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportFilterDto filter)
        {
            // The end bound is exclusive and moved to midnight after DateTo, so bills from any
            // time on the last day still match. For example, DateTo at 14:30 becomes midnight of
            // the following day. The start is cut back to midnight of DateFrom.
            var from = filter.DateFrom.Date;
            var to = filter.DateTo.Date.AddDays(1);

            var query = _context.SellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.BillDate >= from && x.BillDate < to);

            if (!string.IsNullOrWhiteSpace(filter.PayMethod))
                query = query.Where(x => x.PayMethod == filter.PayMethod);

            // A null branch or cashier (the screen's "all") leaves that filter off.
            if (filter.BranchId.HasValue)
                query = query.Where(x => x.BranchId == filter.BranchId.Value);
            if (filter.CashierId.HasValue)
                query = query.Where(x => x.EmpId == filter.CashierId.Value);

            // The search text is trimmed and matched as a substring against any of three fields.
            // On the bill number this means "12" matches 12, 112 and 1203.
            if (!string.IsNullOrWhiteSpace(filter.SearchText))
            {
                var search = filter.SearchText.Trim();
                query = query.Where(x =>
                    x.BillNumber.ToString().Contains(search) ||
                    x.CustomerName.Contains(search) ||
                    x.EmpName.Contains(search));
            }

            // Everything after this line runs in memory on the full filtered set. Paging therefore
            // limits only the returned rows, never the totals or charts.
            var allBills = await query.ToListAsync();

            var totalCount = allBills.Count;
            // A page size or page number of zero or less falls back to 20 and 1.
            var pageSize = filter.PageSize <= 0 ? 20 : filter.PageSize;
            var pageNumber = filter.PageNumber <= 0 ? 1 : filter.PageNumber;
            // With 45 bills and size 20, Ceiling(2.25) gives 3 pages, and page 3 skips 40 and
            // takes 5. With no bills the Max keeps the count at 1 page. A page number past the
            // last page yields an empty row list while the summary stays full.
            var totalPages = System.Math.Max(1, (int)System.Math.Ceiling(totalCount / (double)pageSize));

            var pageBills = allBills
                .OrderByDescending(x => x.BillDate)
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            // The ids cover every filtered bill, not just the page. This makes item counts, top
            // items and categories describe the whole range.
            var billIds = allBills.Select(x => x.Id).ToList();

            // The non-deleted detail lines are fetched first. They are then narrowed to the
            // filtered bills in memory through the id list.
            var details = (await _context.SellBillDetails
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .ToListAsync())
                .Where(x => billIds.Contains(x.SellBillId))
                .ToList();

            // The sums are converted to double because the DTOs hold double.
            var totalSales = System.Convert.ToDouble(allBills.Sum(x => x.Total));
            var totalCash = System.Convert.ToDouble(allBills.Sum(x => x.CashPayed));
            var totalNetwork = System.Convert.ToDouble(allBills.Sum(x => x.Madapayed));

            var summary = new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportSummaryDto
            {
                TotalSales = totalSales,
                TotalTax = System.Convert.ToDouble(allBills.Sum(x => x.Tax)),
                TotalDiscount = System.Convert.ToDouble(allBills.Sum(x => x.Discount)),
                TotalInvoices = totalCount,
                AverageInvoice = totalCount == 0 ? 0 : totalSales / totalCount,
                CashAmount = totalCash,
                NetworkAmount = totalNetwork,
                TotalItemsSold = System.Convert.ToInt32(details.Sum(x => x.Quantity)),
                GrowthPercent = 0
            };

            var bills = pageBills.Select(x => new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesBillRowDto
            {
                BillId = x.Id,
                BillNumber = x.BillNumber.ToString(),
                BillDate = x.BillDate,
                CashierName = x.EmpName ?? "",
                CustomerName = string.IsNullOrWhiteSpace(x.CustomerName) ? "عميل نقدي" : x.CustomerName,
                ItemsCount = details.Count(d => d.SellBillId == x.Id),
                Total = System.Convert.ToDouble(x.Total),
                Tax = System.Convert.ToDouble(x.Tax),
                Discount = System.Convert.ToDouble(x.Discount),
                PayMethod = x.PayMethod ?? "",
                IsReturned = false
            });

            // Lines are grouped by item id, name and package together, so one item sold in two
            // packages forms two groups. The five groups with the highest subtotal are kept.
            var topItems = details
                .GroupBy(x => new { x.ItemId, x.ItemName, x.PackageName })
                .Select(g => new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.TopItemDto
                {
                    ItemName = g.Key.ItemName ?? "",
                    PackageName = g.Key.PackageName ?? "",
                    TotalQty = System.Convert.ToDouble(g.Sum(x => x.Quantity)),
                    TotalAmount = System.Convert.ToDouble(g.Sum(x => x.SubTotal))
                })
                .OrderByDescending(x => x.TotalAmount)
                .Take(5)
                .ToList();

            // Ranks are assigned after the descending sort, so rank 1 is the item with the largest
            // amount.
            var rank = 1;
            foreach (var item in topItems)
                item.Rank = rank++;

            // Bills with no cashier name are grouped under a fixed Arabic label, and the cashier
            // grouping below uses the same key. DefaultIfEmpty(0) keeps Max from throwing when no
            // bills matched.
            var maxCashierSales = allBills
    .GroupBy(x => x.EmpName ?? "غير محدد")
    .Select(g => System.Convert.ToDecimal(g.Sum(x => x.Total)))
    .DefaultIfEmpty(0)
    .Max();


            // Every cashier row carries the same MaxSales value, the highest cashier total. A
            // row's TotalSales divided by MaxSales is then 1 for the top cashier.
            var cashiers = allBills
                .GroupBy(x => x.EmpName ?? "غير محدد")
                .Select(g => new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.CashierPerformanceDto
                {
                    CashierName = g.Key,
                    TotalSales = System.Convert.ToDouble(g.Sum(x => x.Total)),
                    InvoiceCount = g.Count(),
                    MaxSales = System.Convert.ToDouble(maxCashierSales)
                })
                .OrderByDescending(x => x.TotalSales)
                .ToList();

            // Blank category names fall into one fixed Arabic bucket. Only the top five categories
            // are kept.
            var categoryRaw = details
                .GroupBy(x => string.IsNullOrWhiteSpace(x.MainCategryName) ? "بدون تصنيف" : x.MainCategryName)
                .Select(g => new
                {
                    CategoryName = g.Key,
                    TotalAmount = System.Convert.ToDecimal(g.Sum(x => x.SubTotal))
                })
                .OrderByDescending(x => x.TotalAmount)
                .Take(5)
                .ToList();

            // The total is taken over the kept five only, so the percentages add up to about 100
            // among them. For example, amounts of 300 and 100 give 75.0 and 25.0 after rounding to
            // one decimal.
            var categoryTotal = categoryRaw.Sum(x => x.TotalAmount);

            var categories = categoryRaw.Select(x => new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.CategorySalesDto
            {
                CategoryName = x.CategoryName,
                TotalAmount = System.Convert.ToDouble(x.TotalAmount),
                Percent = categoryTotal == 0
                    ? 0
                    : System.Math.Round(
                        System.Convert.ToDouble((x.TotalAmount / categoryTotal) * 100),
                        1)
            }).ToList();

            // Bills are bucketed by the hour of BillDate, 0 to 23. Hours with no sales produce no
            // entry rather than a zero.
            var hourlySales = allBills
                .GroupBy(x => x.BillDate.Hour)
                .Select(g => new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.HourlySalesDto
                {
                    Hour = g.Key,
                    Amount = System.Convert.ToDouble(g.Sum(x => x.Total))
                })
                .OrderBy(x => x.Hour)
                .ToList();

            return new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportResultDto
            {
                Summary = summary,
                Bills = new ObservableCollection<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesBillRowDto>(bills),
                TopItems = new ObservableCollection<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.TopItemDto>(topItems),
                Cashiers = new ObservableCollection<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.CashierPerformanceDto>(cashiers),
                Categories = new ObservableCollection<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.CategorySalesDto>(categories),
                HourlySales = new ObservableCollection<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.HourlySalesDto>(hourlySales),
                TotalBillsCount = totalCount,
                TotalPages = totalPages
            };
        }
        /// <summary>
        /// Forwards the filter to GetSummary and returns its task unchanged.
        /// </summary>
        public Task<List<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportSummaryDto>> GetOrderOutBillsShortAsync(SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportFilterDto filter)
            => GetSummary(filter);
        /// <summary>
        /// Forwards the dates to GetPosSalesByCashierAsync and returns its task unchanged.
        /// </summary>
        public Task<List<SyteLix.Data.Dto.ReportsDto.PosCashierSalesDto>> GetCashierSalesReportAsync(DateTime fromDate, DateTime toDate)
            => GetPosSalesByCashierAsync(fromDate, toDate);
        public async Task<List<SyteLix.Data.Dto.ReportsDto.PosShiftSaleDto>> GetCurrentShiftSalesAsync(long? shiftSessionId)
        {
            // A missing or non-positive session id returns an empty list without querying.
            if (shiftSessionId == null || shiftSessionId <= 0)
                return new List<SyteLix.Data.Dto.ReportsDto.PosShiftSaleDto>();

            return await _context.SellBills
                .AsNoTracking()
                .Where(x =>
                    !x.IsDeleted &&
                    !x.IsSusbend &&
                    x.ShiftSessionId == shiftSessionId)
                .OrderByDescending(x => x.BillDate)
                .Select(x => new SyteLix.Data.Dto.ReportsDto.PosShiftSaleDto
                {
                    Id = x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    EmpId = x.EmpId,
                    CashierName = x.EmpName ?? "",
                    CustomerName = x.CustomerName ?? "",
                    PayMethod = x.PayMethodAr ?? x.PayMethod ?? "",
                    Total = x.Total,
                    Discount = x.Discount,
                    Tax = x.Tax
                })
                .ToListAsync();
        }
        public async Task<List<SyteLix.Data.Dto.ReportsDto.PosTodaySaleDto>> GetTodaySalesReportAsync(DateTime fromDate, DateTime toDate)
        {
            // Uses the same whole-day range as the main report: from midnight of fromDate up to,
            // but not including, midnight after toDate.
            var from = fromDate.Date;
            var to = toDate.Date.AddDays(1);

            var query = _context.SellBills
                .AsNoTracking()
                .Where(x =>
                    !x.IsDeleted &&
                    !x.IsSusbend &&
                    x.BillDate >= from &&
                    x.BillDate < to);

            return await query
                .OrderByDescending(x => x.BillDate)
                .Select(x => new SyteLix.Data.Dto.ReportsDto.PosTodaySaleDto
                {
                    Id = x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    Date = x.BillDate.Date,
                    EmpId = x.EmpId,
                    EmployeeName = x.EmpName ?? "",
                    CustomerName = x.CustomerName ?? "",
                    PayMethod = x.PayMethodAr ?? x.PayMethod ?? "",
                    Total = x.Total,
                    Discount = x.Discount,
                    Tax = x.Tax,
                    ShiftName = x.ShiftSessionId == null
                        ? "—"
                        : "وردية #" + x.ShiftSessionId
                })
                .ToListAsync();
        }
        public async Task<List<SyteLix.Data.Dto.ReportsDto.PosPaymentSalesDto>> GetPaymentSalesReportAsync(DateTime fromDate, DateTime toDate)
        {
            var from = fromDate.Date;
            var to = toDate.Date.AddDays(1);

            var query = _context.SellBills
                .AsNoTracking()
                .Where(x =>
                    !x.IsDeleted &&
                    !x.IsSusbend &&
                    x.BillDate >= from &&
                    x.BillDate < to);

            // This sum runs as its own query over the same filters before the grouped query, so
            // the method makes two round trips.
            var grandTotal = await query.SumAsync(x => x.Total);

            return await query
                .GroupBy(x => x.PayMethodAr ?? x.PayMethod ?? "غير محدد")
                .Select(g => new SyteLix.Data.Dto.ReportsDto.PosPaymentSalesDto
                {
                    PayMethod = g.Key,
                    PayMethodAr = g.Key,
                    BillCount = g.Count(),
                    Total = g.Sum(x => x.Total),
                    Percent = grandTotal > 0
                        ? Math.Round((g.Sum(x => x.Total) / grandTotal) * 100, 2)
                        : 0
                })
                .OrderByDescending(x => x.Total)
                .ToListAsync();
        }
    }
}
