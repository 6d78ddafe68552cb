/*
 * Builds point-of-sale report rows from the EF Core context. These cover return bills by date
 * range or shift, sell bills and payment-method totals per shift, shift sessions with optional
 * filters, and the employees who have shifts. Each query here skips rows flagged IsDeleted, and
 * the sell-bill queries also skip suspended bills through IsSusbend. Shift summaries and return
 * payment kinds come from ShiftCashCalculator, and several public methods only forward to other
 * members of this class. Rows are mapped to DTOs either inside the SQL projection or in memory
 * after ToListAsync.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories.@interface.ReportInterface;

namespace SyteLix.Data.Repositories
{
    public partial class SalesReportRepository : ISalesReportRepository
    {
        /// <summary>
        /// Forwards to the main-category aggregation, so both methods give the same rows for the
        /// same range.
        /// </summary>
        public Task<List<PosCategorySalesDto>> GetCategorySalesReportAsync(DateTime fromDate, DateTime toDate)
            => GetSalesByMainCategoryAsync(fromDate, toDate);
        public async Task<List<PosReturnSalesDto>> GetReturnSalesReportAsync(DateTime fromDate, DateTime toDate)
        {
            // Widens the range to whole days, both ends inclusive. With a toDate at 15:30, `to`
            // becomes 23:59:59.9999999 of that day, so returns made later that evening are still
            // counted.
            var from = fromDate.Date;
            var to = toDate.Date.AddDays(1).AddTicks(-1);

            var returns = await _context.ReturnSellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.BillDate >= from && x.BillDate <= to)
                .OrderByDescending(x => x.Id)
                .ToListAsync();

            // Payment kinds are fetched once for the whole list and then looked up per row by the
            // return bill's Id. This avoids one call per row.
            var kinds = await ShiftCashCalculator.ResolveReturnKindsAsync(_context, returns);
            // Id here is a 1-based row number in the descending-Id order, not the database key.
            // Time uses a 12-hour clock with the culture's AM/PM designator.
            return returns.Select((x, index) => new PosReturnSalesDto
            {
                Id = index + 1,
                ReturnBillNumber = x.ReturnBillNumber,
                BillNumber = x.BillNumber,
                Time = x.BillDate.ToString("hh:mm tt"),
                EmployeeName = x.EmpName ?? "",
                CustomerName = x.CustomerName ?? "",
                Total = x.Total,
                PayMethod = ShiftCashCalculator.ToArabic(kinds[x.Id])
            }).ToList();
        }
        /// <summary>
        /// Each filter is added only when its argument has a value, so passing all nulls lists
        /// every non-deleted shift. Both date bounds compare OpenDate inclusively against the
        /// values exactly as given.
        /// </summary>
        public async Task<List<ShiftSessionDto>> GetShiftsReportAsync(
      long? empId, long? branchId, DateTime? fromDate, DateTime? toDate)
        {
            var query = _context.Set<ShiftSessions>()
                .Where(x => !x.IsDeleted);

            if (empId.HasValue)
                query = query.Where(x => x.EmpId == empId.Value);

            if (branchId.HasValue)
                query = query.Where(x => x.BranchId == branchId.Value);

            if (fromDate.HasValue)
                query = query.Where(x => x.OpenDate >= fromDate.Value);

            if (toDate.HasValue)
                query = query.Where(x => x.OpenDate <= toDate.Value);

            var list = await query.OrderByDescending(x => x.OpenDate).ToListAsync();

            return list.Select(entity => new ShiftSessionDto
            {
                Id = entity.Id,
                BranchId = entity.BranchId,
                BranchName = entity.BranchName,
                StoreId = entity.StoreId,
                StoreName = entity.StoreName,
                EmpId = entity.EmpId,
                EmpName = entity.EmpName,
                OpenDate = entity.OpenDate,
                CloseDate = entity.CloseDate,
                Status = entity.Status,
                OpeningCash = entity.OpeningCash,
                ExpectedClosingCash = entity.ExpectedClosingCash,
                ActualClosingCash = entity.ActualClosingCash,
                TotalSalesCount = entity.TotalSalesCount,
                TotalSalesAmount = entity.TotalSalesAmount,
                TotalCashSales = entity.TotalCashSales,
                TotalMadaSales = entity.TotalMadaSales,
                TotalAjelSales = entity.TotalAjelSales,
                TotalReturns = entity.TotalReturns,
                Notes = entity.Notes
            }).ToList();
        }


        /// <summary>
        /// The summary is computed entirely by ShiftCashCalculator from the shift id.
        /// </summary>
        public Task<ShiftSummaryDto> GetShiftSalesSummaryAsync(long shiftSessionId)
            => ShiftCashCalculator.GetSummaryAsync(_context, shiftSessionId);

        public async Task<List<PosReturnSalesDto>> GetReturnSalesByShiftAsync(long? shiftSessionId)
        {
            // A missing or non-positive shift id returns an empty list without touching the
            // database.
            if (shiftSessionId is null || shiftSessionId <= 0)
                return new List<PosReturnSalesDto>();

            var returns = await _context.ReturnSellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.ShiftSessionId == shiftSessionId)
                .OrderByDescending(x => x.Id)
                .ToListAsync();

            var kinds = await ShiftCashCalculator.ResolveReturnKindsAsync(_context, returns);
            // Same mapping as the date-range return report, plus a day-month-year BillDate text
            // for listing returns across a shift.
            return returns.Select((x, index) => new PosReturnSalesDto
            {
                Id = index + 1,
                ReturnBillNumber = x.ReturnBillNumber,
                BillNumber = x.BillNumber,
                Time = x.BillDate.ToString("hh:mm tt"),
                EmployeeName = x.EmpName ?? "",
                CustomerName = x.CustomerName ?? "",
                Total = x.Total,
                BillDate = x.BillDate.ToString("dd-MM-yyyy"),
                PayMethod = ShiftCashCalculator.ToArabic(kinds[x.Id])
            }).ToList();
        }

        public async Task<List<PosTodaySaleDto>> GetTodaySalesByShiftAsync(long? shiftSessionId)
        {
            // As with returns, an absent or non-positive id short-circuits to an empty list.
            if (shiftSessionId is null || shiftSessionId <= 0)
                return new List<PosTodaySaleDto>();

            // The projection runs in SQL. PayMethod prefers the Arabic label, then the raw
            // PayMethod, then an empty string.
            return await _context.SellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && !x.IsSusbend && x.ShiftSessionId == shiftSessionId)
                .OrderByDescending(x => x.BillDate)
                .Select(x => new PosTodaySaleDto
                {
                    Id = x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    EmpId = x.EmpId,
                    EmployeeName = x.EmpName ?? "",
                    CustomerName = x.CustomerName ?? "",
                    PayMethod = x.PayMethodAr ?? x.PayMethod ?? "",
                    Total = x.Total,
                    Discount = x.Discount,
                    Tax = x.Tax
                })
                .ToListAsync();
        }

        public async Task<List<PosPaymentSalesDto>> GetPaymentSalesByShiftAsync(long? shiftSessionId)
        {
            if (shiftSessionId is null || shiftSessionId <= 0)
                return new List<PosPaymentSalesDto>();

            // The filtered query is kept unexecuted so the total and the grouping below each run
            // as their own SQL statement over the same rows.
            var query = _context.SellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && !x.IsSusbend && x.ShiftSessionId == shiftSessionId);

            // The grand total is read first so each group's share can be computed in the grouped
            // projection. For example, a group of 100 out of 400 gets Percent 25.00.
            var grandTotal = await query.SumAsync(x => x.Total);

            var rows = await query
                .GroupBy(x => x.PayMethodAr ?? x.PayMethod ?? "غير محدد")
                .Select(g => new PosPaymentSalesDto
                {
                    PayMethod = g.Key,
                    PayMethodAr = g.Key,
                    BillCount = g.Count(),
                    Total = g.Sum(x => x.Total),
                    Percent = grandTotal > 0
                        ? Math.Round(g.Sum(x => x.Total) / grandTotal * 100, 2)
                        : 0
                })
                .OrderByDescending(x => x.Total)
                .ToListAsync();

            return rows;
        }

        public async Task<List<ShiftSessionDto>> GetShiftsInRangeAsync(DateTime from, DateTime to)
        {
            // Keeps shifts that overlap the range: opened on or before `to` and either still open
            // (Status "Open" or no CloseDate) or closed on or after `from`. A shift opened before
            // `from` and closed after it is therefore included.
            var entities = await _context.Set<ShiftSessions>()
                .AsNoTracking()
                .Where(x => !x.IsDeleted &&
                            x.OpenDate <= to &&
                            (x.Status == "Open" || x.CloseDate == null || x.CloseDate >= from))
                .OrderByDescending(x => x.OpenDate)
                .ToListAsync();

            var result = new List<ShiftSessionDto>(entities.Count);
            foreach (var entity in entities)
            {
                var dto = new ShiftSessionDto
                {
                    Id = entity.Id,
                    BranchId = entity.BranchId,
                    BranchName = entity.BranchName,
                    StoreId = entity.StoreId,
                    StoreName = entity.StoreName,
                    EmpId = entity.EmpId,
                    EmpName = entity.EmpName,
                    OpenDate = entity.OpenDate,
                    CloseDate = entity.CloseDate,
                    Status = entity.Status,
                    OpeningCash = entity.OpeningCash,
                    ExpectedClosingCash = entity.ExpectedClosingCash,
                    ActualClosingCash = entity.ActualClosingCash,
                    TotalSalesCount = entity.TotalSalesCount,
                    TotalSalesAmount = entity.TotalSalesAmount,
                    TotalCashSales = entity.TotalCashSales,
                    TotalMadaSales = entity.TotalMadaSales,
                    TotalAjelSales = entity.TotalAjelSales,
                    TotalReturns = entity.TotalReturns,
                    Notes = entity.Notes
                };
                // One summary call is awaited per shift, one after another. The time therefore
                // grows with the number of shifts in range.
                var summary = await ShiftCashCalculator.GetSummaryAsync(_context, entity.Id);
                dto.ApplySummary(summary);
                result.Add(dto);
            }

            // Re-sorted after the summaries are applied: open shifts (IsOpen true) come first,
            // then the newest OpenDate within each group.
            return result.OrderByDescending(x => x.IsOpen).ThenByDescending(x => x.OpenDate).ToList();
        }

        public Task<List<PosCategorySalesDto>> GetCategorySalesByShiftAsync(long shiftSessionId)
            => GetPosCategorySalesReportAsync(shiftSessionId);

        public Task<PosPeriodReportDto> GetPeriodReportAsync(PosPeriodFilterDto filter)
            => LoadAsync(filter);

        public async Task<List<EmployeeLookupDto>> GetShiftEmployeesAsync()
        {
            // Grouping by EmpId yields one entry per employee who ever had a non-deleted shift.
            // Max picks the lexically greatest stored name when they differ, and the placeholder
            // is used when all names are null.
            return (await _context.Set<ShiftSessions>()
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .GroupBy(x => x.EmpId)
                .Select(g => new EmployeeLookupDto
                {
                    Id = g.Key,
                    Name = g.Max(x => x.EmpName) ?? "غير محدد"
                })
                .ToListAsync())
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Writes Percent into the given rows in place, using double arithmetic and rounding to two
        /// decimals. For example, totals of 30 and 70 get 30 and 70. Rounded shares need not add to
        /// exactly 100, and a zero or empty sum leaves every row at 0.
        /// </summary>
        private static void ApplyCategoryPercent(List<PosCategorySalesDto> rows)
        {
            var grandTotal = rows.Sum(r => (double)r.Total);
            foreach (var row in rows)
                row.Percent = grandTotal > 0 ? Math.Round((double)row.Total / grandTotal * 100, 2) : 0;
        }
    }
}
