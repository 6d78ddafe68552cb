using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SyteLix.Wpf.Views.SalesModules;

/// <summary>
/// شاشة العميل (نافذة ثانية للعرض على العميل).
/// تُعرض دائماً كشاشة فقط: لا تحصل على التركيز أبداً (WS_EX_NOACTIVATE)
/// حتى لا تسحب الفأرة أو لوحة المفاتيح من شاشة الكاشير أبداً.
/// </summary>
public partial class CustomerScreenWindow : Window
{
    private readonly DispatcherTimer _clock;

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public CustomerScreenWindow()
    {
        InitializeComponent();

        // The extended style is set in SourceInitialized, the first point where the window handle
        // exists and before the window is shown.
        SourceInitialized += (_, _) => MakeNonActivating();

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => UpdateClock();
        _clock.Start();
        // The clock is filled straight away, so it is not blank during the first second.
        UpdateClock();

        // The timer is stopped when the window closes, so it stops ticking.
        Closed += (_, _) => _clock.Stop();
    }

    private void UpdateClock()
    {
        try { ClockText.Text = DateTime.Now.ToString("hh:mm tt  yyyy/MM/dd"); }
        catch { }
    }

    // إبقاء آخر سطر في مجال الرؤية عند إضافة أصناف
    private void ItemsScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        try
        {
            // The view scrolls to the end only when the content has grown. Scrolling by hand does
            // not change the extent height, so it is left alone.
            if (e.ExtentHeightChange > 0)
                ItemsScroll.ScrollToEnd();
        }
        catch { }
    }

    private void MakeNonActivating()
    {
        try
        {
            var h = new WindowInteropHelper(this).Handle;
            var ex = GetWindowLong(h, GWL_EXSTYLE);
            // The existing extended style bits are kept. NOACTIVATE stops clicks from taking focus
            // away from the cashier, and TOOLWINDOW keeps the window off the taskbar and Alt+Tab.
            SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        }
        catch { }
    }
}
