/*
 * Merges suppliers between the local store and the server for one branch, then makes the local
 * table a copy of the server list. A local supplier is pushed only if none of its identity keys
 * match a server supplier. After a push, the list is fetched again so the local copy includes the
 * added suppliers as the server returns them. If the server list ends up empty, 0 is returned and
 * the local table is left as it was.
 */
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Sync.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public class SupplierSyncService : IDownloadSyncService
{
    private readonly ISupplierRepository _repository;
    private readonly StoreProxy _storeProxy;

    public SupplierSyncService(ISupplierRepository repository, StoreProxy storeProxy)
    {
        _repository = repository;
        _storeProxy = storeProxy;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId)
    {
        var localSuppliers = await _repository.GetAllAsync()
                             ?? new List<Suppliers>();

        var serverSuppliers = await _storeProxy.GetSuppliersAsync(serverUrl, branchId)
                              ?? new List<Suppliers>();

        // The keys of every server supplier go into one set that ignores case.
        var serverKeys = serverSuppliers
            .SelectMany(GetSupplierKeys)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A local supplier counts as present on the server if any single key matches. For example,
        // a trimmed phone "P:0555" matching a server phone is enough, even when the names differ.
        var missingOnServer = localSuppliers
            .Where(s => !GetSupplierKeys(s).Any(serverKeys.Contains))
            .ToList();

        if (missingOnServer.Count > 0)
        {
            foreach (var item in missingOnServer)
            {
                Normalize(item);
                // Before the push, the Id is cleared to 0 and BranchId is set to the branch being
                // synced.
                item.Id = 0;
                item.BranchId = branchId;
            }
var pushResult = await _storeProxy.AddSuppliersAsync(serverUrl, missingOnServer);

            // A null result aborts the sync before the local table is touched.
            if (pushResult == null)
                throw new InvalidOperationException("فشل رفع الموردين الجدد إلى السيرفر");
            serverSuppliers = await _storeProxy.GetSuppliersAsync(serverUrl, branchId)
                              ?? new List<Suppliers>();
        }

        // An empty server list returns here, before ClearAsync, so local data survives.
        if (serverSuppliers.Count == 0)
            return 0;

        foreach (var item in serverSuppliers)
        {
            Normalize(item);
        }
// The local table is emptied and then refilled from the server list.
await _repository.ClearAsync();
        await _repository.BulkInsertAsync(serverSuppliers);
        return serverSuppliers.Count;
    }

    /// <summary>
    /// Yields up to four prefixed keys: G, T, P and N. Empty values are skipped, and text values
    /// are trimmed, so " ABC" and "abc" produce the same key under the set's comparer.
    /// </summary>
    private static IEnumerable<string> GetSupplierKeys(Suppliers s)
    {
        if (s.GId != Guid.Empty)
            yield return "G:" + s.GId;

        if (!string.IsNullOrWhiteSpace(s.TaxNumber))
            yield return "T:" + s.TaxNumber.Trim();

        if (!string.IsNullOrWhiteSpace(s.Phone))
            yield return "P:" + s.Phone.Trim();

        if (!string.IsNullOrWhiteSpace(s.SupplierName))
            yield return "N:" + s.SupplierName.Trim();
    }

    /// <summary>
    /// Gives an empty GId a new Guid, fills the audit fields with "sync" or "", and turns each null
    /// text field into an empty string.
    /// </summary>
    private static void Normalize(Suppliers item)
    {
        if (item.GId == Guid.Empty)
            item.GId = Guid.NewGuid();

        item.AddedBy ??= "sync";
        item.ModifiedBy ??= "sync";
        item.DeletedBy ??= "";

        item.SupplierName ??= "";
        item.Phone ??= "";
        item.Email ??= "";
        item.TaxNumber ??= "";
        item.AccountNumber ??= "";
        item.Address ??= "";
        item.BranchName ??= "";
    }
}
