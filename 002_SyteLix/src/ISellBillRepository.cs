/*
 * Declares data access for sales bills. It covers saving bills and fetching them by number, id or
 * Guid, listing suspended bills, searching, delivering, deleting suspended bills, and counting
 * license bills and prints. Depending on the method, a bill comes back as a SellBillDto or as the
 * SellBill entity with DAL.SellBillDetails rows.
 */
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public interface ISellBillRepository
{
    /// <summary>
    /// Implementations must provide this overload. Unless an implementation overrides the
    /// one-argument SaveNewBillAsync, that form forwards here with bill.EmpId as loggedInEmpId.
    /// </summary>
    Task<long> SaveNewBillAsync(SellBillDto bill, long loggedInEmpId);
    /// <summary>
    /// Saves the bill as its own employee.
    /// </summary>
    Task<long> SaveNewBillAsync(SellBillDto bill) => SaveNewBillAsync(bill, bill.EmpId);
    Task<List<SellBillDto>> GetSellbillNumbersAsync();
    Task<List<SellBillDto>> GetReturnSellbillNumbersAsync();
    Task<SellBillDto> GetByBillNumberAsync(long billNumber);
    Task<SellBillDto?> GetLastSellbillAsync();

    Task<List<SellBill>> GetSellbillAsync(bool IsSync);

    Task<List<DAL.SellBillDetails>> GetSellBillDetailsAsync(Guid guid);
    Task<bool> UpdateBillSync(long id);

    Task<SellBill?> GetSellBillByIdAsync(long id);
    Task<List<DAL.SellBillDetails>> GetSellBillDetailsByIdAsync(long id);
    Task<List<SellBillDto>> GetSuspendedBillsAsync();

    Task<List<SellBill>> GetSellbills();
    Task<SellBillDto?> GetByBillIdAsync(long billId);
    Task<List<SellBillSearchResultDto>> SearchBillsAsync(string? keyword);
    Task<bool> DeliverBillAsync(long billId, double receivedAmount, double remainAsDiscount);

    Task<bool> HasAnyBillsAsync();
    Task<bool> DeleteSuspendedBillAsync(long billId, long deletedBy = 0);
    Task<int> GetBillsCountForLicenseAsync();
    Task<int> IncrementPrintCountAsync(long billId, int step = 1);
}
