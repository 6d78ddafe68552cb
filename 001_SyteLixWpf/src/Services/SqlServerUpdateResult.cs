namespace SyteLix.Wpf.Services;

/// <summary>نتيجة تطبيق سكربتات الإصدار على SQL Server.</summary>
public class SqlServerUpdateResult
{
    public bool Success { get; set; }
    public string GeneralError { get; set; }
    public string BackupFile { get; set; }
    public SqlScriptFailure Failure { get; set; }
    public List<string> Executed { get; } = new();
    public List<string> Skipped { get; } = new();
}

/// <summary>السكربت والجزء الذي فشل، ورسالة الخطأ.</summary>
public class SqlScriptFailure
{
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int BatchNumber { get; set; }
    public int LineNumber { get; set; }
    public string BatchText { get; set; } = "";
    public string Message { get; set; } = "";
}
