/*
 * Shows a discount window that opens with the discount box focused and its text selected. A shared
 * handler selects all text in any text box that gets keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyteLix.Wpf.Views.SalesModules
{
    /// <summary>
    /// Interaction logic for DicountWindow.xaml
    /// </summary>
    public partial class DicountWindow : Window
    {
        public DicountWindow()
        {
            InitializeComponent();
        }

        private void DicountWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            DiscTB.Focus();
            DiscTB.SelectAll();
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The pattern check lets one handler serve several text boxes and ignores any other
            // sender.
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }
    }
}
