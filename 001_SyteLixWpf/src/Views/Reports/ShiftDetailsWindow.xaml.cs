using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyteLix.Wpf.Views.Reports;

/// <summary>
/// Shift-report popup showing the selected shift via the view model it
/// shares with the opener.
/// </summary>
public partial class ShiftDetailsWindow : Window
{
    public ShiftDetailsWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape typed inside a TextBox is left to the text box instead of closing the window.
        if (e.Key == Key.Escape && e.OriginalSource is not TextBox)
            Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
