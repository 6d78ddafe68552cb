using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories;

/// <summary>
/// This has the same shape as EmployeeRepository, but the SQL Server path writes to a fixed table
/// using identical column names.
/// </summary>
public class MainCategoriesRepository : IMainCategoriesRepository
{
    private readonly SyteLixContext _context;
    public MainCategoriesRepository(SyteLixContext context) => _context = context;

    public async Task AddAsync(MainCategories mainCategories)
        => await _context.MainCategories.AddAsync(mainCategories);

    public async Task SaveAsync()
    {
        _context.FixNullValues();
        await _context.SaveChangesAsync();
    }

    public Task BulkInsertAsync(List<MainCategories> mainCategories)
    {
        // The insert path is chosen by provider. Other providers throw NotSupportedException.
        if (_context.Database.IsSqlServer())
            return BulkInsertSqlServer(mainCategories);
       
        if (_context.Database.IsSqlite())
            return BulkInsertSqlite(mainCategories);

        throw new NotSupportedException();
    }

    private async Task BulkInsertSqlite(List<MainCategories> mainCategories)
    {
        var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // Up to 1000 rows are saved per chunk, with the tracker cleared between chunks. One
            // transaction covers all chunks, so an uncommitted dispose after a failure undoes
            // every chunk. An empty list commits an empty transaction.
            foreach (var chunk in mainCategories.Chunk(1000))
            {
                await _context.MainCategories.AddRangeAsync(chunk);
                _context.FixNullValues();
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear();
            }
            await transaction.CommitAsync();
        }
        finally { transaction.Dispose(); }
    }

    private async Task BulkInsertSqlServer(List<MainCategories> mainCategories)
    {
        if (mainCategories == null || mainCategories.Count == 0)
            return;

        try
        {
            // The entities are tracked only so FixNullValues runs on them. They are cleared in
            // finally so SaveAsync won't insert them again.
            await _context.MainCategories.AddRangeAsync(mainCategories);
            _context.FixNullValues();

            var table = DataTableHelper.ToDataTable(mainCategories);

            var connection = (SqlConnection)_context.Database.GetDbConnection();

            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();


            using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();
            
                try
                {
                    // KeepIdentity keeps the entities' own keys. A timeout of 0 means no limit.
                    using (var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.KeepIdentity, transaction))
                    {
                        bulkCopy.DestinationTableName = "dbo.MainCategories";
                        bulkCopy.BatchSize = 5000;
                        bulkCopy.BulkCopyTimeout = 0;

                        // Every DataTable column maps to a column of the same name with no check
                        // against the table. A missing column makes WriteToServerAsync fail, and
                        // the transaction is rolled back.
                        foreach (DataColumn column in table.Columns)
                            bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

                        await bulkCopy.WriteToServerAsync(table);
                        await transaction.CommitAsync();
                    }
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }

        }
        finally
        {
            _context.ChangeTracker.Clear();
        }
    }


    public async Task<int> CountAsync()
        => await _context.MainCategories.CountAsync();

    public async Task ClearAsync()
    {
        // TRUNCATE resets the identity seed. Other providers delete nothing.
        if (_context.Database.IsSqlServer())
            await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE MainCategories");
        else if (_context.Database.IsSqlite())
            await _context.MainCategories.ExecuteDeleteAsync();
    }

 

    Task IMainCategoriesRepository.BulkInsertSqlServer(List<MainCategories> mainCategories)
    => BulkInsertSqlServer(mainCategories);

Task IMainCategoriesRepository.BulkInsertSqlite(List<MainCategories> mainCategories)
    => BulkInsertSqlite(mainCategories);
}
