/*
 * Declares supplier data access: add, search, get by id, count, clear, save, and bulk insert with
 * separate SQL Server and SQLite forms.
 */
using SyteLix.Data.Entities;

public interface ISupplierRepository
{
    Task SaveAsync();

    Task BulkInsertAsync(List<Suppliers> suppliers);

    Task BulkInsertSqlServer(List<Suppliers> suppliers);

    Task BulkInsertSqlite(List<Suppliers> suppliers);

    Task<int> CountAsync();
    Task ClearAsync();
    Task<List<Suppliers>> GetAllAsync();

    Task<List<Suppliers>> SearchSuppliersAsync(string keyword);

    Task AddAsync(Suppliers supplier);

    Task<Suppliers?> GetById(long? supplierId);
}
