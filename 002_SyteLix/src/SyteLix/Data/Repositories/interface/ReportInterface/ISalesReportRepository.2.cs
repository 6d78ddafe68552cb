namespace SyteLix.Data.Repositories.@interface.ReportInterface
{
    /// <summary>
    /// Declares no members, so callers through this interface cannot reach
    /// GetSalesByMainCategoryAsync.
    /// </summary>
    public  interface ISalesReportRepository
    {
    }
}
