/*
 * Replaces the local employee table with the branch's employees from the server, leaving it
 * untouched when the server returns none.
 */
using SyteLix.Data.Helpers;
using SyteLix.Sync.Interfaces;
using System.Threading.Tasks;

public class EmployeeSyncService : IDownloadSyncService
{
    private readonly IEmployeeRepository _repository;
    private readonly StoreProxy _storeProxy;

    public EmployeeSyncService(IEmployeeRepository repository, StoreProxy storeProxy)
    {
        _repository = repository;
        _storeProxy = storeProxy;
    }

    public async Task<int> SyncAsync(string serverUrl, int branchId)
    {
        var employees = await _storeProxy.GetEmployeeAsync(serverUrl, branchId);

        if (employees == null || employees.Count == 0)
            return 0;

        await _repository.ClearAsync();
        await _repository.BulkInsertAsync(employees);

        // Returns 1 rather than the employee count; the check always passes here because empty
        // lists already returned 0.
        return employees is { Count: > 0 } ? 1 : 0;
    }
}
