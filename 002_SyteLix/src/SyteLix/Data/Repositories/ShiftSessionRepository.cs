/*
 * Stores and reads cash-drawer shift sessions through an EF Core context and hands them out as
 * DTOs. A shift is opened with status "Open" and the current local time. It is closed by fetching
 * a summary from ShiftCashCalculator, setting expected cash to opening cash plus the summary's
 * NetCash, and recording the difference from the counted cash. The summary totals are copied to
 * both the entity and the caller's DTO. Editing opening cash later shifts a closed shift's
 * expected cash and difference by the same delta instead of recalculating them. Reads skip
 * soft-deleted rows, and status is matched by the literal strings "Open" and "Closed".
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Repositories;

public class ShiftSessionRepository : IShiftSessionRepository
{
    /// <summary>
    /// Shared by every method, so each SaveChangesAsync call saves everything the context is
    /// tracking, not just the row touched here.
    /// </summary>
    private readonly SyteLixContext _context;

    public ShiftSessionRepository(SyteLixContext context)
    {
        _context = context;
    }

    public async Task<ShiftSessionDto?> GetActiveShiftForEmployeeAsync(long empId)
    {
        // If an employee has more than one open row, the one with the latest OpenDate is returned.
        var entity = await _context.Set<ShiftSessions>()
            .Where(x => x.EmpId == empId && x.Status == "Open" && !x.IsDeleted)
            .OrderByDescending(x => x.OpenDate)
            .FirstOrDefaultAsync();

        if (entity == null) return null;

        return MapToDto(entity);
    }

    public async Task<long> OpenShiftAsync(ShiftSessionDto shift)
    {
        // Id, OpenDate, Status and AddDate are set here, not taken from the DTO, and AddedBy
        // records the employee's name.
        var entity = new ShiftSessions
        {
            BranchId = shift.BranchId,
            BranchName = shift.BranchName,
            StoreId = shift.StoreId,
            StoreName = shift.StoreName,
            EmpId = shift.EmpId,
            EmpName = shift.EmpName,
            OpenDate = DateTime.Now,
            Status = "Open",
            OpeningCash = shift.OpeningCash,
            AddDate = DateTime.Now,
            AddedBy = shift.EmpName
        };

        _context.Set<ShiftSessions>().Add(entity);
        await _context.SaveChangesAsync();
        // Read after saving so that any key assigned by the database is what gets returned.
        return entity.Id;
    }

    /// <summary>
    /// Uses the same formula as closing but takes opening cash from the caller and saves nothing,
    /// e.g. opening 500 with NetCash 1200 gives 1700.
    /// </summary>
    public async Task<double> CalculateExpectedCashAsync(long shiftSessionId, double openingCash)
    {
        var summary = await ShiftCashCalculator.GetSummaryAsync(_context, shiftSessionId);
        return openingCash + summary.NetCash;
    }

    public async Task CloseShiftAsync(ShiftSessionDto shift)
    {
        var entity = await _context.Set<ShiftSessions>()
            .FindAsync(shift.Id);

        // A missing or deleted shift returns quietly, while an already closed one throws.
        if (entity == null || entity.IsDeleted) return;

        if (entity.Status == "Closed")
            throw new InvalidOperationException("الوردية مقفولة أصلًا");

        var summary = await ShiftCashCalculator.GetSummaryAsync(_context, shift.Id);

        entity.CloseDate = DateTime.Now;
        entity.Status = "Closed";
        entity.ExpectedClosingCash = entity.OpeningCash + summary.NetCash;
        entity.ActualClosingCash = shift.ActualClosingCash;
        // A null counted amount is treated as 0, so expected 1700 with nothing entered gives a
        // difference of -1700.
        entity.CashDifference = (shift.ActualClosingCash ?? 0) - entity.ExpectedClosingCash;
        entity.Notes = shift.Notes;

        entity.TotalSalesCount = summary.TotalCount;
        entity.TotalSalesAmount = summary.TotalAmount;
        entity.TotalCashSales = summary.CashAmount;
        entity.TotalMadaSales = summary.MadaAmount;
        entity.TotalAjelSales = summary.AjelAmount;
        entity.TotalReturns = summary.ReturnsAmount;

        entity.ModifyDate = DateTime.Now;
        entity.ModifiedBy = shift.EmpName;

        await _context.SaveChangesAsync();

        // The caller's DTO is only updated after the save returns, so if the save throws the DTO
        // is left as it was.
        shift.ApplySummary(summary);
        shift.ExpectedClosingCash = entity.ExpectedClosingCash;
        shift.Status = "Closed";
        shift.CloseDate = entity.CloseDate;
    }
  

    public async Task UpdateOpeningCashAsync(long shiftId, double openingCash, string? modifiedBy = null)
    {
        if (openingCash < 0)
            throw new ArgumentOutOfRangeException(nameof(openingCash), "مبلغ العهدة ما يصير بالسالب");

        var shift = await _context.Set<ShiftSessions>().FindAsync(shiftId);

        if (shift == null || shift.IsDeleted)
            throw new InvalidOperationException("الوردية غير موجودة");

        var oldOpening = shift.OpeningCash;

        shift.OpeningCash = openingCash;

        // For a closed shift the summary is not fetched again; only the delta is applied. Changing
        // opening cash from 500 to 600 moves expected cash from 1700 to 1800, and a counted 1750
        // then gives a difference of -50.
        if (shift.Status == "Closed")
        {
            // الفرق في العهدة بيعدل المطلوب بالظبط
            shift.ExpectedClosingCash += (openingCash - oldOpening);

            // If no counted amount was recorded, CashDifference is left unchanged.
            if (shift.ActualClosingCash != null)
            {
                shift.CashDifference = shift.ActualClosingCash.Value - shift.ExpectedClosingCash;
            }
        }

        shift.ModifyDate = DateTime.Now;
        // A blank modifiedBy keeps the previous editor.
        shift.ModifiedBy = string.IsNullOrWhiteSpace(modifiedBy) ? shift.ModifiedBy : modifiedBy;

        var affected = await _context.SaveChangesAsync();

        if (affected == 0)
            throw new InvalidOperationException("لم يتم حفظ التعديل في قاعدة البيانات");
    }


    public async Task<List<ShiftSessionDto>> GetShiftsByIdsAsync(IEnumerable<long> ids)
    {
        // A null input is treated as empty, and duplicate ids are removed before the list goes
        // into the query.
        var idList = ids?.Distinct().ToList() ?? new List<long>();
        if (idList.Count == 0)
            return new List<ShiftSessionDto>();

        var entities = await _context.Set<ShiftSessions>()
            .AsNoTracking()
            .Where(x => idList.Contains(x.Id) && !x.IsDeleted)
            .ToListAsync();

        // Ids that are missing or deleted are dropped, and because there is no ordering the
        // results need not follow the input order.
        return entities.Select(MapToDto).ToList();
    }

    private ShiftSessionDto MapToDto(ShiftSessions entity)
    {
        return new ShiftSessionDto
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
    }
}
