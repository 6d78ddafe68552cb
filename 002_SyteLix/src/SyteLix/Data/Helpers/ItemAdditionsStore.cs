using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Helpers;

/// <summary>
/// قائمة إضافات الأصناف (جدول ItemAddition). الحذف يخفي الإضافة فقط، والفواتير السابقة ما تتأثر.
/// </summary>
public static class ItemAdditionsStore
{
    public static async Task<List<ItemAdditionDto>> GetActiveAsync(SyteLixContext context)
    {
        return await context.ItemAddition.AsNoTracking()
            .Where(x => !x.IsDeleted)
            .OrderBy(x => x.Name)
            .Select(x => new ItemAdditionDto { Id = x.Id, Name = x.Name })
            .ToListAsync();
    }

    /// <summary>
    /// Returns the new row's id; an active extra of the same name is reused instead.
    /// </summary>
    public static async Task<long> AddAsync(SyteLixContext context, string name, string? addedBy)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0)
            throw new ArgumentException("اسم الإضافة فارغ", nameof(name));

        var existing = await context.ItemAddition.AsNoTracking()
            .FirstOrDefaultAsync(x => !x.IsDeleted && x.Name == name);
        if (existing != null)
            return existing.Id;

        var row = new ItemAddition { Name = name, AddedBy = addedBy ?? "", AddDate = DateTime.Now };
        context.ItemAddition.Add(row);
        await context.SaveChangesAsync();
        return row.Id;
    }

    public static async Task<bool> DeleteAsync(SyteLixContext context, long id)
    {
        var row = await context.ItemAddition.FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (row == null)
            return false;
        row.IsDeleted = true;
        await context.SaveChangesAsync();
        return true;
    }
}
