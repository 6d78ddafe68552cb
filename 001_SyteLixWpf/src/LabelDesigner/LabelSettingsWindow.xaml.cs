/*
 * Provides the settings dialog for label printing, where the user picks a printer, a template, a
 * printer language, position offsets, optional DPI, darkness, speed and gap values, and an
 * optional A4 sheet layout, then either test-prints or saves. The constructor fills every list
 * first and then selects the entries that match `LabelSettings.Current`. `ReadSettings` turns the
 * current control state into a new `LabelSettings`, which both the test and save buttons use. The
 * test button sends one sample label per checked language, and the save button persists the
 * settings and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyteLix.Wpf.LabelDesigner
{
    public partial class LabelSettingsWindow : Window
    {
        public LabelSettingsWindow()
        {
            InitializeComponent();
            // The lists must be filled before `LoadFrom` runs, because `LoadFrom` selects among
            // the items added here.
            FillLists();
            LoadFrom(LabelSettings.Current);
        }

        #region Fixed lists

        private void FillLists()
        {
            // Only the printer name is used; the second tuple element is discarded.
            foreach (var (name, _) in UniversalLabelPrinter.GetInstalledPrinters())
                cmbPrinter.Items.Add(name);

            var folder = Path.Combine(AppContext.BaseDirectory, "Labels");
            // Creating the folder first means `GetFiles` does not throw when it is absent; the
            // call does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            foreach (var f in Directory.GetFiles(folder, "*.spl").OrderBy(x => x))
                cmbTemplate.Items.Add(Path.GetFileName(f));

            cmbLanguage.Items.Add(new Opt("تلقائي (مستحسن)", PrinterLanguage.Auto));
            cmbLanguage.Items.Add(new Opt("Windows — أي طابعة", PrinterLanguage.Windows));
            cmbLanguage.Items.Add(new Opt("ZPL — Zebra", PrinterLanguage.ZPL));
            cmbLanguage.Items.Add(new Opt("TSPL — TSC / Xprinter / Gprinter", PrinterLanguage.TSPL));
            cmbLanguage.Items.Add(new Opt("EPL — Zebra القديمة", PrinterLanguage.EPL));

            // Produces 21 offset values from -5.0 to 5.0 in steps of 0.5; the bound sits slightly
            // above 5 so the last step is kept.
            for (double x = -5; x <= 5.001; x += 0.5)
            {
                string value = x.ToString("0.0", Inv);
                cmbOffsetX.Items.Add(value);
                cmbOffsetY.Items.Add(value);
            }

            // A null value stands for "auto" or "no change"; `Select` matches it because
            // `Equals(null, null)` is true.
            cmbDpi.Items.Add(new Opt("تلقائي", null));
            foreach (var dpi in new[] { 203, 300, 600 })
                cmbDpi.Items.Add(new Opt($"{dpi} DPI", dpi));

            cmbDarkness.Items.Add(new Opt("بدون تغيير", null));
            for (int i = 1; i <= 30; i++)
                cmbDarkness.Items.Add(new Opt(i.ToString(Inv), i));

            cmbSpeed.Items.Add(new Opt("بدون تغيير", null));
            for (int i = 1; i <= 8; i++)
                cmbSpeed.Items.Add(new Opt($"{i} إنش/ثانية", i));

            // Values are boxed doubles, so `Select` must be passed a double to match them.
            foreach (var gap in new[] { 0.0, 1.0, 2.0, 2.5, 3.0, 4.0 })
                cmbGap.Items.Add(new Opt(gap.ToString(Inv) + " مم", gap));

            foreach (var p in Presets)
                cmbSheetPreset.Items.Add(p);
        }

        private void LoadFrom(LabelSettings s)
        {
            // A saved printer that is no longer installed is inserted at the top, so it stays
            // selected rather than silently lost.
            if (!string.IsNullOrEmpty(s.PrinterName) && !cmbPrinter.Items.Contains(s.PrinterName))
                cmbPrinter.Items.Insert(0, s.PrinterName);
            cmbPrinter.SelectedItem = s.PrinterName;
            // If nothing matched, for example when the saved name is empty, the first printer is
            // chosen.
            if (cmbPrinter.SelectedIndex < 0 && cmbPrinter.Items.Count > 0) cmbPrinter.SelectedIndex = 0;

            if (!cmbTemplate.Items.Contains(s.TemplateFile)) cmbTemplate.Items.Add(s.TemplateFile);
            cmbTemplate.SelectedItem = s.TemplateFile;

            Select(cmbLanguage, s.Language);
            cmbOffsetX.Text = s.OffsetXmm.ToString("0.0", Inv);
            cmbOffsetY.Text = s.OffsetYmm.ToString("0.0", Inv);
            chkRotate.IsChecked = s.Rotate180;
            Select(cmbDpi, s.Dpi);
            Select(cmbDarkness, s.Darkness);
            Select(cmbSpeed, s.Speed);
            // Fallback index 2 is the 2.0 mm entry, the same default that `ReadSettings` uses.
            Select(cmbGap, s.GapMm, 2);
            chkSheet.IsChecked = s.UseA4Sheet;
            // Presets are matched on columns, rows and the two margins within 0.01 mm, and gaps
            // are not compared; without a match the first preset is shown.
            cmbSheetPreset.SelectedItem = Presets.FirstOrDefault(p =>
                p.Columns == s.SheetColumns && p.Rows == s.SheetRows &&
                Math.Abs(p.Left - s.SheetMarginLeftMm) < 0.01 && Math.Abs(p.Top - s.SheetMarginTopMm) < 0.01)
                ?? Presets[0];

            // Pre-ticks one test checkbox, using either the explicitly chosen language or the one
            // detected for the selected printer.
            var test = s.Language != PrinterLanguage.Auto
                ? s.Language
                : UniversalLabelPrinter.DetectLanguage(cmbPrinter.SelectedItem as string ?? "");
            CheckBoxFor(test).IsChecked = true;
        }

        /// <summary>
        /// Builds a new object from the controls and leaves `LabelSettings.Current` untouched.
        /// </summary>
        private LabelSettings ReadSettings()
        {
            var preset = cmbSheetPreset.SelectedItem as SheetPreset ?? Presets[0];
            return new LabelSettings
            {
                PrinterName = cmbPrinter.SelectedItem as string ?? "",
                TemplateFile = cmbTemplate.SelectedItem as string ?? "ProductLabel.spl",
                Language = (cmbLanguage.SelectedItem as Opt)?.Value is PrinterLanguage l ? l : PrinterLanguage.Auto,
                OffsetXmm = ParseMm(cmbOffsetX.Text),
                OffsetYmm = ParseMm(cmbOffsetY.Text),
                Rotate180 = chkRotate.IsChecked == true,
                Dpi = (cmbDpi.SelectedItem as Opt)?.Value as int?,
                Darkness = (cmbDarkness.SelectedItem as Opt)?.Value as int?,
                Speed = (cmbSpeed.SelectedItem as Opt)?.Value as int?,
                GapMm = (cmbGap.SelectedItem as Opt)?.Value as double? ?? 2.0,
                UseA4Sheet = chkSheet.IsChecked == true,
                SheetColumns = preset.Columns,
                SheetRows = preset.Rows,
                SheetMarginLeftMm = preset.Left,
                SheetMarginTopMm = preset.Top,
                SheetHorizontalGapMm = preset.HGap,
                SheetVerticalGapMm = preset.VGap,
            };
        }

        private void CmbPrinter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string name = cmbPrinter.SelectedItem as string;
            // Shows the language that detection would pick for this printer, or clears the text
            // when no printer is selected.
            txtDetected.Text = string.IsNullOrEmpty(name) ? ""
                : "النوع المكتشف تلقائيًا لهذه الطابعة: " + UniversalLabelPrinter.DetectLanguage(name);
        }

        private void CmbSheetPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbStartPos.Items.Clear();
            if (cmbSheetPreset.SelectedItem is SheetPreset p)
                for (int i = 1; i <= p.Columns * p.Rows; i++) cmbStartPos.Items.Add(i);
            cmbStartPos.SelectedIndex = cmbStartPos.Items.Count > 0 ? 0 : -1;
        }
        #endregion

        #region Test / Save

        private void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            var s = ReadSettings();
            if (string.IsNullOrEmpty(s.PrinterName)) { Info("اختر الطابعة أولًا"); return; }
            if (!File.Exists(s.TemplatePath)) { Info("ملف التصميم غير موجود:\n" + s.TemplatePath); return; }

            var tests = new List<PrinterLanguage>();
            if (chkWindows.IsChecked == true) tests.Add(PrinterLanguage.Windows);
            if (chkZpl.IsChecked == true) tests.Add(PrinterLanguage.ZPL);
            if (chkTspl.IsChecked == true) tests.Add(PrinterLanguage.TSPL);
            if (chkEpl.IsChecked == true) tests.Add(PrinterLanguage.EPL);
            if (tests.Count == 0) { Info("علّم نوعًا واحدًا على الأقل للتجربة"); return; }

            // ورق A4 للملصقات يُطبع بنوع Windows حصرًا، فلا فائدة من تجربة الأنواع الأخرى عليه.
            var note = new StringBuilder();
            // When A4 is on and any non-Windows language is checked, the test list is replaced by
            // Windows alone and a note is added to the report.
            if (s.UseA4Sheet && tests.Any(l => l != PrinterLanguage.Windows))
            {
                tests = new List<PrinterLanguage> { PrinterLanguage.Windows };
                note.AppendLine("ورق A4 يُطبع بنوع Windows فقط، فتمت التجربة به.").AppendLine();
            }

            // Defaults to position 1 when no start position is selected.
            int pos = cmbStartPos.SelectedItem is int p ? p : 1;
            Cursor = Cursors.Wait;
            try
            {
                foreach (var lang in tests)
                {
                    // The options are rebuilt on each pass, and the language and test border are
                    // then overridden for this particular test.
                    var opt = s.ToOptions(pos);
                    opt.Language = lang;
                    opt.DrawTestBorder = chkBorder.IsChecked == true;
                    // Each language has its own try, so one failure is recorded in the report and
                    // the remaining languages still print.
                    try
                    {
                        UniversalLabelPrinter.Print(s.TemplatePath, SampleData(lang), s.PrinterName, 1, opt);
                        note.AppendLine($"✔  {lang}: تم الإرسال");
                    }
                    catch (Exception ex)
                    {
                        note.AppendLine($"✘  {lang}: {ex.Message}");
                    }
                }
            }
            finally { Cursor = null; }

            note.AppendLine().AppendLine("كل ملصق مكتوب عليه اسم نوعه.")
                .AppendLine("اختر النوع اللي طلع ملصقه واضح من قائمة «النوع المعتمد» ثم اضغط حفظ.");
            Info(note.ToString(), "نتيجة التجربة");
        }

        /// <summary>
        /// The dialog closes only after a successful save; on failure the error is shown and the
        /// window stays open.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var s = ReadSettings();
            if (string.IsNullOrEmpty(s.PrinterName)) { Info("اختر الطابعة أولًا"); return; }
            try { s.Save(); }
            catch (Exception ex) { Info("تعذر حفظ الإعدادات: " + ex.Message, "خطأ"); return; }
            DialogResult = true;
        }

        /// <summary>
        /// The item name contains the language, so each printed test label shows which language
        /// produced it.
        /// </summary>
        private static Dictionary<string, string> SampleData(PrinterLanguage lang) => new()
        {
            ["ItemName"] = $"تجربة {lang}",
            ["Barcode"] = "6281000123454",
            ["Price"] = "12.50 ر.س",
            ["CustomerName"] = "اسم المتجر"
        };
        #endregion

        #region Helpers

        /// <summary>
        /// `Auto`, `Windows` and any other value all map to the Windows checkbox.
        /// </summary>
        private CheckBox CheckBoxFor(PrinterLanguage lang) => lang switch
        {
            PrinterLanguage.ZPL => chkZpl,
            PrinterLanguage.TSPL => chkTspl,
            PrinterLanguage.EPL => chkEpl,
            _ => chkWindows
        };

        /// <summary>
        /// Selects the first `Opt` whose value equals `value` after boxing, so an int never matches
        /// a double. If none matches, it selects `fallbackIndex` when that index exists and
        /// otherwise leaves the selection unchanged.
        /// </summary>
        private static void Select(ComboBox cb, object? value, int fallbackIndex = 0)
        {
            foreach (var item in cb.Items)
            {
                if (item is Opt o && Equals(o.Value, value)) { cb.SelectedItem = item; return; }
            }
            if (cb.Items.Count > fallbackIndex) cb.SelectedIndex = fallbackIndex;
        }

        private static double ParseMm(string text)
        {
            // The Arabic decimal separator and the comma are both turned into a dot, so "1,5" and
            // "1٫5" both parse as 1.5.
            text = (text ?? "").Replace('٫', '.').Replace(',', '.').Trim();
            // The result is clamped to ±20, so "25" gives 20. Unparseable text gives 0. Typed
            // values may exceed the ±5 list range.
            return double.TryParse(text, NumberStyles.Float, Inv, out var v) ? Math.Clamp(v, -20, 20) : 0;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private void Info(string text, string title = "إعدادات الطابعة") =>
            MessageBox.Show(this, text, title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RtlReading);
        #endregion

        /// <summary>
        /// Pairs display text with a stored value; overriding `ToString` makes the combo box show
        /// the text.
        /// </summary>
        private sealed record Opt(string Text, object? Value)
        {
            public override string ToString() => Text;
        }

        /// <summary>
        /// Describes an A4 grid: columns, rows, left and top margins, and horizontal and vertical
        /// gaps in millimetres.
        /// </summary>
        private sealed record SheetPreset(string Text, int Columns, int Rows,
            double Left, double Top, double HGap, double VGap)
        {
            public override string ToString() => Text;
        }

        // أبعاد ملصقات A4 الشائعة
        private static readonly SheetPreset[] Presets =
        {
            new("24 ملصق — 3 × 8   (70 × 37 مم)",          3, 8, 0,    0.5,  0,   0),
            new("24 ملصق — 3 × 8   (63.5 × 33.9 مم)",       3, 8, 7.2,  12.9, 2.5, 0),
            new("21 ملصق — 3 × 7   (63.5 × 38.1 مم)",       3, 7, 7.2,  15.1, 2.5, 0),
            new("14 ملصق — 2 × 7   (99.1 × 38.1 مم)",       2, 7, 4.7,  15.1, 2.5, 0),
            new("40 ملصق — 4 × 10  (48.5 × 25.4 مم)",       4, 10, 8,    21.5, 0,   0),
            new("65 ملصق — 5 × 13  (38.1 × 21.2 مم)",       5, 13, 4.7,  10.7, 2.5, 0),
        };
    }
}
