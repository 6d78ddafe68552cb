/*
 * Persistence contract for customers: single and engine-specific bulk inserts, counting, clearing,
 * listing, keyword search, lookup by id and saving pending changes.
 */
using SyteLix.Data.Entities;

public interface ICustomerRepository
{
    Task AddAsync(Customers item);
    Task BulkInsertSqlServer(List<Customers> items);
    Task BulkInsertSqlite(List<Customers> items);
    Task BulkInsertAsync(List<Customers> items);
    Task<int> CountAsync();
    Task ClearAsync();

    Task<List<Customers>> GetAllAsync();
    Task<List<Customers>> SearchCustomersAsync(string keyword);
    Task SaveAsync();
    Task<Customers>  GetById(long? CustomerId);
}
