using System.Drawing;
using ZXing.OneD;

namespace SyteLix.Wpf.LabelDesigner;

/// <summary>
/// يرسم الملصق بـ GDI+ (للطباعة عبر Windows ولصورة أوامر ZPL/TSPL/EPL)، ويحسب مواقع الباركود بالنقاط.
/// مواقع العناصر وأحجام الخط بوحدات العرض (بكسل CSS = 1/96 إنش).
/// </summary>
internal static class LabelRenderer
{
    /// <summary>
    /// Draws every element of the label at the graphics' origin, in dots of the given resolution.
    /// Barcode bars are drawn only when <paramref name="drawBarcodeBars"/> is set; in native mode
    /// the printer draws them.
    /// </summary>
    public static void DrawLabel(Graphics g, DesignDocument tpl, Dictionary<string, string> values,
        float dpiX, float dpiY, bool drawBarcodeBars, bool drawTestBorder)
    {
        foreach (var e in tpl.Elements)
        {
            var box = BoxOf(e, dpiX, dpiY);
            var value = ValueOf(e, values);
            if (string.IsNullOrEmpty(value)) continue;
            if (e.IsBarcode)
            {
                if (drawBarcodeBars) DrawBarcode(g, box, value, (int)Math.Round(dpiY));
                continue;
            }
            using var font = new Font(string.IsNullOrWhiteSpace(e.FontFamilyName) ? "Arial" : e.FontFamilyName,
                (float)Math.Max(1, e.FontSize * dpiY / 96), e.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World);
            using var format = new StringFormat
            {
                Alignment = e.TextAlign switch { 0 => StringAlignment.Near, 2 => StringAlignment.Far, _ => StringAlignment.Center },
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter
            };
            g.DrawString(value, font, Brushes.Black, box, format);
        }
        if (drawTestBorder)
            g.DrawRectangle(Pens.Black, 0, 0, Dots(tpl.WidthMm, dpiX) - 1, Dots(tpl.HeightMm, dpiY) - 1);
    }

    /// <summary>The element's box in dots.</summary>
    public static Rectangle BoxOf(DesignElement e, float dpiX, float dpiY) => new(
        (int)Math.Round(e.X * dpiX / 96), (int)Math.Round(e.Y * dpiY / 96),
        (int)Math.Round(e.Width * dpiX / 96), (int)Math.Round(e.Height * dpiY / 96));

    /// <summary>The field's value when the element names a field that is given, else its fixed text.</summary>
    public static string ValueOf(DesignElement e, Dictionary<string, string> values)
    {
        if (!string.IsNullOrEmpty(e.FieldKey) && values != null && values.TryGetValue(e.FieldKey, out var v))
            return v ?? "";
        return e.StaticText ?? "";
    }

    /// <summary>
    /// Where and how big the barcode of <paramref name="value"/> goes in <paramref name="box"/>:
    /// the widest whole module that fits, centred, with room for the human-readable line below.
    /// Null when there is nothing to encode.
    /// </summary>
    public static BarcodePlan PlanBarcode(Rectangle box, string value, int dpi)
    {
        var code = value?.Trim() ?? "";
        var modules = Encode(code, out bool ean13);
        if (modules == null) return null;
        int moduleDots = Math.Max(1, box.Width / modules.Length);
        int textDots = (int)Math.Round(dpi * 0.12);
        return new BarcodePlan
        {
            X = box.X + Math.Max(0, (box.Width - modules.Length * moduleDots) / 2),
            Y = box.Y,
            Code = code,
            ModuleDots = moduleDots,
            BarsHeight = Math.Max(Math.Max(1, dpi / 16), box.Height - textDots),
            IsEan13 = ean13
        };
    }

    private static void DrawBarcode(Graphics g, Rectangle box, string value, int dpi)
    {
        var plan = PlanBarcode(box, value, dpi);
        var modules = plan == null ? null : Encode(plan.Code, out _);
        if (modules == null) return;
        for (int i = 0; i < modules.Length; i++)
            if (modules[i])
                g.FillRectangle(Brushes.Black, plan.X + i * plan.ModuleDots, plan.Y, plan.ModuleDots, plan.BarsHeight);
        using var font = new Font("Arial", Math.Max(1, box.Bottom - plan.Y - plan.BarsHeight) * 0.8f, GraphicsUnit.World);
        using var format = new StringFormat { Alignment = StringAlignment.Center };
        g.DrawString(plan.Code, font, Brushes.Black,
            new RectangleF(box.X, plan.Y + plan.BarsHeight, box.Width, box.Bottom - plan.Y - plan.BarsHeight), format);
    }

    /// <summary>
    /// The bar modules: EAN-13 for 12 digits, or 13 digits with a right check digit; Code 128 for
    /// anything else. Null when the value is empty or can't be encoded.
    /// </summary>
    private static bool[] Encode(string code, out bool ean13)
    {
        ean13 = false;
        if (code.Length == 0) return null;
        try
        {
            if (code.All(char.IsAsciiDigit) && code.Length is 12 or 13)
            {
                var full = code[..12] + CheckDigit(code[..12]);
                if (code.Length == 12 || code == full)
                {
                    ean13 = true;
                    return new EAN13Writer().encode(full);
                }
            }
            return new Code128Writer().encode(code);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static char CheckDigit(string twelve)
    {
        int sum = 0;
        for (int i = 0; i < 12; i++) sum += (twelve[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (char)('0' + (10 - sum % 10) % 10);
    }

    private static int Dots(double mm, float dpi) => (int)Math.Round(mm / 25.4 * dpi);
}
