/*
 * Merges customers between the local store and the server, matching them by a normalized phone
 * key. Local customers whose key the server lacks are uploaded, the server list is downloaded
 * again, and the local table is then replaced by the server list plus any uploaded customers that
 * still did not appear.
 */
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Sync.Interfaces;
using System.Linq;

public class CustomerSyncService : IDownloadSyncService
{
    private readonly ICustomerRepository _repository;
    private readonly SyteLix.Data.Helpers.StoreProxy _storeProxy;

    public CustomerSyncService(ICustomerRepository repository, SyteLix.Data.Helpers.StoreProxy storeProxy)
    {
        _repository = repository;
        _storeProxy = storeProxy;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId)
    {
        var localCustomers = await _repository.GetAllAsync() ?? new List<Customers>();

        var serverCustomers = await _storeProxy.GetCustomersAsync(serverUrl, branchId) ?? new List<Customers>();

        HashSet<string> serverKeys = BuildKeys(serverCustomers);

        // Customers without a usable phone give an empty key and are never uploaded.
        var newLocalCustomers = localCustomers
             .Where(c =>
             {
                 var key = GetCustomerKey(c);
                 return key != "" && (!serverKeys.Contains(key));
             })
             .ToList();

        List<Customers> missingOnServer = new();

        if (newLocalCustomers.Count > 0)
        {
            foreach (var item in newLocalCustomers)
            {
                Normalize(item);
                // These same objects, with Id reset to 0 and the current branch, are what gets
                // stored locally if they stay missing after the upload.
                item.Id = 0;
                item.BranchId = branchId;
            }

            var ids = await _storeProxy.AddCustomersAsync(serverUrl, newLocalCustomers);
            // A null reply stops the whole sync before the local table is touched.
            if (ids == null)
                throw new InvalidOperationException("فشل رفع العملاء الجدد إلى السيرفر، تم إيقاف المزامنة");
            foreach (var item in ids)
            {
                Console.WriteLine(item);
            }

            serverCustomers = await _storeProxy.GetCustomersAsync(serverUrl, branchId) ?? new List<Customers>();

            HashSet<string> updatedKeys = BuildKeys(serverCustomers);

            missingOnServer = newLocalCustomers
                .Where(c => !updatedKeys.Contains(GetCustomerKey(c)))
                .ToList();
        }

        // An empty server list returns 0 and leaves the local table as it was, even when some
        // uploads are still missing.
        if (serverCustomers.Count == 0)
            return 0;

        foreach (var item in serverCustomers)
            Normalize(item);

        var toInsert = serverCustomers.Concat(missingOnServer).ToList();

        await _repository.ClearAsync();
        await _repository.BulkInsertAsync(toInsert);
        // The count leaves out the kept missing customers.
        return serverCustomers.Count;
    }

    private static HashSet<string> BuildKeys(IEnumerable<Customers> customers)
    {
        return customers
            .Select(GetCustomerKey)
            .Where(k => k != "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps digits only, drops a leading 00966 or 966, then trims zeros: "+966 050 123 4567" gives
    /// 9660501234567, then 0501234567, then 501234567. A blank phone, or one with no nonzero
    /// digits, gives an empty key.
    /// </summary>
    private static string GetCustomerKey(Customers c)
    {
        if (string.IsNullOrWhiteSpace(c.Phone))
            return "";

        var phone = new string(c.Phone.Where(char.IsDigit).ToArray());

        if (phone.StartsWith("00966"))
            phone = phone.Substring(5);
        else if (phone.StartsWith("966"))
            phone = phone.Substring(3);

        phone = phone.TrimStart('0');
        return phone;
    }

    private static void Normalize(Customers item)
    {
        item.AddedBy ??= "sync";
        item.ModifiedBy ??= "sync";
        item.DeletedBy ??= "";

        item.Phone ??= "";
        item.Email ??= "";
        item.TaxNumber ??= "";
        item.Address ??= "";
        item.AdditionalNo ??= "";
        item.BuildingNo ??= "";
        item.City ??= "";
        item.Country ??= "";
        item.Neighborhood ??= "";
        item.PostalCode ??= "";
        item.StreetName ??= "";
        item.AreaName ??= "";
        item.ResponsibleEmpName ??= "";
    }
}
