/*
 * Builds one raw print-job byte array for a label printer. For each data item, the template is
 * drawn into a white 24-bit bitmap shifted by the margin offset, and the barcode elements are
 * planned separately with the same shift. The bitmap and barcodes are then written in the chosen
 * printer language. Pack turns the bitmap into a 1-bit row-packed raster with blank top and bottom
 * rows trimmed. The ZPL, TSPL and EPL writers wrap that raster and native barcode commands in
 * setup and print commands. Every item's label block is appended to the same memory stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SyteLix.Wpf.LabelDesigner;

/// <summary>
/// بناء بايتات مهام الطباعة الخام: عرضٌ (PNG) في لغة الطابعة (ZPL/TSPL/EPL) +
/// أنابيب باركود (EAN-13/Code-128) كباركود أصلي للطابعة. (t.js: nativeCommands*).
/// </summary>
internal static class NativeCommandBuilder
{
    public static byte[] Build(PrinterLanguage lang, DesignDocument tpl,
        List<Dictionary<string, string>> items, int copies, int dpi, LabelPrintOptions o)
    {
        using var ms = new MemoryStream();
        // Millimetres become dots by rounding, e.g. a 50 mm width at 203 dpi gives 50 / 25.4 * 203
        // = 399.6, so 400 dots.
        int w = Dots(tpl.WidthMm, dpi), h = Dots(tpl.HeightMm, dpi);
        int ox = Dots(o.OffsetXmm, dpi), oy = Dots(o.OffsetYmm, dpi); // إزاحة الهامش (في القيادة)
        foreach (var item in items)
        {
            // A fresh bitmap per item, disposed at the end of each loop pass, so no drawing
            // carries over between labels.
            using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            bmp.SetResolution(dpi, dpi);
            List<BarcodePlan> barcodes;
            using (var gfx = System.Drawing.Graphics.FromImage(bmp))
            {
                gfx.Clear(System.Drawing.Color.White);
                gfx.PageUnit = System.Drawing.GraphicsUnit.Pixel;
                gfx.TranslateTransform(ox, oy); // العتبة تدفع الصورة كلها
                LabelRenderer.DrawLabel(gfx, tpl, item, dpi, dpi, false, o.DrawTestBorder);
            }
            // Barcode plans that come back null are dropped.
            barcodes = tpl.Elements.Where(e => e.IsBarcode).Select(e =>
            {
                var plan = LabelRenderer.PlanBarcode(LabelRenderer.BoxOf(e, dpi, dpi), LabelRenderer.ValueOf(e, item), dpi);
                if (plan != null)
                {
                    // ثم انسحاب الشريط أيضاً (كالصورة) — وإلا ينفصل عن الرقم بمقدار العتبة.
                    plan.X = Math.Max(0, plan.X + ox);
                    // The clamp keeps positions non-negative, e.g. X = 5 with ox = -8 becomes 0
                    // rather than -3.
                    plan.Y = Math.Max(0, plan.Y + oy);
                }
                return plan;
            }).Where(p => p != null).Select(p => p!).ToList();

            // A language value with no case writes nothing for this item, so the returned array
            // can be empty.
            switch (lang)
            {
                case PrinterLanguage.ZPL: WriteZpl(ms, bmp, barcodes, w, h, copies, o); break;
                case PrinterLanguage.TSPL: WriteTspl(ms, bmp, barcodes, tpl, copies, o); break;
                case PrinterLanguage.EPL: WriteEpl(ms, bmp, barcodes, w, h, dpi, copies, o); break;
            }
        }
        return ms.ToArray();
    }

    // ---------- ZPL ----------
    private static void WriteZpl(Stream s, System.Drawing.Bitmap bmp, List<BarcodePlan> barcodes,
        int w, int h, int copies, LabelPrintOptions o)
    {
        // Darkness is clamped to 0..30 and padded to two digits, e.g. 7 becomes ~SD07; it is sent
        // before ^XA.
        if (o.Darkness is int d) Ascii(s, Inv($"~SD{Math.Clamp(d, 0, 30):00}\r\n"));
        Ascii(s, "^XA\r\n");
        Ascii(s, Inv($"^PW{w}^LL{h}^LH0,0^CI28\r\n"));
        Ascii(s, o.Rotate180 ? "^POI\r\n" : "^PON\r\n");
        if (o.Speed is int sp) Ascii(s, Inv($"^PR{sp}\r\n"));
        var (data, byteCount, top, rows) = Pack(bmp, oneIsBlack: true);
        if (rows > 0)
        {
            int bc = data.Length;
            // ^GFA takes the total byte count twice and then bytes per row; the field origin uses
            // the trimmed top row, so the image keeps its vertical place.
            Ascii(s, Inv($"^FO0,{top}^GFA,{bc},{bc},{byteCount},{Convert.ToHexString(data)}^FS\r\n"));
        }
        foreach (var b in barcodes)
        {
            // ^ and ~ start ZPL commands, so they are stripped from the barcode data.
            var code = Clean(b.Code, "^~");
            Ascii(s, Inv($"^FO{b.X},{b.Y}^BY{b.ModuleDots}"));
            // EAN-13 passes only the first 12 characters of the cleaned code; a code shorter than
            // 12 throws ArgumentOutOfRangeException.
            Ascii(s, b.IsEan13
                ? Inv($"^BEN,{b.BarsHeight},Y,N^FD{code[..12]}^FS\r\n")
                : Inv($"^BCN,{b.BarsHeight},Y,N,N,A^FD{code}^FS\r\n"));
        }
        Ascii(s, Inv($"^PQ{copies}\r\n^XZ\r\n"));
    }

    // ---------- TSPL ----------
    private static void WriteTspl(Stream s, System.Drawing.Bitmap bmp, List<BarcodePlan> barcodes,
        DesignDocument tpl, int copies, LabelPrintOptions o)
    {
        // TSPL takes the label size in millimetres, not dots; invariant formatting keeps a '.'
        // decimal separator.
        Ascii(s, Inv($"SIZE {tpl.WidthMm} mm,{tpl.HeightMm} mm\r\n"));
        Ascii(s, Inv($"GAP {o.GapMm} mm,0 mm\r\n"));
        Ascii(s, o.Rotate180 ? "DIRECTION 0\r\n" : "DIRECTION 1\r\n");
        Ascii(s, "REFERENCE 0,0\r\n");
        // TSPL density is clamped to 0..15.
        if (o.Darkness is int d) Ascii(s, Inv($"DENSITY {Math.Clamp(d, 0, 15)}\r\n"));
        if (o.Speed is int sp) Ascii(s, Inv($"SPEED {sp}\r\n"));
        Ascii(s, "CLS\r\n");
        // TSPL and EPL get raw binary rows with inverted polarity, where a 0 bit prints black.
        var (data, byteCount, top, rows) = Pack(bmp, oneIsBlack: false);
        if (rows > 0)
        {
            Ascii(s, Inv($"BITMAP 0,{top},{byteCount},{rows},0,"));
            s.Write(data, 0, data.Length);
            Ascii(s, "\r\n");
        }
        foreach (var b in barcodes)
        {
            var code = Clean(b.Code, "\"");
            Ascii(s, b.IsEan13
                ? Inv($"BARCODE {b.X},{b.Y},\"EAN13\",{b.BarsHeight},1,0,{b.ModuleDots},{b.ModuleDots},\"{code[..12]}\"\r\n")
                : Inv($"BARCODE {b.X},{b.Y},\"128\",{b.BarsHeight},1,0,{b.ModuleDots},{b.ModuleDots},\"{code}\"\r\n"));
        }
        // One label set, repeated copies times.
        Ascii(s, Inv($"PRINT 1,{copies}\r\n"));
    }

    // ---------- EPL ----------
    private static void WriteEpl(Stream s, System.Drawing.Bitmap bmp, List<BarcodePlan> barcodes,
        int w, int h, int dpi, int copies, LabelPrintOptions o)
    {
        Ascii(s, "\r\nN\r\n");
        Ascii(s, Inv($"q{w}\r\n"));
        // EPL label length and gap are both given in dots.
        Ascii(s, Inv($"Q{h},{Dots(o.GapMm, dpi)}\r\n"));
        Ascii(s, o.Rotate180 ? "ZB\r\n" : "ZT\r\n");
        if (o.Darkness is int d) Ascii(s, Inv($"D{Math.Clamp(d, 0, 15)}\r\n"));
        if (o.Speed is int sp) Ascii(s, Inv($"S{sp}\r\n"));
        var (data, byteCount, top, rows) = Pack(bmp, oneIsBlack: false);
        if (rows > 0)
        {
            Ascii(s, Inv($"GW0,{top},{byteCount},{rows},"));
            s.Write(data, 0, data.Length);
            Ascii(s, "\r\n");
        }
        foreach (var b in barcodes)
        {
            var code = Clean(b.Code, "\"");
            Ascii(s, b.IsEan13
                ? Inv($"B{b.X},{b.Y},0,E30,{b.ModuleDots},{b.ModuleDots},{b.BarsHeight},B,\"{code[..12]}\"\r\n")
                : Inv($"B{b.X},{b.Y},0,1,{b.ModuleDots},{b.ModuleDots},{b.BarsHeight},B,\"{code}\"\r\n"));
        }
        Ascii(s, Inv($"P{copies}\r\n"));
    }

    /// <summary>
    /// تعبئة صفّية (MSB أولاً) مع قص أسطر الأبيض النقي. oneIsBlack: بت=1 أسود
    /// (ZPL) وإلا أبيض=1 (TSPL/EPL). يعيد (بيانات، بايت/سطر، سطر البداية، عدد الأسطر).
    /// </summary>
    private static (byte[] data, int byteCount, int top, int rows) Pack(System.Drawing.Bitmap bmp, bool oneIsBlack)
    {
        int w = bmp.Width, h = bmp.Height;
        // Bytes per row round up, e.g. 401 pixels need 51 bytes. The 7 padding bits stay 0, which
        // reads as white in ZPL and becomes white 1 after inversion for TSPL/EPL.
        int byteCount = (w + 7) / 8;
        var rect = new System.Drawing.Rectangle(0, 0, w, h);
        var d = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // The whole locked buffer, including stride padding, is copied so the bitmap can be
        // unlocked before the scan.
        var raw = new byte[d.Stride * h];
        Marshal.Copy(d.Scan0, raw, 0, raw.Length);
        int stride = d.Stride;
        bmp.UnlockBits(d);
        var full = new byte[byteCount * h];
        int first = -1, last = -1;
        for (int y = 0; y < h; y++)
        {
            bool any = false;
            for (int x = 0; x < w; x++)
            {
                int p = y * stride + x * 3;
                // B,G,R: مجموع القنوات < 384 ≡ نقطة سوداء
                if (raw[p] + raw[p + 1] + raw[p + 2] < 384)
                {
                    // Bits are MSB first, e.g. x = 10 goes to byte 1 with mask 0x80 >> 2 = 0x20.
                    full[y * byteCount + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                    any = true;
                }
            }
            // Only the first and last inked rows are tracked, so blank rows between them are kept.
            if (any) { if (first < 0) first = y; last = y; }
        }
        // With no ink, rows is 0 and each writer skips its bitmap command.
        if (first < 0) return (Array.Empty<byte>(), byteCount, 0, 0); // لا حبر
        int rows = last - first + 1;
        var data = new byte[byteCount * rows];
        Array.Copy(full, first * byteCount, data, 0, data.Length);
        // Inversion happens after trimming, so only the kept rows are flipped.
        if (!oneIsBlack) for (int i = 0; i < data.Length; i++) data[i] = (byte)~data[i];
        return (data, byteCount, first, rows);
    }

    private static int Dots(double mm, int dpi) => (int)Math.Round(mm / 25.4 * dpi);
    private static string Inv(FormattableString f) => f.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Removes every character that appears in forbidden, wherever it occurs in the string.
    /// </summary>
    private static string Clean(string s, string forbidden) => new(s.Where(c => !forbidden.Contains(c)).ToArray());
    /// <summary>
    /// Encoding.ASCII turns each non-ASCII character into '?'.
    /// </summary>
    private static void Ascii(Stream s, string text) { var b = System.Text.Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); }
}
