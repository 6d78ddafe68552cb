using System.Windows;
using SyteLix.Wpf.ViewModel;
using SyteLix.Wpf.Views.SalesModules;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// شاشة العميل على الشاشة الثانية: تُفتح مرة واحدة وتعرض فاتورة البيع الحالية.
/// بدون شاشة ثانية لا تُفتح، حتى لا تغطي شاشة الكاشير.
/// </summary>
public static class CustomerScreenManager
{
    private static CustomerScreenWindow _window;

    public static void Start(NewSalesModuleVM vm, Window owner)
    {
        if (_window != null)
        {
            _window.DataContext = vm;
            return;
        }

        double primaryWidth = SystemParameters.PrimaryScreenWidth;
        double virtualLeft = SystemParameters.VirtualScreenLeft;
        // The desktop spans only the primary monitor: there is no second screen.
        if (SystemParameters.VirtualScreenWidth <= primaryWidth) return;

        // The second monitor lies left of the primary when the desktop starts below 0; the
        // customer screen goes to the side the cashier's window is not on.
        double second = virtualLeft < 0 ? virtualLeft : primaryWidth;
        double ownerCenter = owner == null ? 0 : owner.Left + owner.ActualWidth / 2;
        bool ownerOnPrimary = ownerCenter >= 0 && ownerCenter < primaryWidth;

        _window = new CustomerScreenWindow
        {
            DataContext = vm,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = ownerOnPrimary ? second : 0,
            Top = SystemParameters.VirtualScreenTop,
            Width = 800,
            Height = 600
        };
        _window.Closed += (_, _) => _window = null;
        _window.Show();
        // Maximised after it is shown, so it fills the monitor it was placed on.
        _window.WindowState = WindowState.Maximized;
    }
}
