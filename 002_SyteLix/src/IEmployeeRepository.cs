/*
 * Persistence contract for employees: single and engine-specific bulk inserts, counting, clearing,
 * listing, and a lookup by user name and password.
 */
using SyteLix.Data.Entities;

public interface IEmployeeRepository
{
    Task AddAsync(Employees employee);
    Task BulkInsertSqlServer(List<Employees> employees);
    Task BulkInsertSqlite(List<Employees> employees);
    Task BulkInsertAsync(List<Employees> employees);
    Task<List<Employees>?> CheckEmployee(string UserName, string Password);
    Task<int> CountAsync();
    Task ClearAsync();
    Task<List<Employees>?> GetAllAsync();
}
