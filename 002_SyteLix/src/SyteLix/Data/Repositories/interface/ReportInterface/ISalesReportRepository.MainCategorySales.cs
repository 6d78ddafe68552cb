namespace SyteLix.Data.Repositories.@interface.ReportInterface
{
    /// <summary>
    /// Declares no members of its own; callers reach GetSalesByMainCategoryAsync through
    /// GetCategorySalesReportAsync.
    /// </summary>
    public partial interface ISalesReportRepository
    {
    }
}
