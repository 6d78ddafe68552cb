/*
 * Declares point-of-sale report queries, each returning DTO lists for one view: cashiers, daily
 * sales, payment methods, categories or returns. Most views come in two forms: one bounded by a
 * fromDate/toDate pair and one scoped to a shift session. There are also filter-object reports,
 * shift listings and a per-shift summary.
 */
using SyteLix.Data.Dto.SyteLix.Data.Dto.Reports;
using SyteLix.Data.Dto.ReportsDto;


namespace SyteLix.Data.Repositories.@interface.ReportInterface
{
    public partial interface ISalesReportRepository
    {
        /// <summary>
        /// Takes a filter object rather than dates, as GetOrderOutBillsShortAsync does. The full
        /// report comes back as one SalesReportResultDto, the short form as a list of summaries.
        /// </summary>
        Task<SalesReportResultDto> GetSalesReportAsync(SalesReportFilterDto filter);

        Task<List<SalesReportSummaryDto>> GetOrderOutBillsShortAsync(SalesReportFilterDto filter);

        Task<List<PosCashierSalesDto>> GetCashierSalesReportAsync(DateTime fromDate, DateTime toDate);

        Task<List<PosTodaySaleDto>> GetTodaySalesReportAsync(DateTime fromDate, DateTime toDate);


        Task<List<PosPaymentSalesDto>> GetPaymentSalesReportAsync(DateTime fromDate, DateTime toDate);


        Task<List<PosCategorySalesDto>> GetCategorySalesReportAsync(DateTime fromDate, DateTime toDate);



        Task<List<PosReturnSalesDto>> GetReturnSalesReportAsync(DateTime fromDate, DateTime toDate);


        Task<List<PosShiftSaleDto>> GetCurrentShiftSalesAsync(long? shiftSessionId);


        // ---------- الورديات ----------
        Task<List<SyteLix.Data.Dto.ShiftSessionDto>> GetShiftsReportAsync(long? empId, long? branchId,
            DateTime? fromDate, DateTime? toDate);

        /// <summary>ملخّص مبيعات وردية واحدة.</summary>
        Task<SyteLix.Data.Dto.ShiftSummaryDto> GetShiftSalesSummaryAsync(long shiftSessionId);

        Task<List<PosReturnSalesDto>> GetReturnSalesByShiftAsync(long? shiftSessionId);


        Task<List<PosTodaySaleDto>> GetTodaySalesByShiftAsync(long? shiftSessionId);


        Task<List<PosPaymentSalesDto>> GetPaymentSalesByShiftAsync(long? shiftSessionId);


        /// <summary>
        /// Unlike the other ByShift queries, this one takes a non-nullable shift id, so a caller
        /// holding a long? must supply a value first.
        /// </summary>
        Task<List<PosCategorySalesDto>> GetCategorySalesByShiftAsync(long shiftSessionId);

        Task<PosPeriodReportDto> GetPeriodReportAsync(PosPeriodFilterDto filter);

        Task<List<EmployeeLookupDto>> GetShiftEmployeesAsync();


        /// <summary>الورديات التي بدأت ضمن المدى (للتقرير الشهري)</summary>
        Task<List<SyteLix.Data.Dto.ShiftSessionDto>> GetShiftsInRangeAsync(DateTime from, DateTime to);

    }
}
