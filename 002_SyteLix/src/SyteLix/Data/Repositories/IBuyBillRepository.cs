/*
 * Declares purchase-bill data access: listing, fetching by number or id, saving new bills, and
 * finding unsynced bills to mark synced by their Guids.
 */
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Repositories;

public interface IBuyBillRepository
{
    Task<List<BuyBillDto>> GetPurchaseBillNumbersAsync();
    Task<BuyBillDto?> GetByBillNumberAsync(long billNumber);

    Task<long> SaveNewBillAsync(BuyBillDto bill, long id, long? serverLastNumber = null);

    Task<BuyBill?> GetByBillIdAsync(long billId);

    Task<BuyBillDto?> GetLastPurchaseBillAsync();

    Task<List<BuyBill>> GetNotSyncedAsync();

    // Mark multiple bills as synced by GIds
    Task<int> MarkAsSyncedAsync(List<Guid> gids);
}
