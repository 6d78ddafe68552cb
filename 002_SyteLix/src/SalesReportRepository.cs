/*
 * Builds point-of-sale sales and return reports by querying the SellBills and ReturnSellBills sets
 * of the EF Core context in _context without change tracking. Each date-range method turns its
 * inclusive from and to dates into a half-open window that starts at midnight of fromDate and ends
 * just before midnight after toDate, so bills at any time on the last day are kept. Most methods
 * load the matching bills in one query and then group, page or total them in memory. Cashier
 * totals and invoice history instead group or union inside the database. Deleted rows are dropped
 * throughout, and null employee, item or customer names get placeholder text.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Dto.ReportsDto.SyteLix.Data.Dto.Reports;
using SyteLix.Data.Dto.SyteLix.Data.Dto.Reports;
using SyteLix.Data.Dto.SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Dto.SyteLix.Data.Dto.ResultViewModel;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Wpf.Helpers;
using SyteLix.Data.Repositories.@interface.ReportInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories;

public partial class SalesReportRepository : ISalesReportRepository
{
    // ── POS Sales Report ──────────────────────────────────────
    public async Task<List<PosCashierSalesDto>> GetPosSalesByCashierAsync(
        DateTime fromDate, DateTime toDate)
    {
        // Example: a from and to that both fall on the same day at 15:30 give from as that day's
        // 00:00 and to as the next day's 00:00, so the whole day is covered and nothing from the
        // next day is.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        // Grouping by both EmpId and EmpName runs in the database, so one employee id stored with
        // two different names yields two rows. Suspended bills are left out of every sum, and rows
        // come back with the highest Total first.
        return await _context.SellBills
            .AsNoTracking()
            .Where(x => x.IsDeleted == false &&
                        x.IsSusbend == false &&
                        x.BillDate >= from &&
                        x.BillDate < to)
            .GroupBy(x => new { x.EmpId, x.EmpName })
            .Select(g => new PosCashierSalesDto
            {
                EmpId = g.Key.EmpId,
                CashierName = g.Key.EmpName ?? "غير محدد",
                BillCount = g.Count(),
                Total = g.Sum(x => x.Total),
                Discount = g.Sum(x => x.Discount),
                Tax = g.Sum(x => x.Tax),
                CashAmount = g.Sum(x => x.CashPayed),
                MadaAmount = g.Sum(x => x.Madapayed),
            })
            .OrderByDescending(x => x.Total)
            .ToListAsync();
    }
    /// <summary>
    /// Passes the shift session id straight to GetPosCategorySalesReportAsync and adds no filtering
    /// or shaping of its own.
    /// </summary>
    public Task<List<PosCategorySalesDto>> GetPosSalesByCategoryAsync(long shiftSessionId)
        => GetPosCategorySalesReportAsync(shiftSessionId);
    // ── Return Bills Report ───────────────────────────────────
    public async Task<List<PosEmployeeReturnSummaryDto>> GetPosReturnBillsAsync(
        DateTime fromDate, DateTime toDate)
    {
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        // Loads whole return bills together with all their details. AsSplitQuery fetches the
        // details in a separate SQL query, so header columns are not repeated for every detail
        // row. Deleted details are still loaded here and are only removed in the grouping below.
        var allBills = await _context.ReturnSellBills
            .AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Details)
            .Where(x => x.IsDeleted == false &&
                        x.BillDate >= from &&
                        x.BillDate < to)
            .ToListAsync();

        // Groups by name alone, so two employees sharing a name merge and EmpId is the first
        // distinct id seen in that group. BillsCount counts distinct bill ids among live detail
        // lines, so a return whose lines are all deleted is not counted. Example: bill A with live
        // lines of quantity 1 and 3 and bill B with only deleted lines give BillsCount 1 and
        // ItemsCount 4. Total sums detail SubTotal values, not the bill header Total.
        var groups = allBills
            .GroupBy(x => x.EmpName ?? "غير محدد")
            .Select(g => new
            {
                EmpName = g.Key,
                EmpId   = g.Select(x => x.EmpId).Distinct().FirstOrDefault(),
                AllItems = g.SelectMany(x => x.Details)
                            .Where(d => d.IsDeleted == false)
                            .ToList(),
            })
            .Select(g => new PosEmployeeReturnSummaryDto
            {
                EmpId       = g.EmpId,
                EmployeeName = g.EmpName,
                BillsCount  = g.AllItems.Select(d => d.ReturnSellBillId).Distinct().Count(),
                ItemsCount  = g.AllItems.Sum(d => (decimal)d.Quantity),
                Total       = g.AllItems.Sum(d => (decimal)d.SubTotal),
            })
            .OrderByDescending(x => x.Total)
            .ToList();

        return groups;
    }

    public async Task<List<EmployeeSalesDetailDto>> GetPosReturnBillsDetailsAsync(
        DateTime fromDate, DateTime toDate)
    {
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        // Uses the same load as GetPosReturnBillsAsync: whole return bills with all details, so
        // deleted lines are filtered afterwards in memory.
        var returnBills = await _context.ReturnSellBills
            .AsNoTracking()
            .AsSplitQuery()
            .Include(x => x.Details)
            .Where(x => x.IsDeleted == false &&
                        x.BillDate >= from &&
                        x.BillDate < to)
            .ToListAsync();

        // Produces one entry per employee name holding a flat list of that employee's live return
        // lines, with no ordering applied to employees or lines. Line Total is Quantity times
        // priceAfterDiscount, and DiscountAmount is the per-unit Discount times Quantity. Example:
        // quantity 2, priceAfterDiscount 9.5 and Discount 0.5 give Total 19 and DiscountAmount 1.
        // BillDate comes from the line's AddDate rather than the bill's date.
        var groups = returnBills
            .GroupBy(x => x.EmpName ?? "غير محدد")
            .Select(g => new EmployeeSalesDetailDto
            {
                EmployeeName = g.Key,
                Items = g.SelectMany(x => x.Details)
                    .Where(d => d.IsDeleted == false)
                    .Select(d => new EmployeeSalesItemDto
                    {
                        ItemName       = d.ItemName ?? "غير محدد",
                        Quantity       = (decimal)d.Quantity,
                        Price          = (decimal)d.priceAfterDiscount,
                        Total          = (decimal)d.Quantity * (decimal)d.priceAfterDiscount,
                        DiscountAmount = (decimal)d.Discount * (decimal)d.Quantity,
                        BillId         = (int)d.ReturnSellBillId,
                        BillDate       = d.AddDate,
                    })
                    .ToList()
            })
            .ToList();

        return groups;
    }

    /// <summary>
    /// Returns one row per live detail line for a single page of return bills. Because a page holds
    /// pageSize bills, it can hold more or fewer than pageSize rows.
    /// </summary>
    public async Task<PaginatedResult<PosItemsReportViewModel>> GetPosReturnItemBillDetailsAsync(
        DateTime fromDate, DateTime toDate, string? searchText = null,
        int page = 1, int pageSize = 50)
    {
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        // ── استعلام خفيف — بدون Includes ثقيلة ──
        var billsQuery = _context.ReturnSellBills
            .AsNoTracking()
            .AsSplitQuery()
            .Where(x => x.IsDeleted == false &&
                        x.BillDate >= from &&
                        x.BillDate < to);

        // Blank or whitespace-only text applies no filter. Otherwise a bill is kept when its bill
        // number as text, its customer name or its employee name contains the text; a null name
        // never matches.
        if (!string.IsNullOrWhiteSpace(searchText))
            billsQuery = billsQuery.Where(x =>
                x.BillNumber.ToString().Contains(searchText) ||
                (x.CustomerName != null && x.CustomerName.Contains(searchText)) ||
                (x.EmpName != null && x.EmpName.Contains(searchText)));

        // جلب الفواتير مع تفاصيلها — AsSplitQuery تحلها بـ queries منفصلة
        var returnBills = await billsQuery
            .Include(x => x.Details.Where(d => d.IsDeleted == false))
            .ToListAsync();

        // الترقيم بعد الجلب (لأن الترقيم يعتمد على الفواتير لا الأصناف)
        var totalCount = returnBills.Count;

        // page is 1-based and bills are ordered newest first. Example: page 3 with pageSize 50
        // skips 100 bills and takes bills 101 to 150. A page below 1 gives a negative skip, which
        // Enumerable.Skip treats as zero.
        var pagedBills = returnBills
            .OrderByDescending(x => x.BillDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        var results = new List<PosItemsReportViewModel>();

        foreach (var bill in pagedBills)
        {
            foreach (var item in bill.Details.Where(d => d.IsDeleted == false))
            {
                // Example: display price 10.00, price after discount 8.75 and quantity 3 give a
                // per-unit discount of 1.25, DiscountTotal 3.75 and BeforeDiscount 30.00.
                // AfterDiscount is read from the stored SubTotal and is not recomputed, and Vat
                // repeats the whole bill's Tax on every line of that bill.
                var discountPerUnit = (decimal)Math.Round(item.ItemDisplayPrice - item.priceAfterDiscount, 2);
                var discountTotal = discountPerUnit * (decimal)item.Quantity;
                var GrandTotal = (decimal)(item.ItemDisplayPrice * item.Quantity);

                results.Add(new PosItemsReportViewModel
                {
                    Id = item.Id,
                    ReturnSellBillId = bill.Id,
                    BillSerial = bill.BillNumber.ToString(),
                    ClientName = bill.CustomerName ?? "بدون عميل",
                    EmployeeName = bill.EmpName ?? "غير محدد",
                    ItemName = item.ItemName ?? "غير محدد",
                    Quantity = (decimal)item.Quantity,
                    Price = (decimal)item.ItemDisplayPrice,
                    DiscountAmount = discountPerUnit,
                    DiscountTotal = Math.Round(discountTotal, 2),
                    BeforeDiscount = Math.Round(GrandTotal, 2),
                    AfterDiscount = (decimal)Math.Round(item.SubTotal, 2),
                    Vat = (decimal)bill.Tax,
                    BillDate = item.AddDate,
                });
            }
        }

        // TotalCount is the number of matching bills, not of rows, so a caller's page count is
        // TotalCount divided by pageSize, rounded up.
        return new PaginatedResult<PosItemsReportViewModel>
        {
            Items = results,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize,
        };
    }

    /// <summary>
    /// Covers one calendar day, from midnight to midnight.
    /// </summary>
    public async Task<DashboardSummaryDto> GetPosSalesDashboardAsync(DateTime date)
    {
        // The end is exclusive: a bill stamped exactly at the next midnight belongs to the next
        // day.
        var dayStart = date.Date;
        var dayEnd = dayStart.AddDays(1);

        var bills = await _context.SellBills
            .AsNoTracking()
            .Where(x => x.IsDeleted == false && x.IsSusbend == false
                     && x.BillDate >= dayStart && x.BillDate < dayEnd)
            .ToListAsync();

        // Cashier groups use the bill's employee, with a placeholder for null. The employee groups
        // below drop bills that have no EmpName instead.
        var byCashier = bills
            .GroupBy(x => x.EmpName ?? "غير محدد")
            .Select(g => new SalesCategoryGroupDto
            {
                GroupName = g.Key,
                SalesCount = g.Count(),
                Amount = g.Sum(x => x.Total),
            })
            .OrderByDescending(x => x.Amount)
            .ToList();

        var byEmployee = bills
            .Where(x => x.EmpName != null)
            .GroupBy(x => x.EmpName!)
            .Select(g => new SalesCategoryGroupDto
            {
                GroupName = g.Key,
                SalesCount = g.Count(),
                Amount = g.Sum(x => x.Total),
            })
            .OrderByDescending(x => x.Amount)
            .ToList();

        // Only cash and Mada are filled in (a bill keeps no bank-paid amount), so Visa,
        // BankTransfer, Wallet, Other and Credit amounts stay 0.
        var paymentAmounts = new PaymentTypeAmountsDto
        {
            Cash = bills.Sum(x => x.CashPayed),
            MadaNetwork = bills.Sum(x => x.Madapayed),
            Visa = 0,
        };

        // A bill split between cash and Mada counts under both methods, so the counts can add up
        // to more than the number of bills. Credit counts every bill with a positive remaining
        // amount, whatever else was paid on it.
        var paymentCounts = new PaymentTypeCountsDto
        {
            Cash = bills.Count(x => x.CashPayed > 0),
            MadaNetwork = bills.Count(x => x.Madapayed > 0),
            Visa = 0,
            Credit = bills.Count(x => x.RemainAmount > 0),
        };

        return new DashboardSummaryDto
        {
            ByCashier = byCashier,
            ByEmployee = byEmployee,
            PaymentAmounts = paymentAmounts,
            PaymentCounts = paymentCounts,
        };
    }

    /// <summary>
    /// Repeats the single-day dashboard calculation over an inclusive date range, so a call with
    /// the same date for both ends gives the same result as GetPosSalesDashboardAsync for that
    /// date.
    /// </summary>
    public async Task<DashboardSummaryDto> GetPosSalesDashboardRangeAsync(DateTime fromDate, DateTime toDate)
    {
        var fromd = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        var bills = await _context.SellBills
            .AsNoTracking()
            .Where(x => x.IsDeleted == false && x.IsSusbend == false
                     && x.BillDate >= fromd && x.BillDate < to)
            .ToListAsync();

        var byCashier = bills
            .GroupBy(x => x.EmpName ?? "غير محدد")
            .Select(g => new SalesCategoryGroupDto
            {
                GroupName = g.Key,
                SalesCount = g.Count(),
                Amount = g.Sum(x => x.Total),
            })
            .OrderByDescending(x => x.Amount)
            .ToList();

        var byEmployee = bills
            .Where(x => x.EmpName != null)
            .GroupBy(x => x.EmpName!)
            .Select(g => new SalesCategoryGroupDto
            {
                GroupName = g.Key,
                SalesCount = g.Count(),
                Amount = g.Sum(x => x.Total),
            })
            .OrderByDescending(x => x.Amount)
            .ToList();

        var paymentAmounts = new PaymentTypeAmountsDto
        {
            Cash = bills.Sum(x => x.CashPayed),
            MadaNetwork = bills.Sum(x => x.Madapayed),
            Visa = 0,
        };

        var paymentCounts = new PaymentTypeCountsDto
        {
            Cash = bills.Count(x => x.CashPayed > 0),
            MadaNetwork = bills.Count(x => x.Madapayed > 0),
            Visa = 0,
            Credit = bills.Count(x => x.RemainAmount > 0),
        };

        return new DashboardSummaryDto
        {
            ByCashier = byCashier,
            ByEmployee = byEmployee,
            PaymentAmounts = paymentAmounts,
            PaymentCounts = paymentCounts,
        };
    }

    // ════════════════════════════════════════════════════════════════
    // Invoice History — جلب جميع الفواتير (مبيعات + مرتجعات) مع فلاتر
    // ════════════════════════════════════════════════════════════════
    public async Task<SalesInvoiceHistoryDto> GetInvoiceHistoryAsync(InvoiceHistoryFilterDto filter)
    {
        // A value of -1 stands for "no filter" for employee, cashier and shift. A blank cashier id
        // becomes "-1", and a null shift id becomes -1. Payment method and branch filters are
        // skipped when their values are null instead.
        var empId = filter.EmployeeId;
        var effectiveCashierId = string.IsNullOrWhiteSpace(filter.CashierId) ? "-1" : filter.CashierId;
        var shiftId = filter.ShiftSessionId ?? -1;
        var dtFrom = filter.FromDate.Date;
        var dtTo = filter.ToDate.Date.AddDays(1);

        // The cashier of a bill is its employee, so the cashier id is the employee id as text.
        // The branch filter reads the bill's own branch.
        var query = from sb in _context.SellBills
                    where sb.IsDeleted == false
                       && sb.BillDate >= dtFrom && sb.BillDate < dtTo
                       && (empId == -1 || sb.EmpId == empId)
                       && (effectiveCashierId == "-1" || sb.EmpId.ToString() == effectiveCashierId)
                       && (shiftId == -1 || sb.ShiftSessionId == shiftId)
                       && (!filter.PaymentMethodId.HasValue || sb.PaymentTypeID == filter.PaymentMethodId!.Value)
                       && (!filter.BranchId.HasValue || sb.BranchId == filter.BranchId)
                    select new SalesInvoiceHistoryItemDto
                    {
                        BillId = sb.Id,
                        BillSerial = sb.BillNumber.ToString(),
                        BillDate = sb.BillDate,
                        ClientId = sb.CustomerId,
                        ClientName = sb.CustomerName,
                        CashierId = sb.EmpId.ToString(),
                        CashierName = sb.EmpName,
                        EmployeeName = sb.EmpName ?? "غير محدد",
                        PaymentMethodId = sb.PaymentTypeID,
                        Total = sb.Total,
                        Discount = sb.Discount,
                        Tax = sb.Tax,
                        CashPayed = sb.CashPayed,
                        Remaining = sb.RemainAmount,
                        IsReturn = false,
                        ShiftSessionId = sb.ShiftSessionId,
                        OriginalBillId = null,
                    };

        // Return bills take the payment method from the original sale through a left join. A
        // return with no original has a null method and fails any payment-method filter.
        // A return keeps no paid or remaining amount of its own, so both are 0.
        var returnQuery = from r in _context.ReturnSellBills
                          join orig in _context.SellBills on r.SellBillId equals orig.Id into og
                          from orig in og.DefaultIfEmpty()
                          where r.IsDeleted == false
                             && r.BillDate >= dtFrom && r.BillDate < dtTo
                             && (empId == -1 || r.EmpId == empId)
                             && (effectiveCashierId == "-1" || r.EmpId.ToString() == effectiveCashierId)
                             && (shiftId == -1 || r.ShiftSessionId == shiftId)
                             && (!filter.PaymentMethodId.HasValue || orig.PaymentTypeID == filter.PaymentMethodId!.Value)
                             && (!filter.BranchId.HasValue || r.BranchId == filter.BranchId)
                          select new SalesInvoiceHistoryItemDto
                          {
                              BillId = r.Id,
                              BillSerial = r.BillNumber.ToString(),
                              BillDate = r.BillDate,
                              ClientId = r.CustomerId,
                              ClientName = r.CustomerName,
                              CashierId = r.EmpId.ToString(),
                              CashierName = r.EmpName,
                              EmployeeName = r.EmpName ?? "غير محدد",
                              PaymentMethodId = orig.PaymentTypeID,
                              Total = r.Total,
                              Discount = r.Discount,
                              Tax = r.Tax,
                              CashPayed = 0,
                              Remaining = 0,
                              IsReturn = true,
                              ShiftSessionId = r.ShiftSessionId,
                              OriginalBillId = r.SellBillId,
                          };

        // Union runs as a SQL UNION, which drops rows that are identical in every projected
        // column. Sale and return rows never merge with each other because IsReturn differs.
        // Sorting by BillDate, newest first, also happens in the database.
        var allItems = await query.Union(returnQuery)
            .OrderByDescending(x => x.BillDate)
            .ToListAsync();

        // Return rows are added with their stored Total, Tax and Discount, so these totals include
        // returns and do not subtract them. Remaining and cash totals come only from sales, since
        // every return row carries 0 for both.
        var totalAmount = allItems.Sum(x => x.Total);
        var totalTax = allItems.Sum(x => x.Tax);
        var totalDiscount = allItems.Sum(x => x.Discount);
        var totalRemaining = allItems.Sum(x => x.Remaining);
        var cashTotal = allItems.Sum(x => x.CashPayed);

        // Count by payment method name from the PayMethods list
        var payTotals = Enum.GetValues<PayMethods>()
            .Select(x => new { Id = (int)x, PaymentName = x.GetDisplayName() })
            .ToList();

        // Only payment methods used at least once are listed, most used first. Rows whose method
        // is missing are left out of this breakdown but still count in TotalCount.
        var totalByPaymentType = payTotals
            .Select(pt => new PaymentTypeCountDto
            {
                PaymentType = pt.PaymentName,
                Count = allItems.Count(x => x.PaymentMethodId == pt.Id),
            })
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count)
            .ToList();

        // Each PaymentMethodId is matched against the integer value of a PayMethods member, and
        // GetDisplayName supplies that member's label. A row whose id matches no member is left
        // out of TotalByPayType but still counts in TotalCount.
        var result = new SalesInvoiceHistoryDto
        {
            TotalAmount = totalAmount,
            TotalTax = totalTax,
            TotalDiscount = totalDiscount,
            TotalCash = cashTotal,
            TotalRemaining = totalRemaining,
            TotalCount = allItems.Count,
            TotalByPayType = totalByPaymentType,
            Items = allItems,
        };

        return result;
    }

    // ════════════════════════════════════════════════════════════════
    // Include details for a specific invoice
    // ════════════════════════════════════════════════════════════════
    public async Task<List<SalesInvoiceHistoryDetailsItemDto>?> GetInvoiceHistoryDetailsAsync(long billId, bool isReturn)
    {
        // isReturn decides which of the two queries can return anything, because the other query's
        // where clause is always false. The result is a single summary row for the bill itself,
        // not its item lines, and ItemId holds the bill id cast to int.
        var query = from sb in _context.SellBills
                    where sb.Id == billId && sb.IsDeleted == false && !isReturn
                    select new SalesInvoiceHistoryDetailsItemDto
                    {
                        BillId = sb.Id,
                        ItemId = (int)sb.Id,
                        ItemName = "فاتورة بيع",
                        Quantity = 1,
                        Total = sb.Total,
                        IsReturn = false,
                    };

        var returnQuery = from r in _context.ReturnSellBills
                          where r.Id == billId && r.IsDeleted == false && isReturn
                          select new SalesInvoiceHistoryDetailsItemDto
                          {
                              // Quantity -1 marks a return, while a sale row carries 1.
                              BillId = r.Id,
                              ItemId = (int)r.Id,
                              ItemName = "فاتورة مرتجع",
                              Quantity = -1,
                              Total = r.Total,
                              IsReturn = true,
                          };

        var result = await query.Union(returnQuery).ToListAsync();
        // Returns null instead of an empty list when no live bill of the requested kind has this
        // id, so callers must check for null.
        return result.Count > 0 ? result : null;
    }
}
