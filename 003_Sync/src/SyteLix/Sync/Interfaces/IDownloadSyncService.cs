/*
 * Contract for a sync that returns a count for a given server and branch.
 */
using System.Threading.Tasks;

namespace SyteLix.Sync.Interfaces
{
    public interface IDownloadSyncService
    {
        Task<int> SyncAsync(string serverUrl, int branchId);
    }
}
