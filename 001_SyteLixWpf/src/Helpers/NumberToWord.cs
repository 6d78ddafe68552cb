using System.Globalization;

namespace SyteLix.Wpf.Helpers;

/// <summary>تفقيط المبلغ بالعربية: "مائة وخمسة وعشرون ريال وخمسون هللة فقط لا غير".</summary>
public class NumberToWord
{
    private static readonly string[] Ones =
    {
        "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة",
        "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر"
    };
    private static readonly string[] Tens = { "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون" };
    private static readonly string[] Hundreds = { "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة" };

    // (one, two, 3-10, 11 and more) for each power of a thousand.
    private static readonly (long Size, string One, string Two, string Few, string Many)[] Scales =
    {
        (1_000_000_000, "مليار", "ملياران", "مليارات", "مليار"),
        (1_000_000, "مليون", "مليونان", "ملايين", "مليون"),
        (1_000, "ألف", "ألفان", "آلاف", "ألف"),
    };

    /// <summary>
    /// The amount (current culture, else invariant) in Arabic words with riyals and halalas; the
    /// text itself when it isn't a number.
    /// </summary>
    public string ConvertToWordAr(string amount)
    {
        // The current culture is tried first, so its separators win when both cultures could parse
        // the text.
        if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) &&
            !decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            return amount;

        // The sign is dropped, so -5 reads as five riyals. Rounding goes to even at the midpoint:
        // 0.125 → 0.12.
        value = Math.Round(Math.Abs(value), 2);
        long riyals = (long)Math.Truncate(value);
        // Exact after rounding to two places, e.g. 125.5 → 125 riyals and 50 halalas.
        int halalas = (int)((value - riyals) * 100);

        // Zero riyals still reads "صفر ريال"; zero halalas adds nothing.
        string text = (riyals == 0 ? "صفر" : Words(riyals)) + " ريال";
        if (halalas > 0) text += " و" + Words(halalas) + " هللة";
        return text + " فقط لا غير";
    }

    private static string Words(long n)
    {
        var parts = new List<string>();
        foreach (var s in Scales)
        {
            // Largest scale first; the remainder carries down to the next scale.
            long count = n / s.Size;
            n %= s.Size;
            if (count == 0) continue;
            // 1 and 2 use the singular and dual words alone. 3–10 take the plural, 11 and up the
            // singular, e.g. 5000 → "خمسة آلاف".
            parts.Add(count switch
            {
                1 => s.One,
                2 => s.Two,
                <= 10 => Below1000((int)count) + " " + s.Few,
                _ => Below1000((int)count) + " " + s.Many
            });
        }
        // Whatever is below a thousand comes last, joined with "و".
        if (n > 0) parts.Add(Below1000((int)n));
        return string.Join(" و", parts);
    }

    private static string Below1000(int n)
    {
        var parts = new List<string>();
        if (n >= 100) parts.Add(Hundreds[n / 100]);
        n %= 100;
        // Units are read before tens, e.g. 25 → "خمسة وعشرون"; round tens use the tens word alone.
        if (n >= 20) parts.Add(n % 10 == 0 ? Tens[n / 10] : Ones[n % 10] + " و" + Tens[n / 10]);
        else if (n > 0) parts.Add(Ones[n]);
        return string.Join(" و", parts);
    }
}
