namespace SyteLix.Wpf.Helpers;

/// <summary>قسم Sync في appsettings.json (Work = 1 يعني العمل أونلاين مع السيرفر).</summary>
public class SyncSettings
{
    public int Work { get; set; } = 2;
    public string RemoteUrl { get; set; } = "";
    public int BranchId { get; set; }
}
