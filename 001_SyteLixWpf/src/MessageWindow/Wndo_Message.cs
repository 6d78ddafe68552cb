using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static SyteLix.Wpf.Helpers.PH.Enumerations;

namespace SyteLix.Wpf.MessageWindow;

/// <summary>
/// نافذة الرسائل: خطأ / معلومة / تحذير بزر موافق، سؤال بزري نعم ولا (ShowDialog = true عند نعم)،
/// وانتظار (Loading) تنفذ الإجراءات المعطاة وهي تعرض مؤشر التحميل ثم تُغلق.
/// </summary>
public class Wndo_Message : Window
{
    /// <summary>
    /// Must be set before Build, which reads it to choose the title, symbol and buttons.
    /// </summary>
    public MessageType _Type;

    public Wndo_Message(string message, MessageType type)
    {
        _Type = type;
        Build(message);
    }

    public Wndo_Message(Action action) : this(new List<Action> { action }, "جاري التنفيذ...") { }

    public Wndo_Message(Action action, string loadingMessage) : this(new List<Action> { action }, loadingMessage) { }

    public Wndo_Message(List<Action> actions) : this(actions, "جاري التنفيذ...") { }

    private Wndo_Message(List<Action> actions, string loadingMessage)
    {
        // Loading selects the spinner and no buttons in Build.
        _Type = MessageType.Loading;
        Build(loadingMessage);
        // The actions run on the UI thread once the window has drawn its spinner.
        ContentRendered += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                // Actions run in order, and null entries are skipped. The first exception stops
                // the rest.
                foreach (var action in actions) action?.Invoke();
            }
            catch (Exception ex)
            {
                // The error is shown in its own MessageBox, and the window still closes
                // afterwards.
                MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error,
                    MessageBoxResult.OK, MessageBoxOptions.RtlReading);
            }
            finally
            {
                // In finally, so the loading window closes whether the actions succeed or throw.
                Close();
            }
        }));
    }

    private void Build(string message)
    {
        (string title, string symbol, Brush color) = _Type switch
        {
            MessageType.Error => ("خطأ", "✖", Brushes.Firebrick),
            MessageType.Warning => ("تحذير", "⚠", Brushes.DarkOrange),
            MessageType.Question => ("تأكيد", "؟", Brushes.SteelBlue),
            MessageType.Loading => ("يرجى الانتظار", "⏳", Brushes.SteelBlue),
            _ => ("معلومة", "ℹ", Brushes.SeaGreen)
        };
        Title = title;
        FlowDirection = FlowDirection.RightToLeft;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Topmost = true;
        MinWidth = 320;
        MaxWidth = 560;

        var panel = new StackPanel { Margin = new Thickness(20) };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = symbol, FontSize = 26, Foreground = color });
        head.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        });
        panel.Children.Add(head);

        if (_Type == MessageType.Loading)
        {
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 16, 0, 0) });
        }
        else
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
            if (_Type == MessageType.Question)
            {
                var yes = new Button { Content = "نعم", Width = 90, IsDefault = true, Margin = new Thickness(6, 0, 6, 0) };
                // Setting DialogResult closes the window and makes ShowDialog return true. This
                // holds only when the window is shown with ShowDialog.
                yes.Click += (_, _) => DialogResult = true;
                // "No" needs no handler: IsCancel closes the window with a false DialogResult.
                var no = new Button { Content = "لا", Width = 90, IsCancel = true, Margin = new Thickness(6, 0, 6, 0) };
                buttons.Children.Add(yes);
                buttons.Children.Add(no);
            }
            else
            {
                // Both IsDefault and IsCancel are set, so Enter and Esc both dismiss it.
                var ok = new Button { Content = "موافق", Width = 90, IsDefault = true, IsCancel = true };
                ok.Click += (_, _) => Close();
                buttons.Children.Add(ok);
            }
            panel.Children.Add(buttons);
        }
        Content = panel;
    }
}
