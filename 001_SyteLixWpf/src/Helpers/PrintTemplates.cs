/*
 * Turns a branch's printer-type text into a PrintTypes value, then into a .repx report path and an
 * A4 flag. Normalize maps any input to a valid enum name and falls back to DirectPrinter.
 * TryResolve parses the same way but reports failure instead of falling back. Options is built
 * once, when the type is first used: every enum value is sorted by its number and labelled with
 * its Display name.
 */
using SyteLix.Data.Enums;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// خريطة إعداد الفرع (Branches.PrinterType) → تقرير .repx وهل الطباعة A4.
/// </summary>
public static class PrintTemplates
{
    public const string DefaultKey = "DirectPrinter";

    /// <summary>
    /// Example: " a4 " becomes "A4". Enum.TryParse also accepts numeric text, so an undefined
    /// number such as "999" parses, is then rejected by IsDefined, and falls back to DirectPrinter.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DefaultKey;
        if (Enum.TryParse<PrintTypes>(value.Trim(), ignoreCase: true, out var pt)
            && Enum.IsDefined(typeof(PrintTypes), pt))
            return pt.ToString();
        return DefaultKey;
    }

    /// <summary>
    /// Among these entries only A4 has a non-empty report name. Every other type, whatever its IsA4
    /// flag, therefore makes TryResolve return false.
    /// </summary>
    private static readonly Dictionary<PrintTypes, (string ReportPath, bool IsA4)> Map = new()
    {
        [PrintTypes.DirectPrinter] = (string.Empty, false),
        [PrintTypes.ThermalPrinter] = (string.Empty, false),
        [PrintTypes.A4] = ("sellbilla4b2b", true),
        [PrintTypes.Lace] = ("", true),
        [PrintTypes.LaceB2B] = ("", true),
        [PrintTypes.LaceContracting] = ("", false),
        [PrintTypes.LaceGovernment] = ("", false),
        [PrintTypes.A4GovernmentNOFooter2] = ("", true),
        [PrintTypes.Thermal] = ("", false),
        [PrintTypes.Lace384] = ("", true),
        [PrintTypes.LaceTakhasos] = ("", true),
        [PrintTypes.LaceTakhasosB2B] = ("", false),
        [PrintTypes.Lace384B2B] = ("", true),
        [PrintTypes.A4GovernmentNOFooter] = ("", true),
        [PrintTypes.Lace384ContractingGroup] = ("", true),
        [PrintTypes.Lace384Contracting] = ("", true),
        [PrintTypes.A4ContractingGroup] = ("", true),
        [PrintTypes.A4Contracting] = ("", true),
        [PrintTypes.A4Government] = ("", true),
        [PrintTypes.A5] = ("", true),
        [PrintTypes.LaceTropic] = ("", true),
        [PrintTypes.A4B2B] = ("", false),
        [PrintTypes.Lace2Copies] = ("", true),
        [PrintTypes.A4Dock] = ("", true),
        [PrintTypes.ThermalB2B] = ("", false),
        [PrintTypes.A4DockB2B] = ("", true)
    };

    /// <summary>خيارات اختيار طريقة الطباعة.</summary>
    public static List<PrintTypeOption> Options { get; } =
        Enum.GetValues(typeof(PrintTypes))
            .Cast<PrintTypes>()
            .OrderBy(t => (int)t)
            .Select(t => new PrintTypeOption { Key = t.ToString(), Name = GetDisplayName(t) })
            .ToList();

    /// <summary>
    /// Trace for "a4": it parses to A4, the map gives ("sellbilla4b2b", true), the path becomes
    /// BaseDirectory\Reports\sellbilla4b2b.repx, isA4 is true, and the method returns true. On any
    /// false return, reportPath is null and must not be used.
    /// </summary>
    public static bool TryResolve(string? branchPrinterType, out string reportPath, out bool isA4)
    {
        reportPath = null!;
        isA4 = false;
        if (string.IsNullOrWhiteSpace(branchPrinterType)) return false;
        if (!Enum.TryParse<PrintTypes>(branchPrinterType.Trim(), ignoreCase: true, out var pt))
            return false;
        if (!Enum.IsDefined(typeof(PrintTypes), pt)) return false;
        // الطباعة المباشرة لا تُحل إلى تقرير
        if (pt == PrintTypes.DirectPrinter) return false;
        if (!Map.TryGetValue(pt, out var t)) return false;
        if (string.IsNullOrWhiteSpace(t.ReportPath)) return false;
        reportPath = ToReportPath(t.ReportPath);
        isA4 = t.IsA4;
        return true;
    }

    /// <summary>
    /// The text is trimmed and ".repx" is appended unless it is already there, compared without
    /// case. Rooted paths are returned unchanged; relative ones go under the application's Reports
    /// folder. A null argument throws on Trim.
    /// </summary>
    public static string ToReportPath(string reportFile)
    {
        var p = reportFile.Trim();
        if (!p.EndsWith(".repx", StringComparison.OrdinalIgnoreCase))
            p += ".repx";
        if (!Path.IsPathRooted(p))
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports", p);
        return p;
    }

    /// <summary>
    /// Uses the trimmed DisplayAttribute.Name when it is present and not blank, otherwise the enum
    /// member name.
    /// </summary>
    private static string GetDisplayName(PrintTypes t)
    {
        var ca = typeof(PrintTypes).GetMember(t.ToString()).FirstOrDefault()?
            .GetCustomAttribute<DisplayAttribute>();
        var n = ca?.Name;
        return string.IsNullOrWhiteSpace(n) ? t.ToString() : n.Trim();
    }
}
