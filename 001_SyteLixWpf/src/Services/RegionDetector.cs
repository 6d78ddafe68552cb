using System.Globalization;

namespace SyteLix.Wpf.Services;

/// <summary>تخمين محلي لبلد الجهاز (إعدادات المنطقة واللغة والمنطقة الزمنية) دون أي سيرفر.</summary>
public static class RegionDetector
{
    /// <summary>Country name and code from the Windows region, e.g. "Saudi Arabia (SA)".</summary>
    public static string DetectCountry()
    {
        try
        {
            var region = RegionInfo.CurrentRegion;
            return $"{region.EnglishName} ({region.TwoLetterISORegionName})";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// True when neither the region, the UI language nor the time zone points to Saudi Arabia.
    /// </summary>
    public static bool IsLikelyOutsideSaudi()
    {
        try
        {
            string tz = TimeZoneInfo.Local.Id;
            if (tz == "Arab Standard Time" || tz == "Asia/Riyadh") return false;
            if (RegionInfo.CurrentRegion.TwoLetterISORegionName == "SA") return false;
            return !CultureInfo.CurrentUICulture.Name.EndsWith("-SA", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
