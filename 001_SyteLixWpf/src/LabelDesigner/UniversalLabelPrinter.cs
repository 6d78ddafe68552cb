using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyteLix.Wpf.LabelDesigner;

/// <summary>
/// طباعة الملصقات على أي طابعة: عبر Windows (وورق A4 للملصقات) برسم LabelRenderer،
/// أو بأوامر الطابعة الأصلية (ZPL/TSPL/EPL) من NativeCommandBuilder تُرسل خامًا إلى الطابعة.
/// </summary>
public static class UniversalLabelPrinter
{
    /// <summary>How .spl files are read and written (names in any case).</summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>Installed printers, with the default one flagged.</summary>
    public static IEnumerable<(string Name, bool IsDefault)> GetInstalledPrinters()
    {
        // A new PrinterSettings carries the system default printer's name.
        string defaultName = new PrinterSettings().PrinterName;
        foreach (string name in PrinterSettings.InstalledPrinters)
            yield return (name, name == defaultName);
    }

    /// <summary>
    /// The command language a printer most likely speaks, from its name: old Zebra (LP/TLP 28xx) or
    /// "EPL" → EPL, other Zebra → ZPL, TSC / Xprinter / Gprinter → TSPL, anything else → Windows.
    /// </summary>
    public static PrinterLanguage DetectLanguage(string printerName)
    {
        // Lower-cased once so every test below ignores case. A null name ends as Windows.
        var n = (printerName ?? "").ToLowerInvariant();
        bool zebra = n.Contains("zebra") || n.Contains("zdesigner");
        // The EPL tests come first because those Zebra names also match the ZPL test. && binds
        // tighter than ||, and the pattern matches "lp 2844" or "tlp2824".
        if (Regex.IsMatch(n, @"\bepl\b") || zebra && Regex.IsMatch(n, @"\bt?lp\s?28\d\d")) return PrinterLanguage.EPL;
        if (zebra || Regex.IsMatch(n, @"\bzpl\b")) return PrinterLanguage.ZPL;
        if (n.Contains("tsc") || n.Contains("xprinter") || n.Contains("gprinter") || n.Contains("tspl")) return PrinterLanguage.TSPL;
        return PrinterLanguage.Windows;
    }

    public static void Print(string templatePath, Dictionary<string, string> values, string printer, int copies, LabelPrintOptions options) =>
        PrintBatch(templatePath, new List<Dictionary<string, string>> { values }, printer, copies, options);

    /// <summary>
    /// Prints one label per item, each <paramref name="copies"/> times. Auto resolves to the
    /// printer's detected language; an A4 sheet always prints through Windows.
    /// </summary>
    public static void PrintBatch(string templatePath, List<Dictionary<string, string>> items, string printer, int copies, LabelPrintOptions options)
    {
        // The printer is checked first, and the template loads before the empty-items return. A
        // missing file therefore throws even with nothing to print.
        if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("لم تُحدد طابعة الملصقات");
        options ??= new LabelPrintOptions();
        // Zero or negative copies print once.
        copies = Math.Max(1, copies);
        var template = LoadTemplate(templatePath);
        if (items == null || items.Count == 0) return;

        var language = options.Language == PrinterLanguage.Auto ? DetectLanguage(printer) : options.Language;
        // A sheet layout forces Windows printing, even on a ZPL or TSPL printer.
        if (options.Sheet != null || language == PrinterLanguage.Windows)
        {
            PrintWithWindows(template, items, printer, copies, options);
            return;
        }
        // An explicit Dpi wins. Otherwise the driver's resolution is used, with 203 as the
        // fallback.
        int dpi = options.Dpi ?? PrinterDpi(printer);
        SendRaw(printer, NativeCommandBuilder.Build(language, template, items, copies, dpi, options));
    }

    internal static DesignDocument LoadTemplate(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("ملف تصميم الملصق غير موجود:\n" + path, path);
        // A file holding only JSON null yields an empty document.
        return JsonSerializer.Deserialize<DesignDocument>(File.ReadAllText(path), JsonOptions) ?? new DesignDocument();
    }

    private static int PrinterDpi(string printer)
    {
        try
        {
            int x = new PrinterSettings { PrinterName = printer }.DefaultPageSettings.PrinterResolution.X;
            // A non-positive reported resolution falls back to 203 dpi.
            return x > 0 ? x : 203;
        }
        catch
        {
            return 203;
        }
    }

    // ---------- Windows ----------

