/*
 * Hosts the ZATCA module screen. The constructor opens one database context, builds the view model
 * over a repository and service that share it, and binds it to MainGrd. On load it subscribes to
 * string messages with the token ShowZatcaJson, then loads data. On unload it unsubscribes and
 * disposes the context. Each such message reaches ShowJsonWindow, which opens a modal read-only
 * popup with a copy button.
 */
using GalaSoft.MvvmLight.Messaging;
using Ninject;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Services;
using SyteLix.Wpf.ViewModel;
using SyteLix.Wpf.Base;
using SyteLix.WPF.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyteLix.Wpf.Views.ZatcaModules
{
    public partial class ZatcaView : ModuleViewBase
    {
        private readonly ZatcaModuleVM _vm;
        /// <summary>
        /// Kept only as IDisposable so Unloaded can dispose it; the repository inside _vm uses this
        /// same context.
        /// </summary>
        private readonly IDisposable _context;

        public ZatcaView()
        {
            InitializeComponent();

            var context = DbContextFactory.CreateContext();
            _context = context;
            _vm = new ZatcaModuleVM(new ZatcaRepository(context), new ZatcaService());

            MainGrd.DataContext = _vm;
        }

        private async void ZatcaView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // سماع أمر عرض الجيسون من الـ VM
            Messenger.Default.Register<string>(this, "ShowZatcaJson", ShowJsonWindow);
            // Registration happens before the await, so a message sent while data loads still
            // reaches the popup handler.
            await _vm.LoadDataAsync();
        }

        private void ZatcaView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unregistering with the same token stops the static Messenger from calling back into
            // this view after it leaves the tree.
            Messenger.Default.Unregister<string>(this, "ShowZatcaJson");
            _context.Dispose();
        }

        // ─── تغيير الـ checkbox من داخل الصف ──────────────────
        private void RowCheckBox_Click(object sender, RoutedEventArgs e) => _vm.OnSelectionChanged();

        // ─── فتح الجيسون عند دبل كليك على الخلية ──────────────
        private void gv_Bills_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var el = e.OriginalSource as FrameworkElement;
            // Only clicks whose source element is bound to a ZatcaBillDto, such as cells in a bill
            // row, run ShowJsonCommand; clicks on elements with any other DataContext are ignored.
            if (el?.DataContext is Data.Dto.ZatcaBillDto) _vm.ShowJsonCommand.Execute(null);
        }

        // ─── popup الجيسون ────────────────────────────────────
        private void ShowJsonWindow(string json)
        {
            var tb = new TextBox
            {
                Text = json,
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
                Height = double.NaN,
                VerticalContentAlignment = VerticalAlignment.Top,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Thickness(8)
            };

            var btnCopy = new Button
            {
                Content = "نسخ",
                Width = 100,
                Height = 34,
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 61, 122)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0)
            };
            btnCopy.Click += (_, _) => Clipboard.SetText(json);

            var dock = new DockPanel();
            // The button is docked to the bottom and added first so the TextBox, added last, fills
            // the remaining space.
            DockPanel.SetDock(btnCopy, Dock.Bottom);
            dock.Children.Add(btnCopy);
            dock.Children.Add(tb);

            var win = new Window
            {
                Title = "البيانات المرسلة للزكاة",
                Width = 760,
                Height = 600,
                Content = dock,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // ShowDialog blocks until the popup closes; Owner lets CenterOwner place it over the
            // host window.
            win.ShowDialog();
        }
    }
}
