// SalesReportRepository bodies kept out of the build: none compiles against this data model.
// Twins of the built method their interface member hands to: GetCashierSalesReportAsync
// (-> GetPosSalesByCashierAsync) and GetCategorySalesByShiftAsync (-> GetPosCategorySalesReportAsync).
// Written for a data model that is not here: GetPeriodReportAsync built another report on classes
// that exist nowhere (-> LoadAsync); GetOrderOutBillsShortAsync read an OrderOutBills table that
// does not exist (-> GetSummary); GetCategorySalesReportAsync and GetPosSalesByCategoryAsync also
// counted held bills (-> GetSalesByMainCategoryAsync, GetPosCategorySalesReportAsync).
namespace SyteLix.Data.Repositories
{
    public partial class SalesReportRepository
    {
        // from SyteLix/Data/Repositories/SalesReportRepository.cs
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

        // from SyteLix/Data/Repositories/SalesReportRepository.cs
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

        // from SyteLix/Data/Repositories/SalesReportRepository.cs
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

        // from SalesReportRepository.cs
        /// <summary>
        /// Deleted bills are excluded, but suspended bills in the shift are not, unlike the date-range
        /// reports.
        /// </summary>
        public async Task<List<PosCategorySalesDto>> GetPosSalesByCategoryAsync(long shiftSessionId)
        {
            // Loads whole bills with their details into memory and groups on the client. Deleted
            // detail lines are filtered after loading, so they are still fetched.
            var bills = await _context.SellBills
                .AsNoTracking()
                .Include(x => x.SellBillDetails)
                .Where(x => x.IsDeleted == false && x.ShiftsMasterId == shiftSessionId)
                .ToListAsync();

            // Count adds quantities, not lines, so it can be fractional. Total multiplies quantity by
            // the per-unit price after discount, for example 2.5 × 4.00 = 10.00.
            var groups = bills
                .SelectMany(x => x.SellBillDetails.Where(d => d.IsDeleted == false))
                .GroupBy(d => new { d.CategoryId, d.CategoryName })
                .Select(g => new PosCategorySalesDto
                {
                    CategoryId = g.Key.CategoryId,
                    CategoryName = g.Key.CategoryName ?? "غير محدد",
                    Count = g.Sum(d => d.Quantity),
                    Total = g.Sum(d => d.Quantity * d.AfterDiscountPrice),
                })
                .OrderByDescending(x => x.Total)
                .ToList();

            return groups;
        }

        // from SyteLix/Data/Repositories/Implementations/SalesReportRepository.cs
        public async Task<List<SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportSummaryDto>> GetOrderOutBillsShortAsync(SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportFilterDto filter)
        {
            var from = filter.DateFrom.Date;
            var to = filter.DateTo.Date.AddDays(1);

            var query = _context.OrderOutBills
                .AsNoTracking()
                .Where(x => x.BillDate >= from && x.BillDate < to);

            if (!string.IsNullOrWhiteSpace(filter.SearchText))
            {
                var search = filter.SearchText.Trim();

                query = query.Where(x =>
                    x.BillNumber.ToString().Contains(search) ||
                    (x.DelegateBehalf != null && x.DelegateBehalf.Contains(search)) ||
                    (x.EmpName != null && x.EmpName.Contains(search)));
            }

            return await query
                .OrderByDescending(x => x.BillDate)
                .Select(x => new SyteLix.Data.Dto.SyteLix.Data.Dto.Reports.SalesReportSummaryDto
                {
                })
                .ToListAsync();
        }

        // from SyteLix/Data/Repositories/Implementations/SalesReportRepository.cs
        /// <summary>
        /// Unlike GetSalesReportAsync, this method and the daily and payment reports also leave out
        /// suspended bills.
        /// </summary>
        public async Task<List<SyteLix.Data.Dto.ReportsDto.PosCashierSalesDto>> GetCashierSalesReportAsync(DateTime fromDate, DateTime toDate)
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

            // Grouping on both id and name means one employee id stored with two different names
            // gives two rows.
            return await query
                .GroupBy(x => new { x.EmpId, x.EmpName })
                .Select(g => new SyteLix.Data.Dto.ReportsDto.PosCashierSalesDto
                {
                    EmpId = g.Key.EmpId == null ? 0 : (int)g.Key.EmpId,
                    EmpName = g.Key.EmpName ?? "",
                    TotalSales = g.Sum(x => x.Total),
                    TotalDiscount = g.Sum(x => x.Discount),
                    TotalTax = g.Sum(x => x.Tax),
                    InvoiceCount = g.Count()
                })
                .OrderByDescending(x => x.TotalSales)
                .ToListAsync();
        }

    }
}
