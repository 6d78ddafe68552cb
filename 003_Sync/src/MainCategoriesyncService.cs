/*
 * Replaces the local main categories with the server's list, filling null audit, colour and store
 * name fields with defaults before the bulk insert.
 */
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Sync.Interfaces;

public class MainCategoriesyncService : IDownloadSyncService
{
    private readonly IMainCategoriesRepository _repository;
    private readonly StoreProxy _storeProxy;

    public MainCategoriesyncService(IMainCategoriesRepository repository, StoreProxy storeProxy)
    {
        _repository = repository;
        _storeProxy = storeProxy;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId)
    {
        var categories = await _storeProxy.GetCategriesAsync(serverUrl, branchId);

        if (categories == null || categories.Count == 0)
            return 0;

        // An empty server reply has already returned 0, so the old rows are cleared only when
        // replacements exist.
        await _repository.ClearAsync();

        foreach (var x in categories)
        {
            x.AddedBy ??= "sync";

            x.ModifiedBy ??= "sync";

            x.DeletedBy ??= "";

            x.CategryColor ??= "";

            x.StoreName ??= "";
        }

        await _repository.BulkInsertAsync(categories);
        // Returns 1, not the category count.
        return categories is { Count: > 0 } ? 1 : 0;
    }
}
