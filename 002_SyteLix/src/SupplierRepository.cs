/*
 * Reads and writes supplier rows through one shared EF Core context. AddAsync only stages an
 * entity, and nothing is written until SaveAsync runs FixNullValues and then SaveChangesAsync.
 * BulkInsertAsync chooses a path by provider. SQLite adds rows in tracked batches inside one
 * transaction, while SQL Server streams a DataTable through SqlBulkCopy on its own connection.
 * Every insert path gives a supplier a new GId when its GId is Guid.Empty.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;

public class SupplierRepository : ISupplierRepository
{
    private readonly SyteLixContext _context;

    public SupplierRepository(SyteLixContext context)
    {
        _context = context;
    }

    // =========================
    // SAVE
    // =========================
    public async Task SaveAsync()
    {
        DbContextExtensions.FixNullValues(_context);

        await _context.SaveChangesAsync();
    }

     

    public Task BulkInsertAsync(List<Suppliers> suppliers)
    {
        if (_context.Database.IsSqlServer())
            return BulkInsertSqlServer(suppliers);

        if (_context.Database.IsSqlite())
            return BulkInsertSqlite(suppliers);

        throw new NotSupportedException();
    }
    private async Task BulkInsertSqlite(List<Suppliers> suppliers)
    {
        await using var transaction = await _context.Database.BeginTransactionAsync();

        // Each batch holds up to 1000 rows, so 2500 suppliers give saves of 1000, 1000 and 500 in
        // one transaction. If a later batch throws, the transaction is disposed uncommitted and
        // the earlier batches roll back.
        foreach (var batch in suppliers.Chunk(1000))
        {
            foreach (var s in batch)
            {
                if (s.GId == Guid.Empty)
                    s.GId = Guid.NewGuid();
            }
            // 🔥 Add أسرع
            await _context.Suppliers.AddRangeAsync(batch);

            DbContextExtensions.FixNullValues(_context);

            await _context.SaveChangesAsync();

            // Detaching every entry after each save keeps the tracked set at about one batch
            // instead of the whole list.
            _context.ChangeTracker.Clear(); // 🔥 memory cleanup
        }

        await transaction.CommitAsync();
    }
    private async Task BulkInsertSqlServer(List<Suppliers> suppliers)
    {
        foreach (var s in suppliers)
        {
            if (s.GId == Guid.Empty)
                s.GId = Guid.NewGuid();
        }
        var table = DataTableHelper.ToDataTable(suppliers);

        // The connection is opened separately from the context's connection string, so the copy
        // joins no context transaction and the change tracker never sees it.
        using var connection = new SqlConnection(
            _context.Database.GetConnectionString());

        await connection.OpenAsync();

        using var bulkCopy = new SqlBulkCopy(connection)
        {
            DestinationTableName = "Suppliers",
            BatchSize = 5000,
            BulkCopyTimeout = 0
        };

        // Columns are mapped by name, so each DataTable column must match a Suppliers column.
        // BulkCopyTimeout 0 lets the copy run with no time limit.
        foreach (DataColumn column in table.Columns)
            bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

        await bulkCopy.WriteToServerAsync(table);
    }

    Task ISupplierRepository.BulkInsertSqlServer(List<Suppliers> suppliers)
        => BulkInsertSqlServer(suppliers);

    Task ISupplierRepository.BulkInsertSqlite(List<Suppliers> suppliers)
        => BulkInsertSqlite(suppliers);
     
    public async Task<int> CountAsync()
    {
        return await _context.Suppliers.CountAsync();
    }

    public async Task ClearAsync()
    {
        // SQLite has no TRUNCATE, so it gets a DELETE instead. Any other provider leaves the table
        // untouched, and both statements run at once without SaveAsync.
        if (_context.Database.IsSqlServer())
            await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE Suppliers");
        else if (_context.Database.IsSqlite())
            await _context.Suppliers.ExecuteDeleteAsync();
    }

    public async Task<List<Suppliers>> GetAllAsync()
    {
        return await _context.Suppliers
            .AsNoTracking()
            .OrderBy(x => x.SupplierName)
            .ToListAsync();
    }
    public async Task<List<Suppliers>> SearchSuppliersAsync(string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return new List<Suppliers>();

        keyword = keyword.Trim();

        // A row matches when the trimmed keyword is a substring of its name, phone or tax number,
        // and null columns are skipped. At most 30 rows come back, ordered by name.
        return await _context.Suppliers
            .AsNoTracking()
            .Where(x =>
                (x.SupplierName != null && x.SupplierName.Contains(keyword)) ||
                (x.Phone != null && x.Phone.Contains(keyword)) ||
                (x.TaxNumber != null && x.TaxNumber.Contains(keyword))
            )
            .OrderBy(x => x.SupplierName)
            .Take(30) // 🔥 تحسين أداء البحث
            .ToListAsync();
    }
    public async Task AddAsync(Suppliers supplier)
    {
        if (supplier.GId == Guid.Empty)
            supplier.GId = Guid.NewGuid();

        await _context.Suppliers.AddAsync(supplier);
    }
    public async Task<Suppliers> GetById(long? supplierId)
    {
        if (supplierId == null) return null;
        return await _context.Suppliers.FindAsync(supplierId);
    }
}
