using SyteLix.WPF.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyteLix.Wpf.Views
{
    /// <summary>
    /// نافذة إدارة الاتصال: نوع قاعدة البيانات ونصّا الاتصال من قسم Database في appsettings.json.
    /// Built in code like LicenseBlockWindow; the reading, testing and saving are in
    /// ConnectionSettings. A saved change is used from the next start, since the open database and
    /// DbContextFactory were read at start-up.
    /// </summary>
    public sealed class ConnectionSettingsWindow : Window
    {
        readonly ComboBox _type = new() { Height = 30, Margin = new Thickness(0, 0, 0, 12), ItemsSource = new[] { "Sqlite", "SqlServer" } };
        /// <summary>
        /// The window is right-to-left, so the connection-string boxes are set back to
        /// left-to-right to keep the strings in their written order.
        /// </summary>
        readonly TextBox _sqlite = new() { Height = 30, Margin = new Thickness(0, 0, 0, 12), FlowDirection = FlowDirection.LeftToRight };
        readonly TextBox _sqlServer = new() { Height = 30, Margin = new Thickness(0, 0, 0, 12), FlowDirection = FlowDirection.LeftToRight };
        readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };

        public ConnectionSettingsWindow()
        {
            Title = "إدارة الاتصال";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = FlowDirection.RightToLeft;

            var (type, sqlite, sqlServer) = ConnectionSettings.Load(ConnectionSettings.FilePath);
            // The saved type is matched to an entry regardless of case. If it matches neither
            // entry, nothing is selected and SelectedType falls back to "Sqlite".
            _type.SelectedItem = Array.Find((string[])_type.ItemsSource, t => t.Equals(type, StringComparison.OrdinalIgnoreCase));
            _sqlite.Text = sqlite;
            _sqlServer.Text = sqlServer;

            var stack = new StackPanel { Margin = new Thickness(24) };
            stack.Children.Add(new TextBlock { Text = "نوع قاعدة البيانات", Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(_type);
            stack.Children.Add(new TextBlock { Text = "اتصال SQLite", Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(_sqlite);
            stack.Children.Add(new TextBlock { Text = "اتصال SQL Server", Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(_sqlServer);
            stack.Children.Add(_message);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var testBtn = new Button { Content = "اختبار الاتصال", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(4, 0, 4, 0) };
            var saveBtn = new Button { Content = "حفظ", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(4, 0, 4, 0) };
            // IsCancel lets Esc close the window without saving.
            var closeBtn = new Button { Content = "إغلاق", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(4, 0, 4, 0), IsCancel = true };
            testBtn.Click += async (_, _) =>
            {
                // The button stays disabled while a test is running, so repeated clicks cannot
                // start overlapping tests.
                testBtn.IsEnabled = false;
                _message.Foreground = Brushes.Gray;
                _message.Text = "جاري الفحص...";
                var (ok, msg) = await ConnectionSettings.TestAsync(SelectedType, _sqlite.Text, _sqlServer.Text);
                _message.Foreground = ok ? Brushes.Green : Brushes.Firebrick;
                _message.Text = msg;
                testBtn.IsEnabled = true;
            };
            saveBtn.Click += (_, _) =>
            {
                try
                {
                    // Both connection strings are written whichever type is selected, so switching
                    // type later keeps the other string.
                    ConnectionSettings.Save(ConnectionSettings.FilePath, SelectedType, _sqlite.Text, _sqlServer.Text);
                    MessageBox.Show(this, "تم حفظ إعدادات الاتصال، وتُستخدم عند التشغيل التالي للبرنامج.", Title,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult closes the window and tells the caller that a save
                    // happened. On failure the window stays open and shows the reason in _message.
                    DialogResult = true;
                }
                catch (Exception ex)
                {
                    _message.Foreground = Brushes.Firebrick;
                    _message.Text = DbCheckService.DescribeException(ex);
                }
            };
            buttons.Children.Add(testBtn);
            buttons.Children.Add(saveBtn);
            buttons.Children.Add(closeBtn);
            stack.Children.Add(buttons);
            Content = stack;
        }

        /// <summary>
        /// With no selection this reads as SQLite, so Test and Save always get a type.
        /// </summary>
        string SelectedType => _type.SelectedItem as string ?? "Sqlite";
    }
}
