namespace SyteLix.Data.Dto.SyteLix.Data.Dto.ResultViewModel;

/// <summary>
/// One page of a report: its rows, the count of all rows and the page asked for (1-based).
/// </summary>
public class PaginatedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
