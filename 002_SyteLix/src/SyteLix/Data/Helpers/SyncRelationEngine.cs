using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;

namespace SyteLix.Data.Helpers;

/// <summary>
/// Re-links child rows to their parents by the shared GId after the parent table was replaced
/// and its local ids changed, for example SellBillDetails.ItemId from StockItems by GItemId.
/// The SQL is plain enough for both SQL Server and SQLite.
/// </summary>
public static class SyncRelationEngine
{
    public static async Task UpdateRelationByGId(SyteLixContext ctx,
        string childTable, string childForeignKeyColumn, string childGIdColumn,
        string parentTable, string parentLocalIdColumn, string parentGIdColumn)
    {
        var sql =
            $"UPDATE {childTable} SET {childForeignKeyColumn} = " +
            $"(SELECT p.{parentLocalIdColumn} FROM {parentTable} p WHERE p.{parentGIdColumn} = {childTable}.{childGIdColumn}) " +
            $"WHERE EXISTS (SELECT 1 FROM {parentTable} p WHERE p.{parentGIdColumn} = {childTable}.{childGIdColumn})";
        await ctx.Database.ExecuteSqlRawAsync(sql);
    }
}
