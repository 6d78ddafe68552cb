/*
 * Shows a DevExpress report as a scrollable stack of page images in a right-to-left window, with
 * zoom, print, PDF archive, save-as and open-archive-folder actions. Pages are rasterized once,
 * after Loaded: each page is exported to an in-memory image at 150 dpi and then sized back to
 * 96-dpi units, so at 100% zoom a page shows at its physical size. Zoom is one ScaleTransform used
 * as the pages panel's LayoutTransform, and the header buttons, Ctrl+wheel and Ctrl+plus/minus all
 * go through ChangeZoom. Archiving is left to the caller's function. Its returned path is cached
 * in _archivedPath, so printing and the archive button share one result, and the folder button
 * opens that path's directory or falls back to the archive root.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using Microsoft.Win32;

namespace SyteLix.Wpf.Views.SalesModules;

/// <summary>
/// نافذة معاينة A4 احترافية:
/// - معاينة كل الصفحات رسمياً (بحجم حقيقي 210×297 مم)
/// - تكبير/تصغير (زر و Ctrl+عجلة الماوس)
/// - طباعة (Ctrl+P) من نافذة الطابعات
/// - إغلاق (Esc)
/// - أرشفة تلقائية: عند الطباعة تحفظ الفاتورة PDF
/// </summary>
public class A4BillPreviewWindow : Window
{
    /// <summary>
    /// Shared brushes for the header buttons. MakeButton compares against Soft by reference to
    /// decide whether to draw an outline, so buttons must get this same instance and not an equal
    /// new brush.
    /// </summary>
    private static readonly Brush Navy =
        new SolidColorBrush(Color.FromRgb(0x0B, 0x3D, 0x7A));
    private static readonly Brush Teal =
        new SolidColorBrush(Color.FromRgb(0x1F, 0xB6, 0xA0));
    private static readonly Brush Soft =
        new SolidColorBrush(Color.FromRgb(0xEA, 0xF3, 0xFF));

    // دقة معاينة أعلى = صفحة أوضح عند التكبير
    private const double RenderDpi = 150;

    private readonly XtraReport _report;
    /// <summary>
    /// Called by ArchiveNow only while no path is cached. A null return means nothing was archived,
    /// and the next print or button press tries again.
    /// </summary>
    private readonly Func<string?> _archiveAction;   // يُرجع مسار الملف المؤرشف
    /// <summary>
    /// Folder that OpenArchiveFolder opens before anything has been archived from this window.
    /// </summary>
    private readonly string _archiveRoot;
    /// <summary>
    /// Once set, OpenArchiveFolder opens this file's directory instead of _archiveRoot.
    /// </summary>
    private string? _archivedPath;                   // تجنّب الأرشفة المكررة

    /// <summary>
    /// Overrides the window's right-to-left flow for the page area. It holds one bordered image per
    /// report page, stacked top to bottom.
    /// </summary>
    private readonly StackPanel _pagesPanel;
    /// <summary>
    /// One transform for both axes. ChangeZoom always sets ScaleX and ScaleY together, so
    /// UpdateZoomText reads only ScaleX.
    /// </summary>
    private readonly ScaleTransform _zoom;
    private readonly TextBlock _zoomText;
    private readonly TextBlock _statusText;

    public A4BillPreviewWindow(XtraReport report, string title,
        Func<string?> archiveAction, string archiveRoot)
    {
        _report = report;
        _archiveAction = archiveAction;
        _archiveRoot = archiveRoot;

        Title = title;
        Width = 950; Height = 850;
        MinWidth = 600; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("Segoe UI");
        Background = new SolidColorBrush(Color.FromRgb(0xE9, 0xEE, 0xF5));

        _pagesPanel = new StackPanel { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 16, 0, 16) };
        _zoom = new ScaleTransform(1, 1);
        _zoomText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), MinWidth = 44, TextAlignment = System.Windows.TextAlignment.Center, FontWeight = FontWeights.SemiBold };
        _statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)), FontSize = 12 };

        // BuildLayout places _zoomText and _statusText in the tree, so both must already be
        // created here.
        Content = BuildLayout();
        // A LayoutTransform rather than a RenderTransform, so the ScrollViewer measures the scaled
        // size and its scroll bars grow and shrink with the zoom.
        _pagesPanel.LayoutTransform = _zoom;

        UpdateZoomText();
        // Pages are rendered once, after the window loads. Zooming later only scales these images
        // and does not re-export.
        Loaded += (_, _) => RenderPages();
        // The tunneling Preview event reaches the window before focused children such as the
        // buttons, so the shortcuts work wherever focus is.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    // ---------------------- بناء الواجهة ----------------------

    private UIElement BuildLayout()
    {
        var root = new DockPanel();

        // الشريط العلوي
        var header = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0xE9, 0xF3)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 8, 10, 8)
        };
        DockPanel.SetDock(header, Dock.Top);
        // With LastChildFill off, the last group docks to its side instead of stretching across
        // the middle.
        var headerGrid = new DockPanel { LastChildFill = false };

        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal };
        rightButtons.Children.Add(MakeButton("🖨  طباعة  (Ctrl+P)", Navy, Brushes.White, (_, _) => PrintReport(), 150));
        rightButtons.Children.Add(MakeButton("🗄  أرشفة PDF", Teal, Brushes.White, (_, _) => ArchiveNow(true), 110));
        rightButtons.Children.Add(MakeButton("💾  حفظ باسم...", Soft, Navy, (_, _) => SaveAs(), 110));
        rightButtons.Children.Add(MakeButton("📂  مجلد الأرشيف", Soft, Navy, (_, _) => OpenArchiveFolder(), 110));
        // Because the window flows right-to-left, Dock.Left puts this group on the visual right,
        // and Dock.Right below lands on the visual left.
        DockPanel.SetDock(rightButtons, Dock.Left);
        headerGrid.Children.Add(rightButtons);

        var leftButtons = new StackPanel { Orientation = Orientation.Horizontal };
        leftButtons.Children.Add(MakeButton("－", Soft, Navy, (_, _) => ChangeZoom(-0.1), 38));
        leftButtons.Children.Add(_zoomText);
        leftButtons.Children.Add(MakeButton("＋", Soft, Navy, (_, _) => ChangeZoom(0.1), 38));
        leftButtons.Children.Add(MakeButton("إغلاق", Brushes.White, new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)), (_, _) => Close(), 80));
        DockPanel.SetDock(leftButtons, Dock.Right);
        headerGrid.Children.Add(leftButtons);

        header.Child = headerGrid;
        root.Children.Add(header);

        // شريط الحالة
        var status = new Border { Background = Brushes.White, Padding = new Thickness(12, 4, 12, 4) };
        status.Child = _statusText;
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        // منطقة الصفحات مع تكبير بـ Ctrl+عجلة
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _pagesPanel
        };
        // The Preview handler runs before the ScrollViewer scrolls. Marking the event handled
        // while Ctrl alone is held stops the same notch from also scrolling; with Ctrl+Shift the
        // wheel scrolls normally.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Only the sign of Delta counts, so a full notch and a small high-resolution step
                // both change zoom by 10 points.
                ChangeZoom(e.Delta > 0 ? 0.1 : -0.1);
                e.Handled = true;
            }
        };
        root.Children.Add(scroll);

        return root;
    }

    /// <summary>
    /// The template is just a rounded Border around a centered ContentPresenter, with background,
    /// border and padding template-bound from the button. It has no triggers, so there is no
    /// separate hover or pressed look.
    /// </summary>
    private static Button MakeButton(string text, Brush bg, Brush fg, RoutedEventHandler onClick, double minWidth = 110)
    {
        // قالب مخصّص بزوايا مستديرة
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;

        var button = new Button
        {
            Content = text,
            Background = bg,
            Foreground = fg,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xAF, 0xC8, 0xEE)),
            BorderThickness = new Thickness(bg == Brushes.White || bg == Soft ? 1 : 0),
            Padding = new Thickness(12, 0, 12, 0),
            Height = 36, MinWidth = minWidth, Margin = new Thickness(3, 0, 3, 0),
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = template
        };
        button.Click += onClick;
        return button;
    }

    // ---------------------- عرض الصفحات ----------------------

    private void RenderPages()
    {
        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            // Clearing first keeps a repeated call from adding the pages twice.
            _pagesPanel.Children.Clear();

            // A count of zero leaves the panel empty and the status showing 0.
            var pageCount = _report.Pages.Count;
            for (var i = 0; i < pageCount; i++)
            {
                using var stream = new System.IO.MemoryStream();
                // Each pass exports a single page. PageRange is 1-based, so i = 0 exports "1", and
                // the stream ends up with one image for that page.
                _report.ExportToImage(stream, new ImageExportOptions
                {
                    ExportMode = ImageExportMode.SingleFilePageByPage,
                    PageRange = (i + 1).ToString(),
                    Resolution = (int)RenderDpi
                });
                // The export leaves the stream positioned at its end, so it must be rewound before
                // the bitmap reads it.
                stream.Position = 0;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit. The bitmap then no longer needs
                // the stream that the using declaration disposes at the end of this pass.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and lets WPF share it without tracking
                // changes.
                bmp.Freeze();

                var image = new Image
                {
                    Source = bmp,
                    // نعرض بالحجم الفعلي على شاشة 96 dpi
                    Width = bmp.PixelWidth * 96.0 / RenderDpi,
                    Height = bmp.PixelHeight * 96.0 / RenderDpi,
                    Stretch = Stretch.Fill
                };
                // High-quality scaling keeps text legible when the 150-dpi bitmap is drawn
                // smaller, and also when zoomed.
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

                var pageBorder = new Border
                {
                    Child = image,
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 18),
                    Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 }
                };
                _pagesPanel.Children.Add(pageBorder);
            }

            // This status is set only when every page rendered.
            _statusText.Text = $"عدد الصفحات: {pageCount}";
        }
        catch (Exception ex)
        {
            // Any failure stops the loop. Pages added before it stay visible, and the status text
            // is left unchanged.
            MessageBox.Show(this, "تعذّر عرض المعاينة:\n" + ex.Message,
                "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Null restores the cursor inherited from the window's defaults.
            Cursor = null;
        }
    }

    private void ChangeZoom(double delta)
    {
        // Rounding stops floating-point drift, so 1.0 + 0.1 + 0.1 stays 1.2. The clamp keeps the
        // zoom between 50% and 250%, so pressing + at 2.5 leaves it at 2.5.
        var v = Math.Round(_zoom.ScaleX + delta, 2);
        v = Math.Clamp(v, 0.5, 2.5);
        _zoom.ScaleX = _zoom.ScaleY = v;
        UpdateZoomText();
    }

    /// <summary>
    /// Rounds to whole percent, so a scale of 1.2 shows as "120%".
    /// </summary>
    private void UpdateZoomText() => _zoomText.Text = $"{_zoom.ScaleX * 100:0}%";

    // ---------------------- طباعة / أرشفة / حفظ ----------------------

    private void PrintReport()
    {
        try
        {
            var dialog = new PrintDialog();
            // Cancelling leaves the window open, with nothing printed or archived.
            if (dialog.ShowDialog() != true) return;

            _report.PrinterName = dialog.PrintQueue.FullName;
            // Copies are made by calling Print once per copy. A missing ticket or copy count
            // counts as 1, and Max turns a zero into one copy.
            var copies = Math.Max(1, dialog.PrintTicket?.CopyCount ?? 1);
            for (var i = 0; i < copies; i++)
                _report.Print();

            // Archiving runs only after every copy was sent. If Print throws, the catch shows the
            // error, skips archiving and keeps the window open.
            ArchiveNow(showMessage: false); // الأرشفة تلقائية عند الطباعة
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "خطأ الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ArchiveNow(bool showMessage)
    {
        // Calls _archiveAction only while no path is cached, so later presses and prints reuse the
        // first archived file.
        _archivedPath ??= _archiveAction();
        // A null path returns silently: no status update and no message, even when showMessage is
        // true.
        if (_archivedPath == null) return;
        _statusText.Text = "مؤرشفة: " + _archivedPath;
        if (showMessage)
            MessageBox.Show(this, "تم أرشفة الفاتورة:\n" + _archivedPath, "أرشفة",
                MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void SaveAs()
    {
        var dialog = new SaveFileDialog
        {
            Title = "حفظ الفاتورة PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Title + ".pdf"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Writes the whole report to the chosen file. This is separate from archiving and does
            // not set _archivedPath.
            _report.ExportToPdf(dialog.FileName);
            _statusText.Text = "تم الحفظ: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "خطأ الحفظ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenArchiveFolder()
    {
        try
        {
            var folder = _archivedPath != null
                ? System.IO.Path.GetDirectoryName(_archivedPath)!
                : _archiveRoot;
            // Makes sure the folder exists so Explorer has something to open; it does nothing if
            // the folder is already there.
            System.IO.Directory.CreateDirectory(folder);
            // The path is wrapped in quotes so Explorer receives folders with spaces as one
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The modifiers must be exactly Ctrl, so Ctrl+Shift+P does not print.
        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
        {
            PrintReport();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && (e.Key == Key.OemPlus || e.Key == Key.Add))
        {
            ChangeZoom(0.1);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && (e.Key == Key.OemMinus || e.Key == Key.Subtract))
        {
            ChangeZoom(-0.1);
            e.Handled = true;
        }
    }
}
