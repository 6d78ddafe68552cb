using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// طباعة أي عنصر واجهة (صفحة كاملة) بما يطابق الشاشة — الألوان والتصميم
/// والاتجاه (RTL) — على ورق A4، أو كإيصال نصي مختصر على طابعة حرارية 80/58 مم.
///
/// استخدمها هكذا:
///   ElementPrinter.Print(RootGrid);
///   ElementPrinter.Print(RootGrid, new ElementPrintOptions { Title = "فاتورة A", HideWhilePrinting = { btnSave } });
/// أو اضبطها عبر العناصر المرفقة كما هو مبيّن في XAML.
/// </summary>
public static class ElementPrinter
{
    private const double CmToDip = 96.0 / 2.54;      // الوحدة الداخلية 1/96 (قياس DirectX/WPF)
    private const double A4WidthDip = 793.7;         // 21 سم عند 96 وحدة DIP
    private const double A4HeightDip = 1122.5;       // 29.7 سم عند 96 وحدة DIP
    private const double HeaderHeight = 58;
    private const double FooterHeight = 28;

    // ── الألوان (مجمّدة) ───────────────────────────────────────────────────
    private static readonly Brush InkBrush = Freeze(new SolidColorBrush(Color.FromRgb(14, 27, 46)));
    private static readonly Brush MutedBrush = Freeze(new SolidColorBrush(Color.FromRgb(91, 107, 128)));
    private static readonly Brush AccentBrush = Freeze(new SolidColorBrush(Color.FromRgb(11, 74, 139)));
    private static readonly Brush BlackBrush = Freeze(new SolidColorBrush(Colors.Black));
    private static readonly Pen LinePen = FreezePen(new Pen(new SolidColorBrush(Color.FromRgb(211, 220, 232)), 1));
    private static readonly Pen ThermalSolidPen = FreezePen(new Pen(Brushes.Black, 0.9));
    private static readonly Pen ThermalDotPen = FreezePen(new Pen(Brushes.Black, 0.5) { DashStyle = DashStyles.Dot });

    // الورق الافتراضي عند عدم اختيار صريح. Ask يعرض خيار الطباعة في كل مرة.
    public static ElementPrintPaper DefaultPaper { get; set; } = ElementPrintPaper.Ask;
    public static ElementPrintPaper LastPaper { get; set; } = ElementPrintPaper.A4;

    public static string DefaultCompanyName { get; set; }
    public static string A4PrinterName { get; set; }
    public static string ThermalPrinterName { get; set; }

    // ──────────────────────────────────────────────────────────────────────
    // CONFIG: attached properties — put one-liners in your XAML
    // ──────────────────────────────────────────────────────────────────────
    public static readonly DependencyProperty NoPrintProperty =
        DependencyProperty.RegisterAttached("NoPrint", typeof(bool), typeof(ElementPrinter), new PropertyMetadata(false));

    public static readonly DependencyProperty PrintTargetProperty =
        DependencyProperty.RegisterAttached("PrintTarget", typeof(FrameworkElement), typeof(ElementPrinter),
            new PropertyMetadata(null, OnPrintTargetChanged));

    public static readonly DependencyProperty PrintTitleProperty =
        DependencyProperty.RegisterAttached("PrintTitle", typeof(string), typeof(ElementPrinter));

    public static bool GetNoPrint(DependencyObject obj) => (bool)obj.GetValue(NoPrintProperty);
    public static void SetNoPrint(DependencyObject obj, bool value) => obj.SetValue(NoPrintProperty, value);

    public static FrameworkElement GetPrintTarget(DependencyObject obj) => (FrameworkElement)obj.GetValue(PrintTargetProperty);
    public static void SetPrintTarget(DependencyObject obj, FrameworkElement value) => obj.SetValue(PrintTargetProperty, value);

    public static string GetPrintTitle(DependencyObject obj) => (string)obj.GetValue(PrintTitleProperty);
    public static void SetPrintTitle(DependencyObject obj, string value) => obj.SetValue(PrintTitleProperty, value);

