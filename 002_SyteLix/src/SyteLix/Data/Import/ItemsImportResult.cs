namespace SyteLix.Data.Import;

/// <summary>
/// What an import did: how many items went in, the rows that did not with their reason, and
/// whether the old items were hidden (soft delete) because bills still point at them.
/// </summary>
public class ItemsImportResult
{
    public int Inserted { get; set; }
    public List<ImportIssue> Failed { get; set; } = new();
    public bool UsedSoftDelete { get; set; }
}
