using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;

namespace SyteLix.Data.Repositories;

/// <summary>
/// Entities queued by AddAsync reach the database only when SaveAsync is called.
/// </summary>
public class EmployeeRepository : IEmployeeRepository
{
    private readonly SyteLixContext _context;
    public EmployeeRepository(SyteLixContext context) => _context = context;

    public async Task AddAsync(Employees employee)
        => await _context.Employees.AddAsync(employee);

    public async Task SaveAsync()
    {
        _context.FixNullValues();
        await _context.SaveChangesAsync();
    }

    public Task BulkInsertAsync(List<Employees> employees)
    {
        // The insert path is chosen by provider. Any other provider throws NotSupportedException.
        if (_context.Database.IsSqlServer())
            return BulkInsertSqlServer<Employees>(employees);

        if (_context.Database.IsSqlite())
            return BulkInsertSqlite(employees);

        throw new NotSupportedException();
    }

    private async Task BulkInsertSqlite(List<Employees> employees)
    {
        var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // Each chunk of up to 1000 rows is saved, then the tracker is cleared so memory stays
            // bounded. For example, 2500 rows give three saves of 1000, 1000 and 500. All chunks
            // share one transaction, so disposing it uncommitted after a failure undoes every
            // chunk.
            foreach (var chunk in employees.Chunk(1000))
            {
                await _context.Employees.AddRangeAsync(chunk);
                _context.FixNullValues();
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear();
            }
            await transaction.CommitAsync();
        }
        finally { transaction.Dispose(); }
    }

    private async Task BulkInsertSqlServer<T>(List<T> entities) where T : class
    {
        if (entities == null || entities.Count == 0)
            return;

        var entityType = _context.Model.FindEntityType(typeof(T))
            ?? throw new InvalidOperationException($"{typeof(T).Name} غير موجود في الـ DbContext");

        var tableName = entityType.GetTableName()!;
        // The schema falls back to dbo when the model sets none.
        var schema = entityType.GetSchema() ?? "dbo";
        var storeObject = StoreObjectIdentifier.Table(tableName, schema);

        try
        {
            // The entities are tracked only so FixNullValues sees them before the DataTable is
            // built. The finally clears the tracker so a later SaveAsync won't insert them again.
            await _context.Set<T>().AddRangeAsync(entities);
            _context.FixNullValues();

            var table = DataTableHelper.ToDataTable(entities);

            var connection = (SqlConnection)_context.Database.GetDbConnection();

            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            // أعمدة الجدول الفعلي التي تقبل bulk copy
            var tableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var schemaCmd = connection.CreateCommand())
            {
                // This lists the destination's non-computed columns, minus one system type, so
                // only columns bulk copy can write get mapped.
                schemaCmd.CommandText = @"SELECT name FROM sys.columns
                                WHERE object_id = OBJECT_ID(@t)
                                  AND is_computed = 0
                                  AND system_type_id <> 189";
                schemaCmd.Parameters.AddWithValue("@t", $"[{schema}].[{tableName}]");

                using var reader = await schemaCmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    tableColumns.Add(reader.GetString(0));
            }

            using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();

            try
            {
                // KeepIdentity writes the entities' own key values instead of server-generated
                // ones. A timeout of 0 means no time limit.
                using var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.KeepIdentity, transaction);
                bulkCopy.DestinationTableName = $"[{schema}].[{tableName}]";
                bulkCopy.BatchSize = 5000;
                bulkCopy.BulkCopyTimeout = 0;

                var unmappedColumns = new List<string>();

                foreach (DataColumn col in table.Columns)
                {
                    // This uses the EF column name for this table when the DataTable column is a
                    // mapped property, otherwise the DataTable name itself.
                    var columnName = entityType.FindProperty(col.ColumnName)?.GetColumnName(storeObject)
                                     ?? col.ColumnName;

                    // ❌ التحقق قبل الإدراج: إن لم يوجد العمود، ميّز به
                    if (!tableColumns.TryGetValue(columnName, out var dbName))
                    {
                        // Columns the table lacks are left out of the mapping instead of failing
                        // the copy.
                        unmappedColumns.Add(col.ColumnName);
                        continue;
                    }

                    // The set matches case-insensitively, so dbName is the spelling stored in the
                    // table.
                    bulkCopy.ColumnMappings.Add(col.ColumnName, dbName);
                }

                _ = unmappedColumns.Count;

                await bulkCopy.WriteToServerAsync(table);
                await transaction.CommitAsync();
            }
            catch (Exception)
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
        => await _context.Employees.CountAsync();

    public async Task ClearAsync()
    {
        // TRUNCATE also resets the identity seed. On any other provider, nothing is deleted.
        if (_context.Database.IsSqlServer())
            await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE employees");
        else if (_context.Database.IsSqlite())
            await _context.Employees.ExecuteDeleteAsync();
    }

    /// <summary>
    /// These forward to the private paths so callers can force one provider's insert.
    /// </summary>
    Task IEmployeeRepository.BulkInsertSqlServer(List<Employees> employees)
    => BulkInsertSqlServer(employees);

    Task IEmployeeRepository.BulkInsertSqlite(List<Employees> employees)
        => BulkInsertSqlite(employees);

    public async Task<List<Employees>> GetAllAsync()
    {
        // Ordering by Id gives a stable result order. Rows are untracked, so edits to them are
        // ignored by SaveAsync.
        return await _context.Employees
            .AsNoTracking()
            .OrderBy(x => x.Id)
            .ToListAsync();
    }

    public async Task<List<Employees>> CheckEmployee(string UserName, string Password)
    {
        // Inputs and stored values are both trimmed and nulls compare as empty, so " admin "
        // matches "admin". Several rows can match, ordered by EmpName.
        var userName = (UserName ?? string.Empty).Trim();
        var password = (Password ?? string.Empty).Trim();

        return await _context.Employees
            .Where(x => (x.UserName ?? "").Trim() == userName
            && (x.Password ?? "").Trim() == password)
            .AsNoTracking()
            .OrderBy(x => x.EmpName)
            .ToListAsync();//تنفيذ الأمر
    }
}
