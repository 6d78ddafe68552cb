/*
 * Shows background sync progress in a small borderless, topmost window at the bottom right of the
 * work area, and mirrors it on the main window's taskbar button. The window and its controls are
 * built lazily and kept in static fields. Show resets it to a moving bar, Update and SetDetail
 * fill in progress, and Complete or ShowReady put it in a final state. Every public method except
 * SetTaskbarDone swallows exceptions, and Update, SetDetail and Complete leave the window alone
 * until Show or ShowReady has created it. Closing the window clears its field, so the next Show
 * builds a new one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace SyteLix.WPF.Services
{
    /// <summary>
    /// نافذة منبثقة صغيرة جداً في زاوية الشاشة تعرض تقدّم المزامنة.
    /// - بدون شريط عنوان، بدون تعطيل الشاشة (ShowActivated = false) — الموظف يقدر يشتغل عادي.
    /// - لو فيه خطأ تبقى ظاهرة — ما تختفي من نفسها لأنها تنبيه لازم ينعاين.
    /// - زر "التفاصيل" يفتح تقرير المزامنة، وزر "إخفاء" يخفيها.
    /// </summary>
    public static class SyncProgressPopup
    {
        /// <summary>
        /// Null until EnsureWindow runs, and null again after the window is closed; the control
        /// fields below keep their old objects until the next rebuild.
        /// </summary>
        private static Window? _window;
        private static TextBlock? _title;
        private static TextBlock? _detail;
        private static TextBlock? _percent;
        private static ProgressBar? _bar;
        private static Border? _frame;
        /// <summary>
        /// Callback for the details button, replaced on each Show so the button calls the latest
        /// one.
        /// </summary>
        private static Action? _onDetails;
        /// <summary>
        /// Created on the first successful Complete and then reused; Show, ShowReady and Hide stop
        /// it so a pending hide cannot close a popup that was shown again.
        /// </summary>
        private static DispatcherTimer? _autoHide;
        /// <summary>
        /// Set when the user presses the hide button and cleared by Show.
        /// </summary>
        private static bool _userHidden;

        /// <summary>
        /// Green marks progress and success, red marks failure, and blue marks the frame while a
        /// sync runs.
        /// </summary>
        private static readonly System.Windows.Media.Brush Green = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
        private static readonly System.Windows.Media.Brush Red = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
        private static readonly System.Windows.Media.Brush Blue = new SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));

        /// <summary>يعرض النافذة بشريط متحرك.
        /// onDetails يفتح تقرير المزامنة.</summary>
        public static void Show(Action onDetails,
            string title = "جاري المزامنة...",
            string detail = "تقدر تكمل شغلك، المزامنة تشتغل بالخلفية")
        {
            try
            {
                _onDetails = onDetails;
                _userHidden = false;
                // Stops a pending auto-hide left by an earlier Complete, which would otherwise
                // hide this new run six seconds later.
                _autoHide?.Stop();
                EnsureWindow();
                _frame!.BorderBrush = Blue;
                _bar!.Foreground = Green;
                _bar.IsIndeterminate = true;            // شريط متحرك لين يصل أول نسبة
                _title!.Text = title;
                _detail!.Text = detail;
                _percent!.Text = "";
                // Placed before Show so the window appears in the corner; SizeChanged places it
                // again once the height settles.
                PlaceNearClock();
                if (!_window!.IsVisible) _window.Show();
                SetTaskbar(TaskbarItemProgressState.Indeterminate, 0);
            }
            catch { /* الواجهة تجميل بس */ }
        }

        /// <summary>تحديث النسبة والحالة — بيانتقل تلقائياً من الوضع المتحرك لأول نسبة</summary>
        public static void Update(int percent, string status)
        {
            try
            {
                // Out-of-range values are clamped, e.g. 130 shows 100% and -5 shows 0%.
                percent = Math.Clamp(percent, 0, 100);
                // Taskbar progress is set even before the window exists, as a fraction, e.g. 45
                // becomes 0.45.
                SetTaskbar(TaskbarItemProgressState.Normal, percent / 100.0);
                if (_window == null) return;
                _bar!.IsIndeterminate = false;
                _bar.Value = percent;
                _percent!.Text = $"{percent}%";
                // A blank status keeps the current title.
                if (!string.IsNullOrWhiteSpace(status)) _title!.Text = status;
            }
            catch { }
        }

        /// <summary>سطر التفاصيل (اسم الجدول الحالي مثلاً) — آمن حتى لو النافذة مخفية</summary>
        public static void SetDetail(string text)
        {
            try
            {
                if (_window == null || string.IsNullOrWhiteSpace(text)) return;
                // Long text is cut to 140 characters plus an ellipsis; blank text keeps the
                // current line.
                _detail!.Text = text.Length > 140 ? text[..140] + "…" : text;
            }
            catch { }
        }

        /// <summary>اكتملت المزامنة — success:true يخبّيها بعد ~6ث ، false تبقى ظاهرة للموظف</summary>
        public static void Complete(bool success, string title, string detail)
        {
            try
            {
                // Success clears the taskbar progress, while failure shows it full in the error
                // state.
                SetTaskbar(success ? TaskbarItemProgressState.None : TaskbarItemProgressState.Error, 1);
                if (_window == null) return;
                _bar!.IsIndeterminate = false;
                _bar.Value = 100;
                _bar.Foreground = success ? Green : Red;
                _frame!.BorderBrush = success ? Green : Red;
                _title!.Text = title;
                // Detail is cut at 200 characters here, longer than the 140-character limit in
                // SetDetail.
                _detail!.Text = string.IsNullOrWhiteSpace(detail) ? "" :
                               detail.Length > 200 ? detail[..200] + "…" : detail;
                _percent!.Text = success ? "✔" : "✖";
                // لو نجحت والنافذة مخفية تبقى مخفية؛ لو فشلت نظهرها حتى لو مخفية من قبل
                if (!success && !_window.IsVisible)
                {
                    PlaceNearClock();
                    _window.Show();
                }
                if (success)
                {
                    // Six seconds after a success, AutoHide_Tick hides the window.
                    _autoHide ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                    // Removing the handler before adding it keeps exactly one subscription when
                    // Complete runs several times on the same timer.
                    _autoHide.Tick -= AutoHide_Tick;
                    _autoHide.Tick += AutoHide_Tick;
                    _autoHide.Start();
                }
            }
            catch { }
        }

        /// <summary>يعرض حالة جاهزة مكتملة بدون إخفاء تلقائي</summary>
        public static void ShowReady(string title, string detail)
        {
            try
            {
                // The paused taskbar state at full value marks a finished state that stays on
                // screen, and the auto-hide timer is stopped for it.
                SetTaskbar(TaskbarItemProgressState.Paused, 1);
                EnsureWindow();
                _autoHide?.Stop();
                _bar!.IsIndeterminate = false;
                _bar.Value = 100;
                _bar.Foreground = Green;
                _frame!.BorderBrush = Green;
                _title!.Text = title;
                _detail!.Text = detail;
                _percent!.Text = "✔";
                if (!_window!.IsVisible)
                {
                    PlaceNearClock();
                    _window.Show();
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets the taskbar button to no progress for either outcome.
        /// </summary>
        public static void SetTaskbarDone(bool success)
        {
            SetTaskbar(TaskbarItemProgressState.None, 0);
        }

        /// <summary>
        /// Hides without closing, so the next Show reuses the built window and its controls.
        /// </summary>
        public static void Hide()
        {
            try
            {
                _autoHide?.Stop();
                _window?.Hide();
            }
            catch { }
        }


        /// <summary>
        /// The timer fires once: it stops itself before hiding the window.
        /// </summary>
        private static void AutoHide_Tick(object? sender, EventArgs e)
        {
            _autoHide?.Stop();
            _window?.Hide();
        }

        private static void SetTaskbar(TaskbarItemProgressState state, double value)
        {
            try
            {
                var main = System.Windows.Application.Current?.MainWindow;
                // Skips when there is no main window, or when the popup itself has become the main
                // window, so the popup's own taskbar state is never set.
                if (main == null || main == _window) return;   // ما في نافذة رئيسية حقيقية — نطلع
                // TaskbarItemInfo is created on first use.
                main.TaskbarItemInfo ??= new TaskbarItemInfo();
                main.TaskbarItemInfo.ProgressState = state;
                main.TaskbarItemInfo.ProgressValue = Math.Clamp(value, 0, 1);
            }
            catch { }
        }

        /// <summary>أسفل يمين منطقة العمل (فوق شريط المهام)</summary>
        private static void PlaceNearClock()
        {
            if (_window == null) return;
            var area = SystemParameters.WorkArea;
            // UpdateLayout measures the window so ActualWidth and ActualHeight are current; before
            // the first show they can be zero, hence the fallbacks to Width and 120.
            _window.UpdateLayout();
            var w = _window.ActualWidth > 0 ? _window.ActualWidth : _window.Width;
            var h = _window.ActualHeight > 0 ? _window.ActualHeight : 120;
            // Places the window 12 units from the right and bottom edges, e.g. a work-area right
            // edge of 1920 and a width of 340 give Left 1568.
            _window.Left = area.Right - w - 12;
            _window.Top = area.Bottom - h - 12;
        }

        private static void EnsureWindow()
        {
            // Built once; a later call rebuilds only after Closed has cleared the field.
            if (_window != null) return;
            _title = new TextBlock { FontSize = 14, FontWeight = System.Windows.FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
            _percent = new TextBlock { FontSize = 14, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };

            _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new System.Windows.Thickness(0, 8, 0, 6), Foreground = Green };

            _detail = new TextBlock { FontSize = 12, Foreground = System.Windows.Media.Brushes.DimGray, TextWrapping = System.Windows.TextWrapping.Wrap, MaxHeight = 48 };

            var btnDetails = new Button { Content = "التفاصيل", Padding = new System.Windows.Thickness(12, 3, 12, 3), Margin = new System.Windows.Thickness(0, 0, 6, 0), Focusable = false };
            // Reads the field at click time, so it uses whatever callback the last Show set.
            btnDetails.Click += (_, _) => { _onDetails?.Invoke(); };

            var btnHide = new Button { Content = "إخفاء", Padding = new System.Windows.Thickness(12, 3, 12, 3), Focusable = false };
            // Records that the user hid the popup, then hides it the same way Hide does.
            btnHide.Click += (_, _) => {
                _userHidden = true;
                Hide();
            };

            // الترتيب RTL: النسبة يمين والعنوان يسار
            var titleRow = new DockPanel(); DockPanel.SetDock(_percent, Dock.Left); titleRow.Children.Add(_percent); titleRow.Children.Add(_title);
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            buttons.Children.Add(btnDetails);
            buttons.Children.Add(btnHide);

            var content = new StackPanel();
            content.Children.Add(titleRow);
            content.Children.Add(_bar);
            content.Children.Add(_detail);
            content.Children.Add(buttons);

            _frame = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Blue,
                BorderThickness = new System.Windows.Thickness(0, 4, 0, 0),
                Padding = new System.Windows.Thickness(14, 10, 14, 12),
                Child = content
            };

            // SizeToContent makes the height follow the content while the width stays 340, and
            // RightToLeft flips the layout so the percent docked left appears on the right.
            _window = new Window
            {
                Title = "SyteLix - المزامنة",
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,                 // ما يطلع قدام وما يغصب التركيز للموظف
                Topmost = true,
                Focusable = false,
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new System.Windows.Thickness(1),
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = _frame
            };
            // Re-anchors the bottom edge when the height changes, e.g. when the detail text wraps
            // to another line.
            _window.SizeChanged += (_, _) => PlaceNearClock();
            // Lets EnsureWindow rebuild after the window is closed, since a closed WPF window
            // cannot be shown again.
            _window.Closed += (_, _) => _window = null;
        }
    }
}
