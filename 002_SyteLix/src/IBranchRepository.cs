/*
 * Persistence contract for branch data: adding, bulk inserts per database engine, counting,
 * clearing, and reading or updating a branch.
 */
using SyteLix.Data.Entities;

public interface IBranchRepository
{
    Task AddAsync(Branches branches);
    Task BulkInsertSqlServer(Branches branches);
    Task BulkInsertSqlite(Branches branches);
    Task BulkInsertAsync(Branches branches);
    Task<int> CountAsync();
    Task ClearAsync();
    Task<Branches> GetBranchAsync();
    Task UpdateAsync(Branches branch);
}
