using System.Globalization;
using System.Xml.Linq;

namespace SyteLix.Data.Import;

/// <summary>
/// يقرأ ملف أصناف XML مصدّر من البرنامج القديم.
/// كل صنف عنصر له حقول (عناصر فرعية أو خصائص): Code، Name، Unit، SellPrice، BuyPrice،
/// و Factor (عدد الحبات بالوحدة، 1 إذا ما انكتب). الكود المكرر بأكثر من وحدة يُدمج ويُؤخذ
/// سطر الوحدة الأصغر، والسطر بدون كود أو اسم يُتجاهل.
/// </summary>
public static class IasItemsXmlReader
{
    public sealed class Result
    {
        public IReadOnlyList<ImportedItemRow> Items { get; set; } = Array.Empty<ImportedItemRow>();
        public List<ImportIssue> Issues { get; } = new();
        public int DuplicatesMerged { get; set; }
        public int SkippedEmpty { get; set; }
    }

    public static Result Read(string path, IProgress<string>? progress = null)
    {
        progress?.Report("جار قراءة ملف XML...");
        var doc = XDocument.Load(path);
        var result = new Result();
        var byCode = new Dictionary<string, (ImportedItemRow Row, double Factor)>(StringComparer.Ordinal);
        var order = new List<string>();

        // A row is an element that carries a Code field, as a child element or an attribute.
        foreach (var e in doc.Descendants().Where(e => Field(e, "Code") != null))
        {
            string code = (Field(e, "Code") ?? "").Trim();
            string name = (Field(e, "Name") ?? "").Trim();
            if (code.Length == 0 || name.Length == 0)
            {
                result.SkippedEmpty++;
                continue;
            }

            if (!TryNumber(Field(e, "SellPrice"), out double sell) || !TryNumber(Field(e, "BuyPrice"), out double buy))
            {
                result.Issues.Add(new ImportIssue(code, name, "سعر غير صالح"));
                continue;
            }
            double factor = TryNumber(Field(e, "Factor"), out double f) && f > 0 ? f : 1;

            var row = new ImportedItemRow
            {
                Code = code,
                Name = name,
                Unit = (Field(e, "Unit") ?? "").Trim(),
                SellPrice = sell,
                LastBuyPrice = buy
            };

            if (byCode.TryGetValue(code, out var seen))
            {
                result.DuplicatesMerged++;
                if (factor < seen.Factor)
                    byCode[code] = (row, factor);
                continue;
            }
            byCode[code] = (row, factor);
            order.Add(code);
        }

        progress?.Report($"تمت قراءة {order.Count:N0} صنف من الملف");
        result.Items = order.Select(c => byCode[c].Row).ToList();
        return result;
    }

    private static string? Field(XElement e, string name)
        => e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value
           ?? e.Elements().FirstOrDefault(c => c.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// A missing or blank price reads as 0; text that is not a number fails.
    /// </summary>
    private static bool TryNumber(string? text, out double value)
    {
        value = 0;
        return string.IsNullOrWhiteSpace(text)
            || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
