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
        public async Task<List<PosCategorySalesDto>> GetCategorySalesReportAsync(DateTime fromDate, DateTime toDate)
        {
            var from = fromDate.Date;
            // The end of the range is the last tick of toDate's day. For example, toDate
            // 2024-03-05 10:00 becomes 2024-03-05 23:59:59.9999999, so bills from the whole final
            // day are included.
            var to = toDate.Date.AddDays(1).AddTicks(-1);

            var rows = await _context.SellBillDetails
                .AsNoTracking()
                .Where(d => !d.IsDeleted && d.SellBill != null && !d.SellBill.IsDeleted &&
                            d.SellBill.BillDate >= from && d.SellBill.BillDate <= to)
                .Where(d => d.Item != null && d.Item.ItemTypeName != null)
                .GroupBy(d => new { d.Item!.ItemTypeId, d.Item!.ItemTypeName })
                .Select(g => new PosCategorySalesDto
                {
                    ItemTypeId = g.Key.ItemTypeId,
                    ItemTypeName = g.Key.ItemTypeName ?? "غير محدد",
                    Total = g.Sum(x => x.Total),
                    Qty = g.Sum(x => x.qty)
                })
                .OrderByDescending(x => x.Total)
                .ToListAsync();

            ApplyCategoryPercent(rows);
            return rows;
        }
        public async Task<List<PosReturnSalesDto>> GetReturnSalesReportAsync(DateTime fromDate, DateTime toDate)
        {
            var from = fromDate.Date;
            var to = toDate.Date.AddDays(1).AddTicks(-1);

            var returns = await _context.ReturnSellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.BillDate >= from && x.BillDate <= to)
                .OrderByDescending(x => x.Id)
                .ToListAsync();

            // Every loaded return's Id is looked up in kinds[x.Id], so the resolved map is
            // expected to hold an entry for each return passed in.
            var kinds = await ShiftCashCalculator.ResolveReturnKindsAsync(_context, returns);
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


        public Task<ShiftSummaryDto> GetShiftSalesSummaryAsync(long shiftSessionId)
            => ShiftCashCalculator.GetSummaryAsync(_context, shiftSessionId);

        public async Task<List<PosReturnSalesDto>> GetReturnSalesByShiftAsync(long? shiftSessionId)
        {
            // A null or non-positive id returns an empty list without querying.
            if (shiftSessionId is null || shiftSessionId <= 0)
                return new List<PosReturnSalesDto>();

            var returns = await _context.ReturnSellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.ShiftSessionId == shiftSessionId)
                .OrderByDescending(x => x.Id)
                .ToListAsync();

            var kinds = await ShiftCashCalculator.ResolveReturnKindsAsync(_context, returns);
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
            if (shiftSessionId is null || shiftSessionId <= 0)
                return new List<PosTodaySaleDto>();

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

            var query = _context.SellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && !x.IsSusbend && x.ShiftSessionId == shiftSessionId);

            // The grand total is a separate query over the same filter, used for percentages. For
            // example, a method with 250 out of 1000 gives 25.00.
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
                // This runs one summary query per shift in turn, so the number of round trips
                // grows with the number of shifts in range.
                var summary = await ShiftCashCalculator.GetSummaryAsync(_context, entity.Id);
                dto.ApplySummary(summary);
                result.Add(dto);
            }

            // Open shifts are listed first, newest first within each group.
            return result.OrderByDescending(x => x.IsOpen).ThenByDescending(x => x.OpenDate).ToList();
        }

        public async Task<List<PosCategorySalesDto>> GetCategorySalesByShiftAsync(long shiftSessionId)
        {
            var rows = await _context.SellBillDetails
                .AsNoTracking()
                .Where(d => !d.IsDeleted &&
                            d.SellBill != null && !d.SellBill.IsDeleted && !d.SellBill.IsSusbend &&
                            d.SellBill.ShiftSessionId == shiftSessionId)
                .Where(d => d.Item != null && d.Item.ItemTypeName != null)
                .GroupBy(d => new { d.Item!.ItemTypeId, d.Item!.ItemTypeName })
                .Select(g => new PosCategorySalesDto
                {
                    ItemTypeId = g.Key.ItemTypeId,
                    ItemTypeName = g.Key.ItemTypeName ?? "غير محدد",
                    Total = g.Sum(x => x.Total),
                    Qty = g.Sum(x => x.qty)
                })
                .OrderByDescending(x => x.Total)
                .ToListAsync();

            ApplyCategoryPercent(rows);
            return rows;
        }

        public async Task<PosPeriodReportDto> GetPeriodReportAsync(PosPeriodFilterDto filter)
        {
            var from = filter.FromDate.Date;
            var to = filter.ToDate.Date.AddDays(1).AddTicks(-1);

            var branchId = filter.BranchId;
            var empId = filter.EmpId;
            var shiftId = filter.ShiftSessionId;
            var payMethod = string.IsNullOrWhiteSpace(filter.PayMethod) ? null : filter.PayMethod.Trim();

            // فواتير البيع
            var sellBase = _context.SellBills.AsNoTracking()
                .Where(x => !x.IsDeleted && !x.IsSusbend && x.BillDate >= from && x.BillDate <= to);

            if (branchId.HasValue) sellBase = sellBase.Where(x => x.StoreId == branchId.Value);
            if (empId.HasValue) sellBase = sellBase.Where(x => x.EmpId == empId.Value);
            if (shiftId.HasValue) sellBase = sellBase.Where(x => x.ShiftSessionId == shiftId.Value);
            if (!string.IsNullOrWhiteSpace(payMethod))
                sellBase = sellBase.Where(x => x.PayMethodAr == payMethod || x.PayMethod == payMethod);

            var summary = await sellBase
                .GroupBy(x => 1)
                .Select(g => new PosSalesSummaryDto
                {
                    TotalBills = g.Count(),
                    TotalAmount = g.Sum(x => x.Total),
                    TotalDiscount = g.Sum(x => x.Discount),
                    TotalTax = g.Sum(x => x.Tax)
                })
                .FirstOrDefaultAsync() ?? new PosSalesSummaryDto();

            // The average is rounded to 2 places. For example, 1000 over 3 bills gives 333.33.
            summary.AverageBill = summary.TotalBills > 0
                ? Math.Round(summary.TotalAmount / summary.TotalBills, 2)
                : 0;

            var byDay = await sellBase
                .GroupBy(x => x.BillDate.Date)
                .Select(g => new PosSalesByDayDto
                {
                    Date = g.Key,
                    BillCount = g.Count(),
                    Total = g.Sum(x => x.Total)
                })
                .OrderBy(x => x.Date)
                .ToListAsync();

            var byHour = await sellBase
                .GroupBy(x => x.BillDate.Hour)
                .Select(g => new PosSalesByHourDto
                {
                    Hour = g.Key,
                    BillCount = g.Count(),
                    Total = g.Sum(x => x.Total)
                })
                .OrderBy(x => x.Hour)
                .ToListAsync();

            var byPayMethod = await sellBase
                .GroupBy(x => x.PayMethodAr ?? x.PayMethod ?? "غير محدد")
                .Select(g => new PosPaymentSalesDto
                {
                    PayMethod = g.Key,
                    PayMethodAr = g.Key,
                    BillCount = g.Count(),
                    Total = g.Sum(x => x.Total)
                })
                .OrderByDescending(x => x.Total)
                .ToListAsync();

            // Percentages are computed in memory over the same grouped rows, so they add up to
            // about 100 apart from rounding.
            var grandPayTotal = byPayMethod.Sum(x => x.Total);
            foreach (var pay in byPayMethod)
                pay.Percent = grandPayTotal > 0 ? Math.Round(pay.Total / grandPayTotal * 100, 2) : 0;

            // Bills whose EmpId is zero or negative are left out of the per-cashier breakdown but
            // still counted in the overall summary.
            var byCashierQuery = sellBase.Where(x => x.EmpId > 0);
            var byCashierRaw = await byCashierQuery
                .GroupBy(x => new { x.EmpId, x.EmpName })
                .Select(g => new
                {
                    g.Key.EmpId,
                    g.Key.EmpName,
                    BillCount = g.Count(),
                    Total = g.Sum(x => x.Total)
                })
                .ToListAsync();

            // Discount per cashier is summed from detail lines, not from the bill's own Discount
            // used in the overall summary, so the two totals can differ. A cashier with no
            // non-deleted detail lines gets zero through GetValueOrDefault.
            var byCashierDiscount = (await byCashierQuery
                .Join(_context.Set<SellBillDetails>().AsNoTracking().Where(d => !d.IsDeleted),
                    s => s.Id, d => d.SellBillId, (s, d) => new { s.EmpId, d.Discount })
                .GroupBy(x => x.EmpId)
                .Select(g => new
                {
                    EmpId = g.Key,
                    DiscountTotal = g.Sum(x => x.Discount)
                })
                .ToListAsync()).ToDictionary(x => x.EmpId, x => x.DiscountTotal);

            var byCashier = new List<PosCashierPerformanceDto>();
            foreach (var row in byCashierRaw)
            {
                byCashier.Add(new PosCashierPerformanceDto
                {
                    EmpId = row.EmpId,
                    EmployeeName = row.EmpName ?? "غير محدد",
                    BillCount = row.BillCount,
                    Total = row.Total,
                    TotalDiscount = byCashierDiscount.GetValueOrDefault(row.EmpId)
                });
            }

            foreach (var c in byCashier)
                c.AverageBill = c.BillCount > 0 ? Math.Round(c.Total / c.BillCount, 2) : 0;

            byCashier = byCashier.OrderByDescending(x => x.Total).ToList();

            // مرتجعات — قبل حساب الصافي
            var returnsBase = _context.ReturnSellBills.AsNoTracking()
                .Where(x => !x.IsDeleted && x.BillDate >= from && x.BillDate <= to);

            if (empId.HasValue) returnsBase = returnsBase.Where(x => x.EmpId == empId.Value);
            if (shiftId.HasValue) returnsBase = returnsBase.Where(x => x.ShiftSessionId == shiftId.Value);

            // The list is capped at the 200 most recent returns before the pay-method filter runs,
            // so with more returns in range the count and amount below cover only those 200.
            var returnsList = await returnsBase
                .OrderByDescending(x => x.BillDate)
                .Take(200)
                .ToListAsync();

            var returnKinds = await ShiftCashCalculator.ResolveReturnKindsAsync(_context, returnsList);
            var returns = returnsList.Select(x => new
            {
                Bill = x,
                Method = ShiftCashCalculator.ToArabic(returnKinds[x.Id])
            });

            // Sales are matched on either the Arabic or the raw pay method, but returns are
            // compared only against the Arabic label from ToArabic, so the filter value must be in
            // that form to match any return.
            if (!string.IsNullOrWhiteSpace(payMethod))
                returns = returns.Where(x => x.Method == payMethod);

            var returnList = returns.ToList();

            var returnsSummary = new PosReturnsSummaryDto
            {
                ReturnBillsCount = returnList.Count,
                ReturnTotalAmount = returnList.Sum(x => (double)x.Bill.Total)
            };

            // The top returns reuse the date, employee and shift filters but not the pay-method
            // filter, so they can include returns left out of the summary above.
            var topReturns = await returnsBase
                .OrderByDescending(x => x.Total)
                .Take(10)
                .Select(x => new PosReturnSalesDto
                {
                    Id = x.Id,
                    ReturnBillNumber = x.ReturnBillNumber,
                    BillNumber = x.BillNumber,
                    Time = x.BillDate.ToString("hh:mm tt"),
                    EmployeeName = x.EmpName ?? "",
                    CustomerName = x.CustomerName ?? "",
                    Total = x.Total
                })
                .ToListAsync();

            // الأكثر مبيعاً
            var itemsRaw = await _context.SellBillDetails.AsNoTracking()
                .Join(_context.Items.AsNoTracking(), d => d.ItemId, i => i.Id, (d, i) => new { d, Item = i })
                .Where(x => !x.d.IsDeleted && !x.d.SellBill.IsDeleted &&
                            x.d.SellBill.BillDate >= from && x.d.SellBill.BillDate <= to)
                .Where(x => !branchId.HasValue || x.d.SellBill.StoreId == branchId.Value)
                .Where(x => !empId.HasValue || x.d.SellBill.EmpId == empId.Value)
                .Where(x => !shiftId.HasValue || x.d.SellBill.ShiftSessionId == shiftId.Value)
                .Where(x => payMethod == null ||
                            x.d.SellBill.PayMethodAr == payMethod || x.d.SellBill.PayMethod == payMethod)
                .Join(_context.Units.AsNoTracking(), x => x.d.UnitId, u => u.Id, (x, u) => new { x.d, x.Item, Unit = u })
                .GroupBy(x => new { x.Item.Id, ItemName = x.Item.NameAr, UnitName = x.Unit.NameAr })
                .Select(g => new
                {
                    g.Key.Id,
                    ItemName = g.Key.ItemName ?? "غير محدد",
                    Unit = g.Key.UnitName,
                    Qty = g.Sum(x => x.d.qty),
                    Tota = g.Sum(x => x.d.Total)
                })
                .OrderByDescending(x => x.Tota)
                .Take(20)
                .ToListAsync();

            var topItems = itemsRaw.Select(x => new PosTopItemDto
            {
                ItemId = x.Id,
                ItemName = x.ItemName,
                Unit = x.Unit,
                Qty = x.Qty,
                Total = x.Tota,
            }).ToList();

            var report = new PosPeriodReportDto
            {
                Filter = filter,
                Summary = summary,
                ByDay = byDay,
                ByHour = byHour,
                ByCashier = byCashier,
                ByPayMethod = byPayMethod,
                TopItems = topItems,
                ReturnsSummary = returnsSummary,
                TopReturns = topReturns
            };

            var totalSales = summary.TotalAmount;
            // Shifts are loaded for the date range only; branch, employee, shift and pay-method
            // filters are not applied, so the shift summary can cover more than the sales figures
            // above it.
            var shiftsInRange = await GetShiftsInRangeAsync(from, to);
            foreach (var shift in shiftsInRange)
                shift.ApplyCurrentSalesTotals(shift.TotalSalesCount, totalSales);

            report.Shifts = shiftsInRange;
            report.ShiftsSummary.TotalShifts = shiftsInRange.Count;
            report.ShiftsSummary.OpenShifts = shiftsInRange.Count(x => x.IsOpen);
            report.ShiftsSummary.ClosedShifts = shiftsInRange.Count(x => !x.IsOpen);
            report.ShiftsSummary.TotalOpeningCash = shiftsInRange.Sum(x => x.OpeningCash);
            report.ShiftsSummary.TotalCashSales = shiftsInRange.Sum(x => x.TotalCashSales);
            report.ShiftsSummary.TotalMadaSales = shiftsInRange.Sum(x => x.TotalMadaSales);
            report.ShiftsSummary.TotalAjelSales = shiftsInRange.Sum(x => x.TotalAjelSales);
            report.ShiftsSummary.TotalOperationalReturns = shiftsInRange.Sum(x => x.TotalReturns);
            report.ShiftsSummary.TotalReturns = shiftsInRange.Sum(x => x.TotalReturnsAmount);
            report.ShiftsSummary.TotalDepositAmounts = shiftsInRange.Sum(x => x.TotalDepositAmount);
            report.ShiftsSummary.TotalExpectedClosing = shiftsInRange.Sum(x => x.ExpectedClosingCash);
            // Actual closing cash and the difference are summed only for closed shifts, while
            // expected closing cash includes open ones.
            report.ShiftsSummary.TotalActualClosing = shiftsInRange.Where(x => !x.IsOpen).Sum(x => x.ActualClosingCash);
            report.ShiftsSummary.TotalDifference = shiftsInRange.Where(x => !x.IsOpen).Sum(x => x.Difference);
            // Net sales subtract only returns that survived the 200-row cap and the pay-method
            // filter. Returns are never filtered by branch, so with a branch filter the net mixes
            // branch sales with returns from all branches.
            report.ShiftsSummary.NetSales = totalSales - summary.TotalDiscount - returnsSummary.ReturnTotalAmount;

            return report;
        }

        public async Task<List<EmployeeLookupDto>> GetShiftEmployeesAsync()
        {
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
        /// Percentages are worked out in double after rounding to 2 places, so a category with 30
        /// out of 120 gives 25. If the grand total is zero, every row gets 0.
        /// </summary>
        private static void ApplyCategoryPercent(List<PosCategorySalesDto> rows)
        {
            var grandTotal = rows.Sum(r => (double)r.Total);
            foreach (var row in rows)
                row.Percent = grandTotal > 0 ? Math.Round((double)row.Total / grandTotal * 100, 2) : 0;
        }
    }
}
