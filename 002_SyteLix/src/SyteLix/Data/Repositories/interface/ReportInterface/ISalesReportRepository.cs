/*
 * Declares the sales report operations the repository implements: cashier and category sales,
 * return summaries, return details and paged return lines, day and range dashboards, and invoice
 * history totals with per-bill detail.
 */
using SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Dto.ReportsDto.SyteLix.Data.Dto.Reports;
using SyteLix.Data.Dto.SyteLix.Data.Dto.Reports;
using SyteLix.Data.Dto.SyteLix.Data.Dto.ReportsDto;
using SyteLix.Data.Dto.SyteLix.Data.Dto.ResultViewModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories.@interface.ReportInterface
{
    public partial interface ISalesReportRepository
    {
        Task<List<PosCashierSalesDto>> GetPosSalesByCashierAsync(DateTime fromDate, DateTime toDate);
        Task<List<PosCategorySalesDto>> GetPosSalesByCategoryAsync(long shiftSessionId);

        // ✅ تقارير خفيفة
        Task<List<PosEmployeeReturnSummaryDto>> GetPosReturnBillsAsync(DateTime fromDate, DateTime toDate);

        // ✅ تفاصيل ثقيلة عند الحاجة
        Task<List<EmployeeSalesDetailDto>> GetPosReturnBillsDetailsAsync(
            DateTime fromDate, DateTime toDate);

        /// <summary>
        /// Pages by return bill, with page counted from 1 and pageSize bills taken per page. A null
        /// or blank search text applies no filter.
        /// </summary>
        Task<PaginatedResult<PosItemsReportViewModel>> GetPosReturnItemBillDetailsAsync(
        DateTime fromDate, DateTime toDate, string? searchText = null, int page = 1, int pageSize = 50);
        Task<DashboardSummaryDto> GetPosSalesDashboardAsync(DateTime date);
        Task<DashboardSummaryDto> GetPosSalesDashboardRangeAsync(DateTime fromDate, DateTime toDate);
        Task<SalesInvoiceHistoryDto> GetInvoiceHistoryAsync(InvoiceHistoryFilterDto filter);
        /// <summary>
        /// Returns null when the bill is not found or is deleted.
        /// </summary>
        Task<List<SalesInvoiceHistoryDetailsItemDto>?> GetInvoiceHistoryDetailsAsync(long billId, bool isReturn);
    }
}
