/*
 * Persistence contract for main categories: single and engine-specific bulk inserts, counting and
 * clearing.
 */
using SyteLix.Data.Entities;

public interface IMainCategoriesRepository
{
    Task AddAsync(MainCategories mainCategories);
    Task BulkInsertSqlServer(List<MainCategories> mainCategories);
    Task BulkInsertSqlite(List<MainCategories> mainCategories);
    Task BulkInsertAsync(List<MainCategories> mainCategories);
    Task<int> CountAsync();
    Task ClearAsync();
}
