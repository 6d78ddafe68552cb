/*
 * Stores and reads Branches rows through an EF Core context, with behaviour chosen by the database
 * provider. AddAsync and UpdateAsync only stage changes on the context, and nothing is written
 * until SaveAsync. BulkInsertAsync saves straight away and then clears the change tracker. On SQL
 * Server it does this inside a transaction with identity insert turned on, so the entity's own key
 * values are stored. ClearAsync empties the table using a statement suited to the provider.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;

namespace SyteLix.Data.Repositories
{
    public class BranchRepository : IBranchRepository
    {
        private readonly SyteLixContext _context;

        public BranchRepository(SyteLixContext context)
        {
            _context = context;
        }

        public async Task AddAsync(Branches branche)
        {
            await _context.Branches.AddAsync(branche);
        }

        public async Task SaveAsync()
        {
            _context.FixNullValues();
            await _context.SaveChangesAsync();
        }

        public Task BulkInsertAsync(Branches branch)
        {
            // Only SQL Server and SQLite are handled; any other provider gets a
            // NotSupportedException.
            if (_context.Database.IsSqlServer())
            {
                return BulkInsertSqlServer(branch);
            }

            if (_context.Database.IsSqlite())
            {
                return BulkInsertSqlite(branch);
            }

            throw new NotSupportedException();
        }

        private async Task BulkInsertSqlite(Branches branch)
        {
            await _context.Branches.AddAsync(branch);

            _context.FixNullValues();
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
        }

        private async Task BulkInsertSqlServer(Branches branch)
        {
            var conn = _context.Database.GetDbConnection();
            // The connection is opened first so it stays open across the raw commands and
            // SaveChangesAsync. IDENTITY_INSERT is a per-session setting, so it must still be on
            // when the insert runs.
            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.Branches ON");

                await _context.Branches.AddAsync(branch);

                _context.FixNullValues();
                await _context.SaveChangesAsync();

                await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.Branches OFF");

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
            finally
            {
                // This runs on both success and failure, so the added entity never stays tracked
                // and a later SaveAsync will not write it again.
                _context.ChangeTracker.Clear();
            }
        }

        public async Task<int> CountAsync()
        {
            return await _context.Branches.CountAsync();
        }

        public async Task ClearAsync()
        {
            if (_context.Database.IsSqlServer())
            {
                // On SQL Server, TRUNCATE also resets the identity seed. On SQLite,
                // ExecuteDeleteAsync issues a single DELETE without loading any rows.
                await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE Branches");
            }
            else if (_context.Database.IsSqlite())
            {
                await _context.Branches.ExecuteDeleteAsync();
            }
        }

        Task IBranchRepository.BulkInsertSqlServer(Branches branches) => BulkInsertSqlServer(branches);

        Task IBranchRepository.BulkInsertSqlite(Branches branches) => BulkInsertSqlite(branches);

        public async Task<Branches> GetBranchAsync()
        {
            // Returns an arbitrary first row, or null when the table is empty. The row is
            // untracked, so edits to it need UpdateAsync and SaveAsync.
            return await _context.Branches.AsNoTracking().FirstOrDefaultAsync();
        }

        public async Task UpdateAsync(Branches branch)
        {
            // Update marks every property as modified; the write waits for SaveAsync.
            _context.Branches.Update(branch);
            await Task.CompletedTask;
        }
    }
}
