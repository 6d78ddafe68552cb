using System.IO;
using System.Text.Json;

namespace SyteLix.Wpf.Services;

/// <summary>
/// إشعارات التحديث بطريقة احترافية: نافذة تنبيه (toast) تظهر بالأسفل لليمين وتختفي تلقائياً،
/// ولا تمنع العمل مطلقاً — لا رسائل بـ «OK» تعترض الدخول أثناء التحديث.
/// الألوان: أخضر نجاح / أزرق معلومات / برتقالي تحذير / أحمر خطأ.
/// </summary>
public static class UpdateNotifier
{
    /// <summary>عرض toast جديد</summary>
    public static void Info(string title, string? detail = null) => Notify(UpdateNoticeKind.Info, title, detail);
    public static void Success(string title, string? detail = null) => Notify(UpdateNoticeKind.Success, title, detail);
    public static void Warning(string title, string? detail = null) => Notify(UpdateNoticeKind.Warning, title, detail);
    public static void Error(string title, string? detail = null) => Notify(UpdateNoticeKind.Error, title, detail);

    /// <summary>
    /// كل خطوات التحديث التي حدثت أثناء الجلسة الحالية (تُسجَّل تلقائياً مع كل إشعار).
    /// يُمسح في البداية، ثم تُحفظ قبل إعادة التشغيل لتظهر بعده ملخصاً.
    /// </summary>
    private static readonly List<UpdateStep> _steps = new();

    /// <summary>بداية جلسة تحديث جديدة: مسح التسلسل السابق.</summary>
    public static void BeginSession() => _steps.Clear();

