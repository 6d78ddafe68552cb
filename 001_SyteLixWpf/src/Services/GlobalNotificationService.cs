using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Media;

namespace SyteLix.Wpf.Services;

/// <summary>
/// يعرض على مستوى البرنامج كله رسائل الـ ViewModels المرسلة بالـ Messenger:
/// ShowMessage، ShowMessageWarning، ShowMessageSuccess، ShowMessageError.
/// </summary>
public static class GlobalNotificationService
{
    private static readonly object Recipient = new();
    private static bool _initialized;

    /// <summary>Registers the handlers once; later calls do nothing.</summary>
    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        Register("ShowMessage", "رسالة", MessageBoxImage.Information);
        Register("ShowMessageWarning", "تنبيه", MessageBoxImage.Warning);
        Register("ShowMessageSuccess", "تم", MessageBoxImage.Information);
        Register("ShowMessageError", "خطأ", MessageBoxImage.Error);
    }

    private static void Register(string token, string title, MessageBoxImage icon)
    {
        // keepTargetAlive: the handler is a closure that nothing else holds.
        Messenger.Default.Register<string>(Recipient, token, msg => Show(token, msg, title, icon), keepTargetAlive: true);
    }

    private static void Show(string token, string msg, string title, MessageBoxImage icon)
    {
        var app = Application.Current;
        if (app == null || string.IsNullOrWhiteSpace(msg)) return;
        // Messages may come from background work: the box is shown on the UI thread.
        app.Dispatcher.Invoke(() =>
        {
            if (token != "ShowMessageError" && SettingsViewIsOpen(app)) return;
            var owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                        ?? (app.MainWindow?.IsVisible == true ? app.MainWindow : null);
            if (owner != null)
                MessageBox.Show(owner, msg, title, MessageBoxButton.OK, icon, MessageBoxResult.OK, MessageBoxOptions.RtlReading);
            else
                MessageBox.Show(msg, title, MessageBoxButton.OK, icon, MessageBoxResult.OK, MessageBoxOptions.RtlReading);
        });
    }

    /// <summary>
    /// SettingsView shows ShowMessage, ShowMessageWarning and ShowMessageSuccess itself while it is
    /// loaded, so they are not shown a second time here.
    /// </summary>
    private static bool SettingsViewIsOpen(Application app) =>
        app.Windows.OfType<Window>().Where(w => w.IsVisible).Any(w => ContainsSettingsView(w));

    private static bool ContainsSettingsView(DependencyObject node)
    {
        if (node is FrameworkElement { IsLoaded: true } fe && fe.GetType().FullName == "SyteLix.Wpf.Views.Setting.SettingsView")
            return true;
        int count = node is Visual ? VisualTreeHelper.GetChildrenCount(node) : 0;
        for (int i = 0; i < count; i++)
            if (ContainsSettingsView(VisualTreeHelper.GetChild(node, i))) return true;
        return false;
    }
}
