using SyteLix.Data.Dto;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// تقارير المبيعات/المشتريات/الجرد.
    /// </summary>
    public interface IReportsRepository
    {
        /// <summary>
        /// تقرير المبيعات ضمن الفترة.
        /// </summary>
        Task<List<SalesReportRowDto>> GetSalesReportAsync(DateTime? fromDate, DateTime? toDate, long? empId);

        /// <summary>تقرير المشتريات ضمن الفترة.</summary>
        Task<List<PurchaseReportRowDto>> GetPurchaseReportAsync(DateTime? fromDate, DateTime? toDate, long? empId);

        /// <summary>تقرير الجرد الحالي.</summary>
        Task<List<InventoryReportRowDto>> GetInventoryReportAsync();
    }
}
