/*
 * Uploads locally created buy bills in batches of 50 after syncing suppliers, and marks as synced
 * only the bills the server confirmed. A static semaphore lets one run proceed at a time across
 * instances, Prepare stamps ids and branch before upload, and each batch's results decide what is
 * marked.
 */
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.Sync.Interfaces;

public class BuyBillSyncService : IDownloadSyncService
{
    /// <summary>
    /// Static, so every instance shares it; WaitAsync(0) does not wait, so an overlapping call
    /// returns 0 at once instead of queueing.
    /// </summary>
    private static readonly SemaphoreSlim _syncLock = new(1, 1);

    private const int BatchSize = 50;

    private readonly IBuyBillRepository _repository;
    private readonly SupplierSyncService _supplierSync;
    private readonly StoreProxy _storeProxy;

    public BuyBillSyncService(
        IBuyBillRepository repository,
        SupplierSyncService supplierSync,
        StoreProxy storeProxy)
    {
        _repository = repository;
        _supplierSync = supplierSync;
        _storeProxy = storeProxy;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId)
    {
        if (!await _syncLock.WaitAsync(0))
            return 0;

        try
        {
            await _supplierSync.SyncAsync(serverUrl, branchId);

            var unsynced = await _repository.GetNotSyncedAsync();
            if (unsynced == null || unsynced.Count == 0)
                return 0;

            foreach (var bill in unsynced)
            {
                Prepare(bill, branchId);
            }

            int syncedCount = 0;
            int failedBatches = 0;
            int consecutiveFailures = 0;

            // With 120 bills the batches hold 50, 50 and 20.
            foreach (var batch in unsynced.Chunk(BatchSize))
            {
                var batchList = batch.ToList();

                var syncResults = await _storeProxy.UploadBuyBillsAsync(
                    serverUrl,
                    batchList,
                    BatchSize);

                // A null result counts as a failed batch; two in a row stop the run, while one
                // failure followed by a success resets the streak.
                if (syncResults == null)
                {
                    failedBatches++;
                    consecutiveFailures++;

                    if (consecutiveFailures >= 2)
                        break;

                    continue;
                }

                consecutiveFailures = 0;

                var batchGIds = batchList
                    .Select(b => b.GId)
                    .ToHashSet();

                // Only successful results with a real GId belonging to this batch count, and
                // Distinct stops a repeated GId from being marked twice.
                var syncedGIds = syncResults
                    .Where(r => r.Success && r.GId != Guid.Empty && batchGIds.Contains(r.GId))
                    .Select(r => r.GId)
                    .Distinct()
                    .ToList();

                if (syncedGIds.Count > 0)
                {
                    syncedCount += await _repository.MarkAsSyncedAsync(syncedGIds);
                }
            }

            // Throws only when nothing was marked and some batch failed; batches that returned
            // results with no success end in a plain 0.
            if (syncedCount == 0 && failedBatches > 0)
                throw new InvalidOperationException("فشل رفع فواتير المشتريات، تحقق من الاتصال بالسيرفر");

            return syncedCount;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private static void Prepare(SyteLix.Data.Entities.BuyBill bill, int branchId)
    {
        if (bill.GId == Guid.Empty)
            bill.GId = Guid.NewGuid();

        if (bill.BranchId <= 0)
            bill.BranchId = branchId;

        // A null Details list is treated as empty, and every detail is pointed at the bill's GId
        // so the two stay joined.
        foreach (var detail in bill.Details ?? new List<SyteLix.Data.Entities.BuyBillDetail>())
        {
            if (detail.GId == Guid.Empty)
                detail.GId = Guid.NewGuid();

            detail.BuyBillGId = bill.GId;
        }
    }
}
