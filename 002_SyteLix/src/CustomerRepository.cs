/*
 * Reads and writes Customers rows through the SyteLixContext passed to the constructor, taking a
 * separate path for SQL Server and SQLite where they differ. AddAsync only tracks an entity, and
 * SaveAsync must be called to write it. Bulk inserts and clears write straight to the database.
 * Reads use no tracking, so SaveAsync does not persist edits to the entities they return.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using System.Data;

public class CustomerRepository : ICustomerRepository
{
    private readonly SyteLixContext _context;

    public CustomerRepository(SyteLixContext context)
    {
        _context = context;
    }

    public async Task SaveAsync()
    {
        _context.FixNullValues();
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Any provider other than SQL Server or SQLite throws NotSupportedException.
    /// </summary>
    public Task BulkInsertAsync(List<Customers> customers)
    {
        if (_context.Database.IsSqlServer())
        {
            return BulkInsertSqlServer(customers);
        }

        if (_context.Database.IsSqlite())
        {
            return BulkInsertSqlite(customers);
        }

        throw new NotSupportedException();
    }

    private async Task BulkInsertSqlite(List<Customers> customers)
    {
        using var transaction = await _context.Database.BeginTransactionAsync();

        // Chunks of 1000 share one transaction, so 2500 customers save as 1000, 1000 and 500; if a
        // save throws, disposing the uncommitted transaction rolls back the earlier chunks.
        foreach (var batch in customers.Chunk(1000))
        {
            await _context.Customers.AddRangeAsync(batch);

            _context.FixNullValues();

            await _context.SaveChangesAsync();

            // Clearing the tracker after each chunk stops memory growing with every inserted
            // entity.
            _context.ChangeTracker.Clear();
        }

        await transaction.CommitAsync();
    }

    private async Task BulkInsertSqlServer(List<Customers> customers)
    {
        var table = customers.ToDataTable();

        // This connection is separate from the context's, so the copy is outside any context
        // transaction and change tracking.
        using var connection = new Microsoft.Data.SqlClient.SqlConnection(
            _context.Database.GetConnectionString()!);

        await connection.OpenAsync();

        // A BulkCopyTimeout of 0 removes the time limit, and rows are sent 5000 per batch.
        using var bulkCopy = new Microsoft.Data.SqlClient.SqlBulkCopy(connection)
        {
            DestinationTableName = "Customers",
            BatchSize = 5000,
            BulkCopyTimeout = 0
        };

        // Each column is mapped to a destination column of the same name, so the DataTable's
        // column names must match the Customers table.
        foreach (DataColumn c in table.Columns)
        {
            bulkCopy.ColumnMappings.Add(
                c.ColumnName,
                c.ColumnName);
        }

        await bulkCopy.WriteToServerAsync(table);
    }

    public async Task<int> CountAsync()
    {
        return await _context.Customers.CountAsync();
    }

    /// <summary>
    /// Providers other than these two return without deleting anything.
    /// </summary>
    public async Task ClearAsync()
    {
        if (_context.Database.IsSqlServer())
        {
            await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE customers");
        }
        else if (_context.Database.IsSqlite())
        {
            await _context.Customers.ExecuteDeleteAsync();
        }
    }

    Task ICustomerRepository.BulkInsertSqlServer(List<Customers> customers)
    {
        return BulkInsertSqlServer(customers);
    }

    Task ICustomerRepository.BulkInsertSqlite(List<Customers> customers)
    {
        return BulkInsertSqlite(customers);
    }


    public async Task<List<Customers>> GetAllAsync()
    {
        return await _context.Customers
            .AsNoTracking()
            .OrderBy(x => x.CustomerName)
            .ToListAsync();
    }

    public async Task<List<Customers>> SearchCustomersAsync(string keyword)
    {
        // Blank input returns an empty list without a query; otherwise the trimmed keyword is
        // matched within name or phone, with at most 30 results.
        if (string.IsNullOrWhiteSpace(keyword))
            return new List<Customers>();

        keyword = keyword.Trim();

        return await _context.Customers
            .AsNoTracking()
            .Where(x =>
                (x.CustomerName != null && x.CustomerName.Contains(keyword)) ||
                (x.Phone != null && x.Phone.Contains(keyword)))
            .OrderBy(x => x.CustomerName)
            .Take(30)
            .ToListAsync();
    }

    public async Task AddAsync(Customers customer)
    {
        await _context.Customers.AddAsync(customer);
    }

     public async Task<Customers?> GetById(long? CustomerId)
    {
        // Null, zero and negative ids return null without querying.
        if (CustomerId == null || CustomerId <= 0)
            return null;

        return await _context.Customers
        .AsNoTracking()
        .FirstOrDefaultAsync(x => x.Id == CustomerId);
    }


} 
