/*
 * Declares sales-return data access: saving a return for a logged-in employee, loading the
 * original sale as a SellBillDto, listing and fetching returns, and reading sync state.
 */
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    public interface IReturnSellBillRepository
    {
        Task<long> SaveReturnSellBillAsync(ReturnSellBillDto bill, long loggedInEmpId);
        Task<List<ReturnSellBillDto>> GetSellbillNumbersAsync();
        Task<List<ReturnSellBillDto>> GetReturnSellbillNumbersAsync();
        Task<SellBillDto?> GetSellBillForReturnAsync(long billNumber);
        Task<ReturnSellBillDto?> GetLastReturnSellbillAsync();

        /// <summary>
        /// C# names are case-sensitive, so this method and GetReturnSellbillNumbersAsync are two
        /// distinct members that implementations must each supply. The same holds for
        /// GetLastReturnSellBillAsync and GetLastReturnSellbillAsync.
        /// </summary>
        Task<List<ReturnSellBillDto>> GetReturnSellBillNumbersAsync();
        Task<ReturnSellBillDto?> GetReturnSellBillByBillNumberAsync(long billNumber);
        Task<ReturnSellBillDto?> GetLastReturnSellBillAsync();
        Task<Dictionary<long, double>> GetReturnedQuantitiesForSellBillAsync(long sellBillId);

        Task<List<ReturnSellBillDto>> GetReturnBillNumbersAsync();
        Task<ReturnSellBillDto?> GetReturnBillByIdAsync(long id);

        Task<List<ReturnSellBills>> GetReturnSellbillAsync(bool IsSync);
        Task<List<ReturnSellBillDetails>> GetReturnBillDetailsAsync(long id);
        Task<bool> UpdateBillSync(long id);
    }
}
