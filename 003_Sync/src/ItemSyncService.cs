/*
 * Replaces local stock items with the server's list, then relinks sell bill details to items by
 * GId, and separately uploads local items and marks the ones the server accepts. On SQLite the
 * replacement runs in one transaction that keeps locally edited, unsynced items over their server
 * copies; other providers clear, bulk load and flag rows as synced with raw SQL.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Sync.Interfaces;

public class ItemSyncService : IDownloadSyncService
{
    private readonly IStockItemRepository _repository;
    private readonly StoreProxy _storeProxy;
    private readonly SyteLixContext _context;

    public ItemSyncService(
        IStockItemRepository repository,
        StoreProxy storeProxy,
        SyteLixContext context)
    {
        _repository = repository;
        _storeProxy = storeProxy;
        _context = context;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId)
    {
        var items = await _storeProxy.GetItemsAsync(serverUrl, branchId);

        if (items == null || items.Count == 0)
            return 0;

        if (_context.Database.IsSqlite())
        {

            await ReplaceItemsInOneTransactionSqliteAsync(items);
        }
        else
        {
            await _repository.ClearAsync();
            _context.FixNullValues();
            await _repository.BulkInsertAsync(items);
            // This update has no WHERE clause, so it sets the sync flags on every row in
            // StockItems.
            await _context.Database.ExecuteSqlRawAsync(@"
        UPDATE StockItems
        SET
            Issync = 1,
            RemotInserted = 1,
            Localinserted = 0,
            IsUpdated = 0,
            IsSyncError = 0,
            SyncError = ''
    ");
        }

        await UpdateSyncRelation();

        // Returns the number downloaded, not the number inserted, which on SQLite can be lower.
        return items.Count;
    }

    private async Task ReplaceItemsInOneTransactionSqliteAsync(List<StockItem> serverItems)
    {
        // Dropping tracked entities first keeps stale instances from clashing with the rows added
        // below.
        _context.ChangeTracker.Clear();

        // Disposing without a commit rolls back, so a failure anywhere leaves the previous items
        // in place.
        await using var tx = await _context.Database.BeginTransactionAsync();

        // Read without tracking so the same objects can be added back as new rows after the
        // delete.
        var pendingLocal = await _context.StockItems
            .AsNoTracking()
            .Where(x => !x.IsDeleted && !x.Issync && x.Localinserted && x.IsUpdated)
            .ToListAsync();

        var pendingGids = pendingLocal
            .Where(x => x.GId != Guid.Empty)
            .Select(x => x.GId)
            .ToHashSet();

        await _context.StockItems.ExecuteDeleteAsync();

        // A server item whose GId matches a pending local one is dropped, so the local edit wins.
        var toInsert = serverItems
            .Where(x => !pendingGids.Contains(x.GId))
            .ToList();

        foreach (var item in toInsert)
        {
            item.Issync = true;
            item.RemotInserted = true;
            item.Localinserted = false;
            item.IsUpdated = false;
            item.IsSyncError = false;
            item.SyncError = "";
        }

        // Saving in groups of 1000 and clearing the tracker after each keeps tracked entities from
        // piling up over the whole list.
        foreach (var batch in toInsert.Chunk(1000))
        {
            await _context.StockItems.AddRangeAsync(batch);
            _context.FixNullValues();
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
        }

        if (pendingLocal.Count > 0)
        {
            // Pending items whose Id equals an inserted server item's Id get Id 0, the key's
            // default, so they are inserted under a new key instead of colliding.
            var serverGIds = toInsert.Select(x => x.Id).ToHashSet();

            foreach (var item in pendingLocal)
            {
                if (serverGIds.Contains(item.Id))
                    item.Id = 0;
            }

            foreach (var batch in pendingLocal.Chunk(1000))
            {
                await _context.StockItems.AddRangeAsync(batch);
                _context.FixNullValues();
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear();
            }
        }

        await tx.CommitAsync();
    }

    public async Task<int> UploadItems(string serverUrl, int branchId)
    {
        return await UploadItems(serverUrl, branchId, null);
    }

    public async Task<int> UploadItems(string serverUrl, int branchId, IProgress<string> progress)
    {
        int updatedCount = 0;

        // The proxy calls this for each result set; null entries are dropped, a set with no
        // non-empty GId is skipped, and the counts the repository returns add up in updatedCount.
        await _storeProxy.UploadItems(serverUrl, branchId, async results =>
        {
            var validResults = results.Where(x => x != null).ToList();

            if (!validResults.Any(x => x.GId != Guid.Empty))
                return;

            updatedCount += await _repository.MarkItemsAsSyncedAsync(validResults);
        }, progress);

        return updatedCount;
    }

    /// <summary>
    /// Passes SellBillDetails as child and StockItems as parent, joined GItemId to GId, with ItemId
    /// and Id as the local keys; always returns 1.
    /// </summary>
    public async Task<int> UpdateSyncRelation()
    {
        await SyncRelationEngine.UpdateRelationByGId(
           _context,
           childTable: "SellBillDetails",
           childForeignKeyColumn: "ItemId",
           childGIdColumn: "GItemId",
          parentTable: "StockItems",
           parentLocalIdColumn: "Id",
           parentGIdColumn: "GId"
       );

        return 1;
    }
}