    private static void PrintWithWindows(DesignDocument template, List<Dictionary<string, string>> items,
        string printer, int copies, LabelPrintOptions o)
    {
        // Copies of one item are consecutive: items A, B with copies 2 print A, A, B, B.
        var labels = items.SelectMany(v => Enumerable.Repeat(v, copies)).ToList();
        var sheet = o.Sheet;
        using var doc = new PrintDocument { DocumentName = "SyteLix labels" };
        doc.PrinterSettings.PrinterName = printer;
        // IsValid is false when the name matches no installed printer, so this fails before
        // anything is spooled.
        if (!doc.PrinterSettings.IsValid) throw new InvalidOperationException("الطابعة غير موجودة: " + printer);
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.DefaultPageSettings.Landscape = false;
        // A roll page is the label size in hundredths of an inch. A4 uses the driver's own A4
        // entry when it lists one, else 827 × 1169 hundredths (210 × 297 mm).
        doc.DefaultPageSettings.PaperSize = sheet == null
            ? new PaperSize("Label", Hundredths(template.WidthMm), Hundredths(template.HeightMm))
            : doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4)
              ?? new PaperSize("A4", 827, 1169);

        // next and slot are captured by the PrintPage handler and carry over from page to page.
        int next = 0;
        int perSheet = sheet == null ? 1 : Math.Max(1, sheet.Columns * sheet.Rows);
        // StartPosition applies to the first page only; slot resets to 0 after each page.
        int slot = sheet == null ? 0 : Math.Clamp(sheet.StartPosition, 1, perSheet) - 1;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics;
            // Pixel units make one world unit one device dot, matching the dpi passed to the
            // renderer.
            g.PageUnit = GraphicsUnit.Pixel;
            float dpiX = g.DpiX, dpiY = g.DpiY;
            // The origin is the printable area's corner; move it back to the paper's corner.
            g.TranslateTransform(-e.PageSettings.HardMarginX * dpiX / 100f, -e.PageSettings.HardMarginY * dpiY / 100f);
            for (; slot < perSheet && next < labels.Count; slot++, next++)
            {
                double x = 0, y = 0;
                if (sheet != null)
                {
                    // Slots fill row by row. On 3 columns, slot 4 is column 1, row 1 (0-based): x
                    // = margin + 1 × (width + gap).
                    x = sheet.MarginLeftMm + slot % sheet.Columns * (template.WidthMm + sheet.HorizontalGapMm);
                    y = sheet.MarginTopMm + slot / sheet.Columns * (template.HeightMm + sheet.VerticalGapMm);
                }
                DrawOne(g, template, labels[next], o, (float)(x + o.OffsetXmm), (float)(y + o.OffsetYmm), dpiX, dpiY);
            }
            slot = 0;
            // Without a sheet, perSheet is 1, so each label gets its own page.
            e.HasMorePages = next < labels.Count;
        };
        doc.Print();
    }

    private static void DrawOne(Graphics g, DesignDocument template, Dictionary<string, string> values,
        LabelPrintOptions o, float xMm, float yMm, float dpiX, float dpiY)
    {
        var state = g.Save();
        // The position is applied before rotation, so the rotation happens inside the label's own
        // box.
        g.TranslateTransform(xMm / 25.4f * dpiX, yMm / 25.4f * dpiY);
        if (o.Rotate180)
        {
            // Moving to the far corner and then turning 180° keeps the rotated label in the same
            // box.
            g.TranslateTransform((float)(template.WidthMm / 25.4 * dpiX), (float)(template.HeightMm / 25.4 * dpiY));
            g.RotateTransform(180);
        }
        LabelRenderer.DrawLabel(g, template, values, dpiX, dpiY, true, o.DrawTestBorder);
        // Restore so the next label starts from the page transform.
        g.Restore(state);
    }

    /// <summary>
    /// For example, 50 mm gives 197 hundredths of an inch.
    /// </summary>
    private static int Hundredths(double mm) => (int)Math.Round(mm / 25.4 * 100);

    // ---------- RAW to the spooler ----------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        /// <summary>
        /// Field order must stay DocName, OutputFile, DataType to match the native DOC_INFO_1
        /// layout.
        /// </summary>
        public string DocName;
        public string OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    /// <summary>Sends the bytes to the printer as one RAW job, untouched by the driver.</summary>
    private static void SendRaw(string printer, byte[] bytes)
    {
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error(), "تعذر فتح الطابعة: " + printer);
        try
        {
            // A null OutputFile sends the job to the printer. "RAW" passes the bytes through
            // without driver rendering.
            var info = new DocInfo1 { DocName = "SyteLix labels", DataType = "RAW" };
            // StartDocPrinter returns the job id, and 0 means failure.
            if (StartDocPrinter(handle, 1, ref info) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!StartPagePrinter(handle)) throw new Win32Exception(Marshal.GetLastWin32Error());
                bool ok = WritePrinter(handle, bytes, bytes.Length, out int written);
                // The page is ended before the write is checked, so it is closed even on a short
                // write.
                EndPagePrinter(handle);
                if (!ok || written != bytes.Length) throw new Win32Exception(Marshal.GetLastWin32Error(), "لم تكتمل الكتابة إلى الطابعة");
            }
            finally
            {
                // The document is ended and the handle closed on every path, including failures.
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }
}