    /// <summary>عرض إشعار toast احترافي بالألوان، ونظام لا يمنع العمل (لا MessageBox).
    /// يُسجَّل أيضاً في تسلسل الخطوات ليظهر لاحقاً كملخص بعد إعادة التشغيل.</summary>
    public static void Notify(UpdateNoticeKind kind, string title, string? detail = null, bool record = true)
    {
        // Recording happens before the thread check, so the re-posted call passes record: false
        // and each notice lands in the step list only once.
        if (record) _steps.Add(new UpdateStep { Kind = kind, Title = title, Detail = detail });
        // The text log is written before the UI check, so a notice is still logged when there is
        // no WPF application.
        Log(kind, title, detail);
        var app = System.Windows.Application.Current;
        if (app == null) return;
        // Toast windows must be created on the UI thread. Calls from other threads are posted
        // there, and the caller does not wait for the toast.
        if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke(() => Notify(kind, title, detail, record: false)); return; }
        // Any failure while building or showing a toast is swallowed. The step and the log line
        // are already written by then.
        try { ShowToast(kind, title, detail); } catch { /* لا تكسر عمل المستخدم بسبب إشعار */ }
    }

    private const double ToastWidth = 360;
    private const double Gap = 8;
    private static readonly List<System.Windows.Window> _open = new();

    /// <summary>
    /// Each toast is a separate borderless, topmost window that never takes focus. It is added to
    /// the open list, so Reposition can stack it with the others.
    /// </summary>
    private static void ShowToast(UpdateNoticeKind kind, string title, string? detail)
    {
        // ألوان احترافية حسب النوع
        var (icon, color) = kind switch
        {
            UpdateNoticeKind.Success => ("✔", "#16A34A"),
            UpdateNoticeKind.Warning => ("⚠", "#D97706"),
            UpdateNoticeKind.Error => ("✖", "#DC2626"),
            _ => ("ℹ", "#0B3D7A")
        };
        // One brush is shared by the title text and the side bar, so both always show the same
        // kind colour.
        var accent = Brush(color);

        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12, 10, 12, 10) };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = icon + "  " + title,
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 14,
            Foreground = accent,
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        // The detail line is added only when it has visible text. A blank detail gives a
        // title-only card.
        if (!string.IsNullOrWhiteSpace(detail))
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = Brush("#334155"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            });

        var card = new System.Windows.Controls.Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = Brush("#E1E9F3"),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.18 },
            Margin = new System.Windows.Thickness(6)
        };
        // شريط ملوّن جانبي (مع RTL يظهر على اليمين)
        var inner = new System.Windows.Controls.DockPanel { LastChildFill = true };
        inner.Children.Add(new System.Windows.Controls.Border
        {
            Width = 5,
            Background = accent,
            CornerRadius = new System.Windows.CornerRadius(10, 0, 0, 10)
        });
        inner.Children.Add(stack);
        card.Child = inner;
        // Docks the coloured bar, which is the first child, to the Left edge. The window is
        // RightToLeft, so the bar shows on the right side of the card.
        System.Windows.Controls.DockPanel.SetDock(((System.Windows.Controls.DockPanel)card.Child).Children[0], System.Windows.Controls.Dock.Left);

        // Opacity starts at 0 so the fade-in animation below can raise it to 1. ShowActivated
        // false keeps the user's focus where it is.
        var toast = new System.Windows.Window
        {
            Width = ToastWidth,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStyle = System.Windows.WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Content = card,
            Opacity = 0,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "اضغط للإغلاق"
        };
        // A click and the timer can both call CloseToast. The IsLoaded check there stops a second
        // fade from starting on a window that is already closed.
        toast.MouseLeftButtonUp += (_, _) => CloseToast(toast);
        // When a toast closes it is removed from the list and the rest are restacked. This keeps
        // gaps from staying on screen.
        toast.Closed += (_, _) => { _open.Remove(toast); Reposition(); };

        // The toast must be in the list before Reposition runs, so its slot is counted.
        _open.Add(toast);
        toast.Show();
        Reposition();

        // ظهور هادئ
        toast.BeginAnimation(System.Windows.Window.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(200)));

        // اختفاء تلقائي: أخطر = أبقى
        int secs = kind == UpdateNoticeKind.Error ? 12 : kind == UpdateNoticeKind.Warning ? 8 : 5;
        // Auto-close delay depends on the kind: Error 12 s, Warning 8 s, other kinds 5 s.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(secs) };
        // The timer is stopped before closing so that Tick fires only once.
        timer.Tick += (_, _) => { timer.Stop(); CloseToast(toast); };
        timer.Start();
    }

    private static void CloseToast(System.Windows.Window toast)
    {
        if (!toast.IsLoaded) return;
        // The fade starts from the current opacity, not from 1. A toast closed during its fade-in
        // then does not jump.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(toast.Opacity, 0, System.TimeSpan.FromMilliseconds(250));
        // Close is called only after the fade ends. Errors from a window that is already closing
        // are ignored.
        anim.Completed += (_, _) => { try { toast.Close(); } catch { } };
        toast.BeginAnimation(System.Windows.Window.OpacityProperty, anim);
    }

    /// <summary>ترتيب النوافذ بعمود مرتب الأحدث بالأسفل، ملاصقاً لحافة الشاشة اليمنى بالأسفل</summary>
    private static void Reposition()
    {
        // WorkArea leaves out the taskbar, so the toasts sit above it.
        var area = System.Windows.SystemParameters.WorkArea;
        double bottom = area.Bottom - Gap;

        // الأحدث في الأسفل: نرتبها من الأسفل للأعلى
        foreach (var w in _open.AsEnumerable().Reverse())
        {
            // UpdateLayout makes ActualHeight valid for a window that was just shown. If the
            // height is still 0, a guess of 90 is used.
            w.UpdateLayout();
            var h = w.ActualHeight > 0 ? w.ActualHeight : 90;
            w.Left = area.Right - ToastWidth - Gap;
            w.Top = bottom - h;
            // Each toast is placed 2 px above the previous one. For example, with a 90 px toast
            // and a bottom of 1032, the toast gets Top 942 and the next bottom is 940.
            bottom = w.Top - 2;
        }
    }

    // ===================================================================
    // ملخص ما بعد التحديث: يحفظ خطوات الجلسة قبل إعادة التشغيل، وبعده
    // تُعرض رسالة واحدة عند الدخول تلخّص الإصدار وما تم.
    // ===================================================================

    private static string SummaryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteLix", "last_update.json");

    /// <summary>خطوة واحدة من تسلسل التحديث</summary>
    public sealed class UpdateStep
    {
        public string Title { get; set; } = "";
        public string? Detail { get; set; }
        public UpdateNoticeKind Kind { get; set; }
    }

    /// <summary>ملخص التحديث المحفوظ قبل إعادة التشغيل</summary>
    public sealed class UpdateSummary
    {
        /// <summary>إصدار السيرفر الذي تم التحديث إليه</summary>
        public string Version { get; set; } = "";
        public DateTime Date { get; set; }
        public List<UpdateStep> Steps { get; set; } = new();
    }

    /// <summary>يحفظ جميع خطوات جلسة التحديث قبل إعادة التشغيل لتظهر بعده.</summary>
    public static void SaveSummary(string newVersion)
    {
        try
        {
            // Creates the folder under LocalApplicationData if it does not exist yet. An existing
            // folder is fine.
            Directory.CreateDirectory(Path.GetDirectoryName(SummaryPath)!);
            var summary = new UpdateSummary
            {
                Version = newVersion,
                Date = DateTime.Now,
                Steps = _steps.ToList()  // كل إشعار حدث أثناء الجلسة
            };
            // The file is overwritten each time, so only the most recent update summary is kept.
            File.WriteAllText(SummaryPath, JsonSerializer.Serialize(summary));
        }
        catch { }
    }

    /// <summary>عند الدخول: إن وُجد ملخص تحديث حديث (خلال 24 ساعة) يُعرض كرسالة واحدة مرتبة ثم يُحذف</summary>
    public static void ShowSavedSummaryIfAny()
    {
        try
        {
            if (!File.Exists(SummaryPath)) return;
            var json = File.ReadAllText(SummaryPath);
            var s = JsonSerializer.Deserialize<UpdateSummary>(json);
            // The file is deleted before the age check, so even a stale or empty summary is shown
            // at most once.
            File.Delete(SummaryPath);
            // Summaries more than 24 hours old are dropped without being shown.
            if (s == null || (DateTime.Now - s.Date).TotalHours > 24) return;

            // نعرض بنود الجلسة عدا المعلوماتية، إلا ما يبدأ منها بـ «لا يوجد»
            var lines = s.Steps
                .Where(st => st.Kind != UpdateNoticeKind.Info || st.Title.StartsWith("لا يوجد"))
                .Select(st => (st.Kind == UpdateNoticeKind.Success ? "✔ "
                          : st.Kind == UpdateNoticeKind.Warning ? "⚠ "
                          : st.Kind == UpdateNoticeKind.Error ? "✖ " : "• ") + st.Title);
            // record: false keeps the summary itself out of the new session's steps.
            Notify(UpdateNoticeKind.Success, "تم تحديث النظام إلى الإصدار " + s.Version,
                string.Join(Environment.NewLine, lines), record: false);
        }
        catch { }
    }
    // --- سجل نصي لكل إشعار ---
    private static void Log(UpdateNoticeKind kind, string title, string? detail)
    {
        try
        {
            // A single log file in the temp folder, appended to and never rotated by this code.
            var path = Path.Combine(Path.GetTempPath(), "SyteLixUpdate.log");
            File.AppendAllText(path, $"{DateTime.Now} : [{kind}] {title}{(string.IsNullOrWhiteSpace(detail) ? "" : " - " + detail)}{Environment.NewLine}");
        }
        catch { }
    }

    // --- أدوات صغيرة ---
    private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
}