    private static void OnPrintTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ButtonBase btn) return;
        // شبكة أمان: لو اضطررنا أن نعيد ربط الزر (تشغيل مزدوج)، نُبطل الأول
        btn.Click -= OnPrintButtonClick;
        if (e.NewValue != null) btn.Click += OnPrintButtonClick;
    }

    private static void OnPrintButtonClick(object sender, RoutedEventArgs e)
    {
        var btn = (ButtonBase)sender;
        var target = GetPrintTarget(btn);
        if (target == null) return;
        _ = Print(target, new ElementPrintOptions { Title = GetPrintTitle(btn) ?? "تقرير" });
    }

    // ──────────────────────────────────────────────────────────────────────
    // MAIN API
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>اختصار بسيط: طباعة هذا العنصر بالعنوان المعطى.</summary>
    public static bool Print(FrameworkElement element, string title)
        => Print(element, new ElementPrintOptions { Title = title });

    /// <summary>الدالة الرئيسة: طباعة صفحات A4/حرارية حسب الورق المختار.</summary>
    public static bool Print(FrameworkElement element, ElementPrintOptions options = null)
    {
        // A null element throws instead of showing a message, while every later failure is caught
        // and reported with a message box.
        if (element == null) throw new ArgumentNullException(nameof(element));
        options ??= new ElementPrintOptions();

        // An element that is not loaded, or has no measured width or height, has nothing to
        // capture, so the call ends with false before any dialog opens.
        if (!element.IsLoaded || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            MessageBox.Show("لا يوجد محتوى للطباعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // An explicit paper in the options wins over DefaultPaper, and the choice window appears
        // only when both are Ask.
        var paper = options.Paper != ElementPrintPaper.Ask ? options.Paper : DefaultPaper;
        if (paper == ElementPrintPaper.Ask)
        {
            var chosen = ChoosePaper(options);
            if (!chosen.HasValue) return false;
            paper = chosen.Value;
            // LastPaper changes only after a choice in the window, and ChoosePaper uses it to
            // preselect that option next time.
            LastPaper = paper;
        }

        bool thermal = paper == ElementPrintPaper.Thermal80 || paper == ElementPrintPaper.Thermal58;

        // Prepare fills these two lists, and the finally block undoes them, so the screen is
        // restored after success, cancel, a null paginator or an exception.
        var toHide = new List<UIElement>();
        var toUnclip = new List<KeyValuePair<FrameworkElement, double>>();
        try
        {
            var dialog = new PrintDialog();

            // A configured printer name selects that queue directly, so the dialog below is
            // skipped and ShowPrintDialog has no effect.
            bool namedPrinter = TryUsePrinter(dialog, thermal ? ThermalPrinterName : A4PrinterName);
            // Thermal paper is always portrait. Auto picks landscape when the width is more than
            // 1.2 times the height: a 1300×1000 element gives 1300 > 1200, so landscape, while
            // 1100×1000 stays portrait.
            bool landscape = !thermal && (options.Orientation == ElementPrintOrientation.Landscape
                || (options.Orientation == ElementPrintOrientation.Auto && element.ActualWidth > element.ActualHeight * 1.2));
            // The orientation is set on the ticket before the dialog opens, so the dialog starts
            // with it and PrintableArea values reflect it.
            TrySetOrientation(dialog, landscape ? PageOrientation.Landscape : PageOrientation.Portrait);

            if (!namedPrinter)
            {
                if (options.ShowPrintDialog)
                {
                    if (!dialog.ShowDialog().GetValueOrDefault())
                        return false;
                }
                else
                {
                    // Without a dialog the default queue is taken, and if that lookup throws, the
                    // dialog keeps the queue it already had.
                    try { dialog.PrintQueue = LocalPrintServer.GetDefaultPrintQueue(); } catch { }
                }
            }

            // Preparation runs only after the dialog is accepted, so cancelling leaves the screen
            // untouched. It must run before pagination, because both paginators read the layout
            // after hiding and expanding.
            Prepare(element, options, toHide, toUnclip);

            DocumentPaginator paginator = thermal
                ? BuildThermalPaginator(element, options, dialog, paper)
                : BuildA4Paginator(element, options, dialog, landscape);
            // Only the thermal paginator returns null, when no text lines were found, and it has
            // already shown its own message.
            if (paginator == null) return false;

            dialog.PrintDocument(paginator, options.Title ?? "تقرير");
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("تعذّرت الطباعة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // Only elements that were Visible were recorded, so setting Visible restores their
            // earlier state. MaxHeight gets back the exact value saved by Prepare.
            foreach (var el in toHide) el.Visibility = Visibility.Visible;
            foreach (var kv in toUnclip) kv.Key.MaxHeight = kv.Value;
            if (toHide.Count > 0 || toUnclip.Count > 0) element.UpdateLayout();
        }
    }

    /// <summary>مساعد للبحث عن أقرب أب من النوع المطلوب (مفيد من الأزرار داخل Popup/DataGridRow):
    /// <code>var grid = ElementPrinter.FindAncestor&lt;Grid&gt;(this);</code></summary>
    public static T FindAncestor<T>(DependencyObject start, Func<T, bool> predicate = null) where T : DependencyObject
    {
        // The walk starts at the parent, so start itself is never returned. It follows only the
        // visual tree and returns null at the root.
        var parent = VisualTreeHelper.GetParent(start);
        while (parent != null)
        {
            if (parent is T match && (predicate == null || predicate(match)))
                return match;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    // ──────────────────────────────────────────────────────────────────────
    // خيار الورق قبل بدء الطباعة: A4 عادي أو حرارية 80/58 ملم
    // ──────────────────────────────────────────────────────────────────────

    private static ElementPrintPaper? ChoosePaper(ElementPrintOptions options)
    {
        // A LastPaper of Ask also preselects A4, so exactly one option starts checked.
        var a4 = MakeRadio("طابعة A4", "ورق عادي — التقرير كامل بالتصميم والجداول", LastPaper == ElementPrintPaper.A4 || LastPaper == ElementPrintPaper.Ask);
        var t80 = MakeRadio("طابعة حرارية 80 مم", "إيصال — نسخة مختصرة مناسبة للكاشير", LastPaper == ElementPrintPaper.Thermal80);
        var t58 = MakeRadio("طابعة حرارية 58 مم", "إيصال صغير — نسخة مختصرة", LastPaper == ElementPrintPaper.Thermal58);

        var window = new Window
        {
            Title = "خيارات الطباعة",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Background = Brushes.White,
            MinWidth = 380
        };
        // The active application window owns the dialog, falling back to MainWindow. The owner is
        // used for centring only when it is visible.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var print = new Button
        {
            Content = "متابعة",
            IsDefault = true,
            MinWidth = 110,
            Height = 38,
            Margin = new Thickness(0, 0, 10, 0),
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Background = AccentBrush,
            BorderBrush = AccentBrush
        };
        // The Continue button closes with DialogResult true. Cancel, with IsCancel, and the close
        // box both end with a false or null result.
        print.Click += (_, _) => { window.DialogResult = true; };
        var cancel = new Button { Content = "إلغاء", IsCancel = true, MinWidth = 90, Height = 38 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(print);
        buttons.Children.Add(cancel);

        window.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = "اختر نوع الطباعة", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = AccentBrush },
                new TextBlock { Text = options.Title, Foreground = MutedBrush, Margin = new Thickness(0, 2, 0, 16) },
                a4, t80, t58, buttons
            }
        };

        // A cancelled window returns null and the print is abandoned. When neither thermal option
        // is checked, A4 is the answer.
        if (!window.ShowDialog().GetValueOrDefault()) return null;
        if (t80.IsChecked.GetValueOrDefault()) return ElementPrintPaper.Thermal80;
        if (t58.IsChecked.GetValueOrDefault()) return ElementPrintPaper.Thermal58;
        return ElementPrintPaper.A4;
    }

    /// <summary>
    /// Every radio button shares one GroupName, so checking one option unchecks the others in the
    /// window.
    /// </summary>
    private static RadioButton MakeRadio(string title, string description, bool isChecked)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = description, FontSize = 12, Foreground = MutedBrush, Margin = new Thickness(0, 2, 0, 0) });
        return new RadioButton
        {
            GroupName = "ElementPrinterPaper",
            Content = content,
            IsChecked = isChecked,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    // ──────────────────────────────────────────────────────────────────────
    // ورق A4: التقاط بصري صافٍ للعرض بكامله
    // ──────────────────────────────────────────────────────────────────────

    private static DocumentPaginator BuildA4Paginator(FrameworkElement element, ElementPrintOptions options,
        PrintDialog dialog, bool landscape)
    {
        // The element's current on-screen size is the content size that gets scaled and sliced.
        double contentW = element.ActualWidth;
        double contentH = element.ActualHeight;

        double paperW = dialog.PrintableAreaWidth;
        double paperH = dialog.PrintableAreaHeight;
        // When the printer reports no printable area, A4 size in DIPs is used, with the sides
        // swapped for landscape.
        if (paperW <= 0 || paperH <= 0)
        {
            paperW = landscape ? A4HeightDip : A4WidthDip;
            paperH = landscape ? A4WidthDip : A4HeightDip;
        }

        // A negative MarginCm counts as zero. For example, 1 cm gives about 37.8 DIPs on every
        // side.
        double margin = Math.Max(0, options.MarginCm) * CmToDip;
        double headerH = options.ShowHeader ? HeaderHeight : 0;
        double footerH = options.ShowFooter ? FooterHeight : 0;

        // The body width and height never drop below 50, even with huge margins, which keeps the
        // scale and slice height positive.
        double bodyW = Math.Max(50, paperW - 2 * margin);
        double bodyH = Math.Max(50, paperH - 2 * margin - headerH - footerH);
        double left = margin;
        double top = margin + headerH;

        // التصغير لاحتواء العرض على صفحة المحتوى (مع هامش)
        double scale = Math.Min(1.0, bodyW / contentW);
        // The scale only shrinks content and never enlarges it. With content 1000 wide and a body
        // 718 wide, scale is 0.718, so each page covers bodyH / 0.718 units of content height.
        double sliceH = bodyH / scale;                 // ارتفاع الشريحة من المحتوى لكل صفحة
        // The scaled content is centred horizontally within the body area.
        double sx = left + (bodyW - contentW * scale) / 2;

        // ── تقسيم الصفحات: القص عند حدود صفوف الجداول ───────────────────
        var rowBottoms = options.BreakOnRows ? GetRowBottoms(element) : new List<double>();
        // Each slice is a range of unscaled content Y from start to end, and each range becomes
        // one page.
        var slices = new List<Tuple<double, double>>(); // (من، إلى) من المحتوى
        double consumed = 0;
        // The loop runs while the remaining height exceeds one slice by more than half a DIP. The
        // remainder, even a small one, becomes the final slice.
        while (contentH - consumed > sliceH + 0.5)
        {
            double from = consumed;
            double limit = consumed + sliceH;
            double cut = limit;
            if (rowBottoms.Count > 0)
            {
                double c0 = from;
                // This finds the lowest row bottom inside the current window, ignoring bottoms
                // within 1 DIP of its start. If there are none, DefaultIfEmpty gives 0, which the
                // 30% test below always rejects.
                double best = rowBottoms.Where(y => y > c0 + 1 && y <= limit).DefaultIfEmpty(0).Max();
                // With sliceH 1000 starting at 0, a row ending at 250 is rejected and the page is
                // cut at the full 1000. A row ending at 950 is accepted and the next page starts
                // at 950.
                if (best > consumed + sliceH * 0.3)
                    cut = best;                         // لا نقطع عند صف يقع قبل 30% من الصفحة
            }
            slices.Add(Tuple.Create(consumed, cut));
            consumed = cut;
        }
        slices.Add(Tuple.Create(consumed, contentH));

        // Mirroring applies only when requested and when the element flows right to left. It flips
        // the drawn capture horizontally inside the content box.
        bool mirror = options.FixRtlMirroring && element.FlowDirection == FlowDirection.RightToLeft;
        // The element's pixels-per-DIP value is passed into every FormattedText so text is
        // measured at the screen's DPI.
        double ppd = VisualTreeHelper.GetDpi(element).PixelsPerDip;
        string company = !string.IsNullOrWhiteSpace(options.CompanyName) ? options.CompanyName : DefaultCompanyName;

        // The viewbox is the element's bounds in its parent's coordinates, so the VisualBrush
        // paints exactly the element's area.
        Rect viewbox = GetBrushViewbox(element, contentW, contentH);
        // One brush serves every page. Each page draws the whole content and lets the clip below
        // show only its slice.
        var sourceBrush = new VisualBrush(element)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = viewbox
        };

        var pages = new List<DocumentPage>();
        for (int i = 0; i < slices.Count; i++)
        {
            double from = slices[i].Item1, to = slices[i].Item2;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                if (options.ShowHeader)
                    DrawHeader(dc, options, company, margin, paperW, bodyW, ppd);

                // The clip covers the body area, with a height equal to this slice's content
                // height times the scale, so the last page shows no content past its end.
                dc.PushClip(new RectangleGeometry(new Rect(left, top, bodyW, (to - from) * scale)));
                // The translation shifts content so that Y = from lands at the body top. For
                // example, from = 1400 at scale 0.7 moves the content up by 980.
                dc.PushTransform(new TranslateTransform(sx, top - from * scale));
                dc.PushTransform(new ScaleTransform(scale, scale));
                // The matrix maps x to contentW − x, which flips the content inside its own width
                // without moving it.
                if (mirror)
                    dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, contentW, 0));

                dc.DrawRectangle(sourceBrush, null, new Rect(0, 0, contentW, contentH));

                // The pops run in reverse order of the pushes: mirror, then scale, then translate,
                // then clip. This keeps the footer outside the clip and transforms.
                if (mirror) dc.Pop();
                dc.Pop();
                dc.Pop();
                dc.Pop();

                if (options.ShowFooter)
                    DrawFooter(dc, options, margin, paperW, paperH, bodyW, i + 1, slices.Count, ppd);
            }
            pages.Add(new DocumentPage(visual, new Size(paperW, paperH), new Rect(0, 0, paperW, paperH), new Rect(0, 0, paperW, paperH)));
        }

        // All pages are rendered now and held in memory, and the paginator only hands them out.
        return new PreparedPaginator(pages, new Size(paperW, paperH));
    }

    /// <summary>
    /// The title and subtitle take the right 62% of the body. The company and print date take the
    /// left remainder minus a 12 DIP gap. For example, bodyW 700 gives a 434-wide title column
    /// starting at margin + 266 and a 254-wide company column.
    /// </summary>
    private static void DrawHeader(DrawingContext dc, ElementPrintOptions o, string company,
        double margin, double pageW, double bodyW, double ppd)
    {
        double xLeft = margin;
        double width = bodyW * 0.62;
        double xCenter = margin + bodyW - width;

        double y = margin;
        // Each DrawText returns the height drawn, which is 0 for blank text, so the next line sits
        // under whatever was actually printed.
        y += DrawText(dc, o.Title, 17, true, AccentBrush, xCenter, y, width, TextAlignment.Right, ppd);
        if (!string.IsNullOrWhiteSpace(o.SubTitle))
            DrawText(dc, o.SubTitle, 11, false, MutedBrush, xCenter, y + 2, width, TextAlignment.Right, ppd);

        double y2 = margin;
        y2 += DrawText(dc, company, 12, true, InkBrush, xLeft, y2, bodyW - width - 12, TextAlignment.Left, ppd);
        DrawText(dc, "تاريخ الطباعة: " + DateTime.Now.ToString("dd/MM/yyyy  HH:mm", CultureInfo.InvariantCulture),
            10, false, MutedBrush, xLeft, y2 + 2, bodyW - width - 12, TextAlignment.Left, ppd);

        // The divider sits 8 DIPs above the end of the reserved header band, whatever the title
        // and company text heights were.
        double lineY = margin + HeaderHeight - 8;
        dc.DrawLine(LinePen, new Point(margin, lineY), new Point(pageW - margin, lineY));
    }

    private static void DrawFooter(DrawingContext dc, ElementPrintOptions o, double margin,
        double pageW, double pageH, double bodyW, int page, int total, double ppd)
    {
        // The footer rule sits 4 DIPs below the top of the footer band. The page number goes on
        // the left half and the footer text on the right half.
        double lineY = pageH - margin - FooterHeight + 4;
        dc.DrawLine(LinePen, new Point(margin, lineY), new Point(pageW - margin, lineY));
        DrawText(dc, $"صفحة {page} من {total}", 10, false, MutedBrush, margin, lineY + 6, bodyW / 2, TextAlignment.Left, ppd);
        if (!string.IsNullOrWhiteSpace(o.FooterText))
            DrawText(dc, o.FooterText, 10, false, MutedBrush, margin + bodyW / 2, lineY + 6, bodyW / 2, TextAlignment.Right, ppd);
    }

    // ──────────────────────────────────────────────────────────────────────
    // الورق الحراري 80/58 مم: إيصال نصي مختصر
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>يجمع كل نص ظاهر في الشاشة مع موقعه بالنسبة للعنصر الجذري،
    /// ثم يضم النصوص المتقاربة عمودياً في أسطر مرتبة أفقياً.</summary>
    private static List<ReceiptLine> ExtractReceiptLines(FrameworkElement root, string title)
    {
        // Each piece records the centre of a visible, non-empty TextBlock in root coordinates,
        // together with its font size, weight and whether it sits inside a column header.
        var pieces = new List<TextPiece>();
        foreach (var d in EnumerateVisualTree(root))
        {
            if (d is not TextBlock tb || !tb.IsVisible || tb.ActualWidth <= 0 || tb.ActualHeight <= 0)
                continue;
            var text = (tb.Text ?? "").Trim();
            if (text.Length == 0) continue;

            Point p;
            try
            {
                // The centre point is used, so pieces on one row still match when their heights or
                // baselines differ.
                p = tb.TransformToAncestor(root).Transform(new Point(tb.ActualWidth / 2, tb.ActualHeight / 2));
            }
            catch (InvalidOperationException)
            {
                continue; // لا علاقة بصرية بين العنصر والجذر (نادر)
            }

            pieces.Add(new TextPiece
            {
                X = p.X, Y = p.Y, Text = text,
                FontSize = tb.FontSize,
                Bold = tb.FontWeight.ToOpenTypeWeight() >= 600,
                IsHeader = FindAncestor<DataGridColumnHeader>(tb) != null
            });
        }
        // Sorting by Y and then X puts the pieces in reading order before grouping into rows.
        pieces = pieces.OrderBy(t => t.Y).ThenBy(t => t.X).ToList();

        // الصفوف: نضم النصوص القريبة عمودياً إلى سطر منطقي
        var lines = new List<ReceiptLine>();
        var cluster = new List<TextPiece>();
        double groupY = 0;
        foreach (var t in pieces)
        {
            // A piece more than 7 DIPs from the first piece of the current group starts a new
            // line. The distance is measured from the group's start, not from the previous piece.
            // So Y values 100, 104, 106 group together, and 109 starts a new line.
            if (cluster.Count > 0 && Math.Abs(t.Y - groupY) > 7)
            {
                lines.Add(MakeLine(cluster));
                cluster = new List<TextPiece>();
            }
            if (cluster.Count == 0) groupY = t.Y;
            cluster.Add(t);
        }
        // The last open group is emitted after the loop, because only a following piece triggers a
        // flush inside it.
        if (cluster.Count > 0) lines.Add(MakeLine(cluster));

        var titleTrim = (title ?? "").Trim();
        var result = new List<ReceiptLine>();
        bool dropNumberColumn = false;
        foreach (var l in lines)
        {
            // العنوان المعروض أعلى الصفحة مكرر هنا — لا فائدة من طباعته مرتين
            if (l.Cells.Count == 1 && l.Cells[0] == titleTrim) continue;

            // A section is a single-cell, bold, non-header line of size 13 or more. Sections are
            // printed centred with a dotted rule above.
            l.IsSection = !l.IsHeader && l.Cells.Count == 1 && l.Bold && l.FontSize >= 13;
            // عمود الترقيم (#) لا يُطبع في الإيصال الحراري، من رأس الجدول حتى بداية قسم جديد.
            if (l.IsSection) dropNumberColumn = false;
            // Each header decides dropping afresh: a header whose first cell is "#" turns it on,
            // and any other header turns it off.
            if (l.IsHeader) dropNumberColumn = l.Cells.Count > 1 && l.Cells[0] == "#";
            // Single-cell lines are never trimmed, so a lone value is not emptied.
            if (dropNumberColumn && !l.IsSection && l.Cells.Count > 1) l.Cells.RemoveAt(0);
            result.Add(l);
        }
        return result;
    }

    /// <summary>
    /// Cells are ordered by X and the line takes the largest font size. One bold or header piece
    /// makes the whole line bold or a header.
    /// </summary>
    private static ReceiptLine MakeLine(List<TextPiece> cluster)
    {
        var ordered = cluster.OrderBy(t => t.X).ToList();
        return new ReceiptLine
        {
            Cells = ordered.Select(t => t.Text).ToList(),
            Bold = ordered.Any(t => t.Bold),
            IsHeader = ordered.Any(t => t.IsHeader),
            FontSize = ordered.Max(t => t.FontSize)
        };
    }

    /// <summary>يقسم الصف الذي يزيد على أربع خانات إلى أسطر متقاربة الطول،
    /// لا يزيد كل منها على أربع خانات.</summary>
    private static IEnumerable<List<string>> SplitCells(List<string> cells)
    {
        // Up to four cells stay on one line. Otherwise the line count is ceil(n/4) and each line
        // takes ceil(n/lines) cells: 5 cells give 3+2, 6 give 3+3, and 9 give 3+3+3.
        if (cells.Count <= 4) { yield return cells; yield break; }
        int perLine = (int)Math.Ceiling(cells.Count / Math.Ceiling(cells.Count / 4.0));
        for (int i = 0; i < cells.Count; i += perLine)
            yield return cells.Skip(i).Take(perLine).ToList();
    }

    /// <summary>
    /// Text is measured once here. The stored height adds the spacing, and the draw delegate puts
    /// the text at the Y offset chosen during paging.
    /// </summary>
    private static ReceiptItem TextItem(string text, double size, bool bold, Brush brush, TextAlignment align, double left,
        double width, double ppd, double spacing)
    {
        var ft = CreateText(text, size, bold, brush, width, align, ppd);
        return new ReceiptItem { Height = ft.Height + spacing, Draw = (dc, y) => dc.DrawText(ft, new Point(left, y)) };
    }

    /// <summary>
    /// A rule takes 7 DIPs of height and is drawn through its middle, inset by the margin on both
    /// ends.
    /// </summary>
    private static ReceiptItem RuleItem(double margin, double width, bool dotted)
    {
        var pen = dotted ? ThermalDotPen : ThermalSolidPen;
        return new ReceiptItem { Height = 7, Draw = (dc, y) => dc.DrawLine(pen, new Point(margin, y + 3.5), new Point(width - margin, y + 3.5)) };
    }

    /// <summary>صف خانات: عمود لكل خانة، وأول خانة في أقصى اليمين.
    /// في الواجهات ذات الاتجاه من اليسار لليمين يُعكس ترتيب الخانات أولاً.</summary>
    private static ReceiptItem CellsItem(List<string> source, double size, bool bold, Brush brush,
        double left, double inner, double ppd, bool rtl)
    {
        // Only a left-to-right element has its cell order reversed. In both cases the first cell
        // of the list goes to the right edge.
        var cells = rtl ? source : source.AsEnumerable().Reverse().ToList();
        var parts = new List<Tuple<FormattedText, double>>();
        int n = cells.Count;

        if (n == 1)
        {
            // A single cell spans the whole inner width, aligned right for right-to-left content
            // and left otherwise.
            parts.Add(Tuple.Create(CreateText(cells[0], size, bold, brush, inner, rtl ? TextAlignment.Right : TextAlignment.Left, ppd), left));
        }
        else if (n == 2)
        {
            // الخانة الثانية بعرض نصها (حتى 55%) على اليسار، والأولى تأخذ الباقي على اليمين.
            double secondW = Math.Min(CreateText(cells[1], size, bold, brush, 0, TextAlignment.Left, ppd).Width + 2,
                                      inner * 0.55);
            // With an inner width of 260, a second cell 40 wide gets 42, capped at 143. The first
            // cell gets 260 − 42 − 6 = 212, starting at left + 48.
            var second = CreateText(cells[1], size, bold, brush, secondW, TextAlignment.Left, ppd);
            var first = CreateText(cells[0], size, bold, brush, inner - secondW - 6, TextAlignment.Right, ppd);
            parts.Add(Tuple.Create(second, left));
            parts.Add(Tuple.Create(first, left + secondW + 6));
        }
        else
        {
            // أعمدة متساوية العرض من اليمين إلى اليسار
            double colW = inner / n;
            for (int i = 0; i < n; i++)
            {
                double cx = left + inner - (i + 1) * colW;
                var align = i == 0 ? TextAlignment.Right : i == n - 1 ? TextAlignment.Left : TextAlignment.Center;
                parts.Add(Tuple.Create(CreateText(cells[i], size, bold, brush, colW - 3, align, ppd), cx));
            }
        }

        // The row height is the tallest cell plus 4, and the text is drawn 2 below the row top,
        // leaving 2 DIPs above and below.
        double h = parts.Max(p => p.Item1.Height) + 4;
        return new ReceiptItem
        {
            Height = h,
            Draw = (dc, y) => { foreach (var p in parts) dc.DrawText(p.Item1, new Point(p.Item2, y + 2)); }
        };
    }

    private static DocumentPaginator BuildThermalPaginator(FrameworkElement element, ElementPrintOptions options,
        PrintDialog dialog, ElementPrintPaper paper)
    {
        // These fixed widths in DIPs are used whenever the reported printable width is missing or
        // 420 or more.
        double intendedWidth = paper == ElementPrintPaper.Thermal58 ? 182 : 272;
        // a printable area this wide is not a receipt printer; the receipt width is used instead
        double width = dialog.PrintableAreaWidth > 0 && dialog.PrintableAreaWidth < 420
            ? dialog.PrintableAreaWidth : intendedWidth;
        // A printable height of 200 or less is treated as unlimited, so the whole receipt fits on
        // one long page.
        double maxPageH = dialog.PrintableAreaHeight > 200 ? dialog.PrintableAreaHeight : 100000;
        // The inner width leaves 6 DIPs on each side, matching the left offset of 6 passed to
        // every item below.
        double inner = width - 12;
        double ppd = VisualTreeHelper.GetDpi(element).PixelsPerDip;

        bool rtl = element.FlowDirection == FlowDirection.RightToLeft;
        var company = !string.IsNullOrWhiteSpace(options.CompanyName) ? options.CompanyName : DefaultCompanyName;

        // Receipt lines come from the layout after Prepare, so NoPrint and hidden elements are
        // already collapsed and skipped.
        var lines = ExtractReceiptLines(element, options.Title);
        // Returning null makes Print end with false without printing.
        if (lines.Count == 0)
        {
            MessageBox.Show("لا توجد بيانات للطباعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        var items = new List<ReceiptItem>();
        // The header block is built in order: company if set, title, optional subtitle, print
        // time, then a solid rule.
        if (options.ShowHeader)
        {
            if (!string.IsNullOrWhiteSpace(company))
                items.Add(TextItem(company, 14, true, BlackBrush, TextAlignment.Center, 6, inner, ppd, 2));
            items.Add(TextItem(options.Title, 13, true, BlackBrush, TextAlignment.Center, 6, inner, ppd, 2));
            if (!string.IsNullOrWhiteSpace(options.SubTitle))
                items.Add(TextItem(options.SubTitle, 10, false, BlackBrush, TextAlignment.Center, 6, inner, ppd, 2));
            items.Add(TextItem(DateTime.Now.ToString("dd/MM/yyyy  HH:mm", CultureInfo.InvariantCulture), 10, false, BlackBrush, TextAlignment.Center, 6, inner, ppd, 2));
            items.Add(RuleItem(6, width, false));
        }

        foreach (var line in lines)
        {
            // Each split part becomes its own item. For a section, every part gets a dotted rule
            // above it and is joined into one centred text.
            foreach (var part in SplitCells(line.Cells))
            {
                if (line.IsSection)
                {
                    items.Add(RuleItem(6, width, true));
                    items.Add(TextItem(string.Join(" ", part), 12.5, true, BlackBrush, TextAlignment.Center, 6, inner, ppd, 2));
                }
                else
                    items.Add(CellsItem(part, line.IsHeader ? 10.5 : 11.5, line.IsHeader || line.Bold, BlackBrush, 6, inner, ppd, rtl));
            }
            // A solid rule follows a header and a dotted rule follows an ordinary row. Sections
            // get none after them because they already have one above.
            if (line.IsHeader) items.Add(RuleItem(6, width, false));
            else if (!line.IsSection) items.Add(RuleItem(6, width, true));
        }
        // A closing solid rule is always added, so the item list, and therefore the page list, is
        // never empty.
        items.Add(RuleItem(6, width, false));

        if (options.ShowFooter && !string.IsNullOrWhiteSpace(options.FooterText))
            items.Add(TextItem(options.FooterText, 10, false, BlackBrush, TextAlignment.Center, 6, inner, ppd, 2));

        // تعبئة الصفحات بلا ترك فراغ آخر صفحة — السقف العملي هو منطقة الطبع المبلغة
        var pages = new List<DocumentPage>();
        // Each entry pairs an item with its Y offset on the current page.
        var current = new List<Tuple<ReceiptItem, double>>();
        // Layout starts 6 DIPs below the page top, and this resets on each new page.
        double h = 6;
        Action<double> flush = usedHeight =>
        {
            // Each page is cut to the height used plus 30, capped at maxPageH. With unlimited
            // height and 1200 DIPs used, the single page is 1230 high.
            double pageH = Math.Min(maxPageH, usedHeight + 30);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The white fill covers the whole page before items are drawn at their stored
                // offsets.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, pageH));
                foreach (var it in current) it.Item1.Draw(dc, it.Item2);
            }
            pages.Add(new DocumentPage(visual, new Size(width, pageH), new Rect(0, 0, width, pageH), new Rect(0, 0, width, pageH)));
            current = new List<Tuple<ReceiptItem, double>>();
        };

        foreach (var it in items)
        {
            // A new page starts when the next item would pass maxPageH − 30. An item is always
            // placed on an empty page, even if it is taller than that limit.
            if (current.Count > 0 && h + it.Height > maxPageH - 30)
            {
                flush(h);
                h = 6;
            }
            current.Add(Tuple.Create(it, h));
            h += it.Height;
        }
        // The last partly filled page is flushed after the loop.
        if (current.Count > 0) flush(h);

        // The paginator reports the first page's size. Later pages carry their own sizes, and the
        // last may be shorter.
        return new PreparedPaginator(pages, pages[0].Size);
    }

    // ──────────────────────────────────────────────────────────────────────
    // CORE: temporary preparations and restorations
    // ──────────────────────────────────────────────────────────────────────
    private static void Prepare(FrameworkElement root, ElementPrintOptions options,
        List<UIElement> hidden, List<KeyValuePair<FrameworkElement, double>> expanded)
    {
        // The tree is walked from a list taken before anything is collapsed.
        foreach (var d in EnumerateVisualTree(root).ToList())
        {
            // The root itself is never hidden. Only currently Visible elements are collapsed and
            // recorded, so the restore in Print returns exactly these.
            if (d is UIElement ui && d != root && GetNoPrint(d) && ui.Visibility == Visibility.Visible)
            {
                ui.Visibility = Visibility.Collapsed;
                hidden.Add(ui);
            }

            // إظهار الجداول والقوائم كاملةً (لا شريط تمرير) أثناء الطباعة
            if (options.ExpandItemsControls &&
                (d is DataGrid || d is ListBox))
            {
                var fe = (FrameworkElement)d;
                // Only a finite MaxHeight is recorded and lifted, so the grid can grow to show
                // every row. An already infinite one needs no restore.
                if (!double.IsInfinity(fe.MaxHeight))
                {
                    expanded.Add(new KeyValuePair<FrameworkElement, double>(fe, fe.MaxHeight));
                    fe.MaxHeight = double.PositiveInfinity;
                }
            }
        }

        if (options.HideWhilePrinting != null)
        {
            foreach (var ui in options.HideWhilePrinting)
            {
                // Elements already collapsed, including those just hidden through NoPrint, are
                // skipped, so no element is recorded twice.
                if (ui != null && ui.Visibility == Visibility.Visible)
                {
                    ui.Visibility = Visibility.Collapsed;
                    hidden.Add(ui);
                }
            }
        }
        // The layout is updated here so the ActualWidth, ActualHeight and positions read by the
        // paginators reflect the hidden and expanded elements.
        root.UpdateLayout();
    }

    /// <summary>
    /// The walk is depth-first, returning each node before its children, and is lazily recursive
    /// over the visual tree only.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateVisualTree(DependencyObject root)
    {
        yield return root;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
            foreach (var d in EnumerateVisualTree(VisualTreeHelper.GetChild(root, i)))
                yield return d;
    }

    /// <summary>حدود العنصر في إحداثيات أبيه، لضبط Viewbox الفرشاة.</summary>
    private static Rect GetBrushViewbox(FrameworkElement element, double width, double height)
    {
        // An element without a visual parent uses its own size at the origin.
        var parent = VisualTreeHelper.GetParent(element) as Visual;
        if (parent == null) return new Rect(0, 0, width, height);
        try
        {
            return element.TransformToVisual(parent).TransformBounds(new Rect(0, 0, width, height));
        }
        catch (InvalidOperationException)
        {
            // If the transform fails, the element's layout offset within its parent is used
            // instead.
            var offset = VisualTreeHelper.GetOffset(element);
            return new Rect(offset.X, offset.Y, width, height);
        }
    }

    /// <summary>
    /// Only rows that are realised, visible and sized are counted. Each bottom edge is converted to
    /// root coordinates and the list is sorted ascending.
    /// </summary>
    private static List<double> GetRowBottoms(FrameworkElement root)
    {
        var bottoms = new List<double>();
        foreach (var d in EnumerateVisualTree(root))
        {
            if (d is DataGridRow row && row.IsVisible && row.ActualHeight > 0)
            {
                try
                {
                    var p = row.TransformToAncestor(root).Transform(new Point(0, row.ActualHeight));
                    bottoms.Add(p.Y);
                }
                catch (InvalidOperationException) { }
            }
        }
        bottoms.Sort();
        return bottoms;
    }

    /// <summary>
    /// A blank name, an unknown printer or any other failure gives false, so Print falls back to
    /// the dialog or the default queue.
    /// </summary>
    private static bool TryUsePrinter(PrintDialog dialog, string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return false;
        try
        {
            // The queue object assigned to the dialog is kept after the local server object is
            // disposed.
            using var server = new LocalPrintServer();
            dialog.PrintQueue = server.GetPrintQueue(printerName);
            return true;
        }
        catch { return false; }
    }

    private static void TrySetOrientation(PrintDialog dialog, PageOrientation orientation)
    {
        // A ticket that rejects the orientation leaves the page as it was, with no error raised.
        try
        {
            if (dialog.PrintTicket != null)
                dialog.PrintTicket.PageOrientation = orientation;
        }
        catch { }
    }

    // ──────────────────────────────────────────────────────────────────────
    // نص منسّق + فرشاة جامدة
    // ──────────────────────────────────────────────────────────────────────
    private static FormattedText CreateText(string text, double size, bool bold, Brush brush,
        double width, TextAlignment alignment, double ppd)
    {
        // Text always uses Segoe UI, right-to-left flow and a single line, with an ellipsis when
        // it is too wide.
        var face = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        var ft = new FormattedText(text ?? "", CultureInfo.InvariantCulture, FlowDirection.RightToLeft,
            face, size, brush, ppd) { MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = alignment };
        // A width of 0 leaves the text unconstrained. CellsItem relies on this to measure the
        // natural width of a cell.
        if (width > 0) ft.MaxTextWidth = Math.Max(1, width);
        return ft;
    }

    private static double DrawText(DrawingContext dc, string text, double size, bool bold, Brush brush,
        double x, double y, double width, TextAlignment alignment, double ppd)
    {
        // Blank text draws nothing and returns height 0, so callers that stack lines do not move
        // down.
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var ft = CreateText(text, size, bold, brush, width, alignment, ppd);
        dc.DrawText(ft, new Point(x, y));
        return ft.Height;
    }

    /// <summary>
    /// Freezing makes the static brushes and pens unchangeable, so the same instances can be shared
    /// by every print.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    private static Pen FreezePen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// These fields hold one TextBlock's centre in root coordinates plus its display traits, which
    /// are used for grouping and styling.
    /// </summary>
    private sealed class TextPiece
    {
        public double X, Y;
        public double FontSize;
        public string Text;
        public bool Bold;
        public bool IsHeader;
    }

    /// <summary>
    /// The cells are in left-to-right X order. IsSection is set later, during filtering in
    /// ExtractReceiptLines.
    /// </summary>
    private sealed class ReceiptLine
    {
        public double FontSize;
        public bool Bold, IsHeader, IsSection;
        public List<string> Cells = new List<string>();
    }

    /// <summary>
    /// Each item has its height measured up front and a deferred draw action. Paging stacks the
    /// heights and passes each item its Y offset.
    /// </summary>
    private sealed class ReceiptItem
    {
        public double Height;
        public Action<DrawingContext, double> Draw;
    }

    /// <summary>
    /// All pages are built before printing. Setting PageSize only stores the value and rebuilds no
    /// pages.
    /// </summary>
    private sealed class PreparedPaginator : DocumentPaginator
    {
        private readonly List<DocumentPage> _pages;
        private Size _pageSize;

        public PreparedPaginator(List<DocumentPage> pages, Size pageSize)
        {
            _pages = pages;
            _pageSize = pageSize;
        }

        /// <summary>
        /// Page numbers index the list directly, so a number outside 0 to PageCount − 1 throws.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber) => _pages[pageNumber];
        public override bool IsPageCountValid => true;
        public override int PageCount => _pages.Count;
        public override Size PageSize { get => _pageSize; set => _pageSize = value; }
        public override IDocumentPaginatorSource Source => null;
    }
}
