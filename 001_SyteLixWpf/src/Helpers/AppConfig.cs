using Microsoft.Extensions.Configuration;
using System.IO;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// نوع النشاط وطابعات المطبخ من قسم Setting في appsettings.json:
/// BillType ("1" تجزئة، "2" مطعم، "3" صيانة)، KitchenPrintCheckCount،
/// KitchenPrinters = { "اسم الطابعة": [أرقام الأقسام] }.
/// </summary>
public static class AppConfig
{
    private static readonly IConfigurationSection Setting = new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .Build()
        .GetSection("Setting");

    public static string BillType { get; } = Setting["BillType"] ?? "1";

    public static string KitchenPrintCheckCount { get; } = Setting["KitchenPrintCheckCount"] ?? "";

    /// <summary>The web folder the update check reads (version.txt, updates.zip).</summary>
    public static string UpdateUrl { get; } = Setting["UpdateUrl"] ?? "https://updates.example/desktopupdates";

    public static IReadOnlyDictionary<string, List<int>> KitchenPrinters { get; } =
        Setting.GetSection("KitchenPrinters").Get<Dictionary<string, List<int>>>()
        ?? new Dictionary<string, List<int>>();
}
