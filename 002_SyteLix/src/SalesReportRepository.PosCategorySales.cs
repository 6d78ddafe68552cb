/*
 * Builds a per-main-category sales summary for one shift by joining bill lines to their
 * non-deleted, non-suspended bills, grouping and sorting by total, then passing the list to
 * ApplyCategoryPercent.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Repositories.@interface.ReportInterface;

namespace SyteLix.Data.Repositories;

public partial class SalesReportRepository : ISalesReportRepository
{
    /// <summary>
    /// Category share for the selected shift only — Total% sums to 100% within that shift.
    /// </summary>
    public async Task<List<PosCategorySalesDto>> GetPosCategorySalesReportAsync(long shiftSessionId)
    {
        // A non-positive id returns an empty list without querying.
        if (shiftSessionId <= 0) return new List<PosCategorySalesDto>();

        var items = await (from d in _context.SellBillDetails.AsNoTracking()
                 join b in _context.SellBills.AsNoTracking()
                     on d.SellBillId equals b.Id
                 where !d.IsDeleted && !b.IsDeleted && !b.IsSusbend
                       && b.ShiftSessionId == shiftSessionId
                 select d into d
                 group d by new { d.MainCategoryId, d.MainCategryName } into g
                 select new PosCategorySalesDto
                 {
                     // The key includes the name, so one id stored with two names yields two rows.
                     CategoryId = g.Key.MainCategoryId,
                     CategoryName = g.Key.MainCategryName ?? "غير محدد",
                     BillCount = g.Select(x => x.SellBillId).Distinct().Count(),
                     Quantity = g.Sum(x => x.Quantity),
                     Total = g.Sum(x => x.SubTotal)
                 })
                .OrderByDescending(x => x.Total)
                .ToListAsync();

        // Runs after materialization, so it sees the shift's full category list.
        ApplyCategoryPercent(items);
        return items;
    }
}
