using SyteLix.Data.Helpers;
using SyteLix.Sync.Interfaces;

/// <summary>
/// Replaces the local branch data with the single branch the server returns for the given id.
/// </summary>
public class BranchSyncService : IDownloadSyncService
{
    private readonly IBranchRepository _repository;
    private readonly StoreProxy _storeProxy;

    public BranchSyncService(IBranchRepository repository, StoreProxy storeProxy)
    {
        _repository = repository;
        _storeProxy = storeProxy;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId)
    {
        var branch = await _storeProxy.GetBranchAsync(serverUrl, branchId);

        // An empty answer comes back as a blank branch with no id: nothing came back.
        if (branch == null || branch.Id <= 0)
            return 0;

        // Clearing happens only after a branch came back, so a failed download leaves the old row
        // in place.
        await _repository.ClearAsync();
        await _repository.BulkInsertAsync(branch);

        return branch == null ? 0 : 1;
    }
}
