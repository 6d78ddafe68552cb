using System.Windows;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// يضبط مالك النوافذ تلقائيًا: نافذة بلا مالك تأخذ النافذة النشطة الظاهرة مالكًا (فتظهر فوقها)،
/// ونافذة مالكها مخفي أو مغلق تُفك منه حتى لا تختفي معه.
/// </summary>
public static class WindowOwnerGuard
{
    private static bool _registered;

    /// <summary>Registers the class handler once, before any window opens.</summary>
    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Window window || Application.Current == null) return;
            if (window.Owner != null)
            {
                if (!window.Owner.IsVisible) window.Owner = null;
                return;
            }
            if (ReferenceEquals(window, Application.Current.MainWindow)) return;
            var active = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => !ReferenceEquals(w, window) && w.IsVisible && w.IsActive);
            // An owner is never one of the window's own owned windows (that would be a cycle).
            if (active != null && !window.OwnedWindows.OfType<Window>().Contains(active))
                window.Owner = active;
        }
        catch
        {
            // Ownership is a convenience; it must never stop a window from opening.
        }
    }
}
