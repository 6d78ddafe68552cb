namespace SyteLix.Data.Helpers;

/// <summary>
/// The server's answer for one uploaded bill: whether it was kept, with the bill's GId and local
/// id, or the error it gave.
/// </summary>
public class BillSyncResult
{
    public bool Success { get; set; }
    public Guid GId { get; set; }
    public long LocalId { get; set; }
    public string Error { get; set; } = "";
}
