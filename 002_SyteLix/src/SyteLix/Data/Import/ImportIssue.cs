namespace SyteLix.Data.Import;

/// <summary>
/// A row that was not imported, with the reason in Arabic.
/// </summary>
public class ImportIssue
{
    public ImportIssue(string code, string name, string reason)
    {
        Code = code;
        Name = name;
        Reason = reason;
    }

    public string Code { get; }
    public string Name { get; }
    public string Reason { get; }
}
