/*
 * Declares voucher and statement data access. Each voucher query and numbering call takes a
 * VoucherType (Receipt 1, Payment 2, Expense 3) to pick the kind of voucher. Statement and balance
 * reads cover customers and suppliers alike.
 */
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// العمليات المحاسبية البسيطة: سندات قبض/دفع/مصروف + كشف حساب عملاء/موردين + أرصدة.
    /// </summary>
    public interface IAccountingRepository
    {
        Task<long> GetNextVoucherNumberAsync(VoucherType type);
        Task AddVoucherAsync(Voucher voucher);
        Task UpdateVoucherAsync(Voucher voucher);
        Task DeleteVoucherAsync(long id);

        /// <summary>
        /// Both date bounds default to null, so a call that passes only the type is valid.
        /// </summary>
        Task<List<Voucher>> GetVouchersAsync(VoucherType type, DateTime? fromDate = null, DateTime? toDate = null);

        /// <summary>قائمة المصروفات مع فلترة التاريخ.</summary>
        Task<List<Voucher>> GetExpensesAsync(DateTime? fromDate = null, DateTime? toDate = null);

        /// <summary>
        /// كشف حساب عميل.
        /// </summary>
        Task<List<AccountStatementRowDto>> GetCustomerStatementAsync(long customerId, DateTime? fromDate, DateTime? toDate);

        /// <summary>
        /// This is the supplier counterpart of GetCustomerStatementAsync. Unlike GetVouchersAsync,
        /// both date bounds have no defaults and must be passed, even as null.
        /// </summary>
        Task<List<AccountStatementRowDto>> GetSupplierStatementAsync(long supplierId, DateTime? fromDate, DateTime? toDate);

        /// <summary>أرصدة العملاء.</summary>
        Task<List<PartyBalanceDto>> GetCustomerBalancesAsync();

        /// <summary>أرصدة الموردين.</summary>
        Task<List<PartyBalanceDto>> GetSupplierBalancesAsync();

        Task SaveAsync();
    }
}
