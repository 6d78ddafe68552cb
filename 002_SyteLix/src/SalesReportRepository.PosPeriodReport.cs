/*
 * Builds a POS report for the half-open period From to To, narrowed by employee, shift and pay
 * method when given. One filtered bill query is built once and reused. It gives the sale list,
 * totals per payment label, category totals through a join with bill details, and employee totals,
 * each run as its own database query. Returns are loaded into memory and labelled with an Arabic
 * pay kind resolved by ShiftCashCalculator. They are then filtered by pay method, listed, and
 * merged into the employee rows, which are sorted last.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data;
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.@interface.ReportInterface;

namespace SyteLix.Data.Repositories;

/// <summary>
/// تقرير المبيعات للفترة المحددة (POS).
/// يقرأ الفواتير والمرتجعات بـ LINQ مباشر على DbContext،
/// بدون أي طرق مخزّنة.
/// يعتمد على Conditional WHERE Pattern.
/// </summary>
public partial class SalesReportRepository : ISalesReportRepository
{
    public async Task<PosPeriodReportDto> LoadAsync(PosPeriodFilterDto filter)
    {
        var dto = new PosPeriodReportDto();
        // A null filter gives back a report with nothing loaded, and no query runs.
        if (filter == null) return dto;

        var from   = filter.From;
        var to     = filter.To;
        // Zero means no employee filter. The checks below test for greater than zero, so a zero or
        // negative id also turns the filter off; shiftId works the same way.
        var empId  = filter.EmpId ?? 0;
        var shiftId = filter.ShiftId ?? 0;
        // Whitespace-only text counts as no pay filter, and trimming lets padded text still match
        // the stored labels.
        var payMethod = string.IsNullOrWhiteSpace(filter.PayMethod) ? null : filter.PayMethod.Trim();
        // The filter may name a sale's own label ("نقدي") or the short label a return gets
        // ("نقد"); both are read as their pay kind, and a sale of that kind is found by the code
        // the sale stores.
        var payKind = payMethod == null ? PayKind.Unknown : ShiftCashCalculator.Classify(payMethod);
        // An unclassified label falls back to the trimmed text itself, so the stored-code test
        // below then repeats the text test.
        var payCode = payKind switch
        {
            PayKind.Cash => "Cash",
            PayKind.Mada => "Mada",
            PayKind.Ajel => "Installments",
            PayKind.CashMada => "CashMada",
            _ => payMethod
        };

        // ====== Base: الفواتير المكتملة خلال الفترة ======
        var bills = _context.SellBills.AsNoTracking()
            .Where(x => !x.IsDeleted && !x.IsSusbend
                     && x.BillDate >= from && x.BillDate < to);

        // Each Where adds an AND to the same query, and nothing runs until a ToListAsync. Every
        // section below therefore sees exactly these filters.
        if (empId > 0)
            bills = bills.Where(x => x.EmpId == empId);
        if (shiftId > 0)
            bills = bills.Where(x => x.ShiftSessionId == shiftId);
        // Compared against the Arabic name first, falling back to PayMethod, the same key the
        // payment grouping below uses, or against the stored code of the filter's pay kind.
        if (payMethod != null)
            bills = bills.Where(x => (x.PayMethodAr ?? x.PayMethod) == payMethod || x.PayMethod == payCode);

        // ===== المبيعات =====
        dto.Sales = await bills.OrderByDescending(x => x.BillDate)
            .Select(x => new PosTodaySaleDto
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
                ShiftName = x.ShiftSessionId == null ? "—" : "#" + x.ShiftSessionId
            })
            .ToListAsync();

        // ===== الدفع =====
        dto.Payments = await bills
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

        // Shares are worked out in memory after loading; totals of 300 and 100 give 75 and 25.
        // When the sum is zero, every share is 0, so there is no division by zero.
        var paymentSum = dto.Payments.Sum(p => p.Total);
        foreach (var p in dto.Payments)
            p.Percent = paymentSum > 0 ? Math.Round(p.Total / paymentSum * 100, 2) : 0;

        // ===== مبيعات التصنيفات =====
        dto.Categories = await _context.SellBillDetails.AsNoTracking()
            .Join(bills, d => d.SellBillId, b => b.Id, (d, b) => new { d, b })
            .Where(x => !x.d.IsDeleted)
            .GroupBy(x => new { x.d.MainCategoryId, x.d.MainCategryName })
            .Select(g => new PosCategorySalesDto
            {
                CategoryId = g.Key.MainCategoryId,
                CategoryName = g.Key.MainCategryName ?? "غير محدد",
                BillCount = g.Select(x => x.d.SellBillId).Distinct().Count(),
                Quantity = g.Sum(x => x.d.Quantity),
                Total = g.Sum(x => x.d.SubTotal)
            })
            .OrderByDescending(x => x.Total)
            .ToListAsync();

        ApplyCategoryPercent(dto.Categories);

        // ===== مبيعات الموظفين =====
        dto.Employees = await bills
            .GroupBy(x => new { x.EmpId, x.EmpName })
            .Select(g => new PosEmployeeSalesDto
            {
                EmpId = g.Key.EmpId,
                CashierName = g.Key.EmpName ?? "غير محدد",
                BillCount = g.Count(),
                ShiftCount = g.Where(x => x.ShiftSessionId != null).Select(x => x.ShiftSessionId).Distinct().Count(),
                Total = g.Sum(x => x.Total),
                Discount = g.Sum(x => x.Discount)
            })
            .ToListAsync();

        // This is the same list object as dto.Employees, so rows added while merging returns end
        // up in it before the final sort.
        var employeesList = dto.Employees;

        // ===== المرتجعات =====
        var retsQ = _context.ReturnSellBills.AsNoTracking()
            .Where(x => !x.IsDeleted
                     && x.BillDate >= from && x.BillDate < to);
        // Returns take the same date, employee and shift filters, but pay method is not filtered
        // here. A return's kind comes from ResolveReturnKindsAsync, not from a column, so that
        // filter runs in memory after loading.
        if (empId > 0)
            retsQ = retsQ.Where(x => x.EmpId == empId);
        if (shiftId > 0)
            retsQ = retsQ.Where(x => x.ShiftSessionId == shiftId);

        var retBills = await retsQ.OrderByDescending(x => x.BillDate).ToListAsync();
        // Keyed by return Id. ResolveReturnKind indexes this directly, so any loaded return
        // without an entry throws KeyNotFoundException.
        var kinds = await ShiftCashCalculator.ResolveReturnKindsAsync(_context, retBills);

        // A return passes when there is no pay filter, when its label equals the filter text, or
        // when the filter's kind maps to the same Arabic label. That lets a sale label such as
        // "نقدي" still match returns labelled with the short form.
        var returnsWithMethod = retBills
            .Select(r => new { Bill = r, Method = ResolveReturnKind(r, kinds) })
            .Where(x => payMethod == null || x.Method == payMethod
                        || (payKind != PayKind.Unknown && x.Method == ShiftCashCalculator.ToArabic(payKind)))
            .ToList();

        // Id here is the 1-based position in newest-first order, not the return's database id.
        dto.Returns = returnsWithMethod.Select((r, index) => new PosReturnSalesDto
        {
            Id = index + 1,
            ReturnBillNumber = r.Bill.ReturnBillNumber,
            BillNumber = r.Bill.BillNumber,
            Time = r.Bill.BillDate.ToString("hh:mm tt"),
            BillDate = r.Bill.BillDate.ToString("dd-MM-yyyy"),
            EmployeeName = r.Bill.EmpName ?? "",
            CustomerName = r.Bill.CustomerName ?? "",
            Total = r.Bill.Total,
            PayMethod = r.Method
        }).ToList();

        // دمج إحصائيات المرتجعات في الموظفين
        foreach (var g in returnsWithMethod.GroupBy(r => r.Bill.EmpId))
        {
            // Matching is by EmpId only. Sales were grouped by id and name, so if one id appears
            // under two names, the returns go to the first row found.
            var kv = employeesList.FirstOrDefault(e => e.EmpId == g.Key);
            if (kv == null)
            {
                // An employee with returns but no sales in the period gets a row whose sales
                // figures keep their defaults.
                kv = new PosEmployeeSalesDto
                {
                    EmpId = g.Key,
                    CashierName = g.First().Bill.EmpName ?? "غير محدد"
                };
                employeesList.Add(kv);
            }
            // This is set, not added to, because each employee group is visited once.
            kv.ReturnsCount = g.Count();
            kv.ReturnsTotal = g.Sum(r => (double)r.Bill.Total);
        }

        // Sorting uses sales total only, so return-only rows, whose total is zero, sort among the
        // lowest.
        dto.Employees = employeesList.OrderByDescending(e => e.Total).ToList();

        return dto;
    }

    /// <summary>
    /// The Arabic pay-method label of a return, from the kinds resolved for the same list.
    /// </summary>
    private static string ResolveReturnKind(ReturnSellBills r, Dictionary<long, PayKind> kinds)
        => ShiftCashCalculator.ToArabic(kinds[r.Id]);
}
