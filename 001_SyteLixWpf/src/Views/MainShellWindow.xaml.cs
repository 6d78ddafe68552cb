/*
 * Hosts the main shell that the user lands on after login. It hides module buttons and sets
 * app-wide permission flags from the current user's permission keys. It opens each module in its
 * own top-level window, at most one per key. It fills a quick-stats dashboard from the database
 * and runs the update check, restarting the program elevated when needed. Closing, logout and the
 * elevated restart all pass through CanExitAsync, and _exitApproved lets the final Shutdown get
 * past the OnClosing guard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SyteLix.Data.Repositories;
using SyteLix.WPF.Views;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Services;
using SyteLix.Wpf.Views.BuyBill;
using SyteLix.Wpf.Views.Common;
using SyteLix.Wpf.Views.Reports;
using SyteLix.Wpf.Views.SalesModules;
using SyteLix.Wpf.Views.Setting;
using SyteLix.Wpf.Views.Stock;
using SyteLix.Wpf.Views.Return;

namespace SyteLix.Wpf.Views
{
    public partial class MainShellWindow : Window
    {
        /// <summary>
        /// Injected sales view; the Sales module reuses this same instance each time it opens,
        /// unless the restaurant bill type is configured.
        /// </summary>
        private readonly SalesModules.NewSalesView _salesView;
        private readonly Views.Stock.ItemsView _itemsView;
        /// <summary>
        /// Optional injected sync window; when null, btnSync_Click creates a fresh SyncWindow.
        /// </summary>
        private readonly SyncWindow? _syncWindow;
        private readonly IPermissionRepository _permissionRepository;
        /// <summary>
        /// Set only by SetQuickStatsVisible; the messenger handler and module-window Closed
        /// handlers reload the dashboard only while it is true.
        /// </summary>
        private bool _canSeeQuickStats;


        /// <summary>
        /// Set just before a deliberate Shutdown so OnClosing skips the unsaved-bill check it would
        /// otherwise repeat.
        /// </summary>
        private bool _exitApproved;
        /// <summary>
        /// Open module windows keyed by module name; each entry is removed in the window's Closed
        /// handler, so a key here always means a live window.
        /// </summary>
        private readonly Dictionary<string, Window> _moduleWindows = new();
        public MainShellWindow(NewSalesView salesView, ItemsView itemsView, IPermissionRepository permissionRepository, SyncWindow? syncWindow = null)
        {
            InitializeComponent();
            _salesView = salesView;
            _itemsView = itemsView;
            _syncWindow = syncWindow;
            _permissionRepository = permissionRepository;
            // Any sender can broadcast the "RefreshDashboard" token to reload the stats, but the
            // reload is skipped for users who may not see them.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<string>(this, "RefreshDashboard", async (_) =>
            {
                if (_canSeeQuickStats)
                    await LoadDashboardAsync();
            });
            GlobalNotificationService.Initialize();
        }
        /// <summary>
        /// الإصدار الحالي المثبت على الجهاز - يظهر في العنوان وأسفل الشاشة.
        /// </summary>
        private void ShowVersion()
        {
            try
            {
                // If reading or formatting the installed version throws, the catch shows only the
                // product name and a bare label.
                var v = UpdateCheckService.GetCurrentInstalledVersion().ToString(3); // e.g. 1.0.4
                Title = $"SyteLix - الإصدار {v}";
                txtVersion.Text = $"الإصدار {v}";
            }
            catch
            {
                Title = "SyteLix";
                txtVersion.Text = "الإصدار";
            }
        }

        #region التحديثات الأوتوماتيك

        /// <summary>زر الترس (⚙)</summary>
        private async void btnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            await CheckForUpdatesAsync();
        }

        /// <summary>فحص التحديث الأوتوماتيك، ويطلب ترقية الصلاحيات قبل استبدال ملفات التشغيل.</summary>
        private async Task CheckForUpdatesAsync()
        {
            // Replacing program files needs elevation, so a non-admin session offers to restart
            // elevated instead of checking now.
            if (!AdminHelper.IsRunningAsAdmin())
            {
                var result = System.Windows.MessageBox.Show(this,
                    "تحديث النظام يحتاج تشغيل البرنامج كمسؤول " +
                    "(Administrator)، حتى يستطيع تحديث الملفات وقاعدة البيانات.\n\n" +
                    "هل تريد إعادة تشغيل النظام كمسؤول الآن؟\n\n" +
                    "سيُغلق النظام ويُفتح من جديد، وبعد تسجيل الدخول يبدأ فحص التحديث تلقائيًا.",
                    "صلاحيات المسؤول مطلوبة", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes) return;

                // A restart closes this session, so an unsaved bill must be approved for
                // cancellation first.
                if (!await CanExitAsync()) return;

                // Set before the restart so the Shutdown call is not blocked by OnClosing; it is
                // reset below if the elevated launch does not go ahead.
                _exitApproved = true;
                // The "--check-update" argument lets the new elevated process run the check on its
                // own after login (see Window_Loaded).
                if (AdminHelper.RestartAsAdmin("--check-update"))
                    System.Windows.Application.Current.Shutdown();
                else
                {
                    _exitApproved = false;
                    System.Windows.MessageBox.Show(this,
                        "لم تتم الموافقة على تشغيل النظام كمسؤول، لذلك لن يتم التحديث.",
                        "تم الإلغاء", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            // The button is disabled while checking to stop overlapping checks; the finally block
            // re-enables it on every path, including the early returns.
            btnCheckUpdate.IsEnabled = false;
            try
            {
                // عنوان الباك أند: الرابط الكامل API لفحص النسخ (Setting:UpdateUrl)
                var updateService = new UpdateCheckService(AppConfig.UpdateUrl);

                var info = await updateService.CheckForUpdateAsync();
                // A null result from the service means no newer version is available.
                if (info == null)
                {
                    System.Windows.MessageBox.Show(this, "النظام محدّث لآخر إصدار بالفعل ✓",
                        "لا يوجد تحديث", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                bool useSqlServer = SyteLix.WPF.App.IsSqlServer;
                var connectionString = SyteLix.WPF.App.CurrentConnectionString;
                // UpdateWindow needs the live connection string and provider flag, so the update
                // stops here if none is known.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    System.Windows.MessageBox.Show(this,
                        "تعذر تحديد قاعدة البيانات الحالية. أعد تشغيل البرنامج ثم حاول مرة ثانية.",
                        "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                new UpdateWindow(updateService, info, connectionString, useSqlServer)
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "تعذر فحص التحديث: " + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                btnCheckUpdate.IsEnabled = true;
            }
        }

        #endregion

        private async Task ApplyPermissionsAsync()
        {
            try
            {
                // مسح أي وضع كاشير قديم بعد تسجيل الخروج
                // إلغاء وضع الكاشير تمامًا
                System.Windows.Application.Current.Properties["CashierMode"] = false;
                System.Windows.Application.Current.Properties["CheckStock"] = false;
                System.Windows.Application.Current.Properties["CanEditPrice"] = true;
                System.Windows.Application.Current.Properties["BlockBelowMinPrice"] = false;
                System.Windows.Application.Current.Properties["LimitDiscount"] = false;
                System.Windows.Application.Current.Properties["RequirePaymentSelection"] = false;

                // الادمن لديه جميع الصلاحيات دائمًا
                if (SessionService.CurrentUser?.UserName?.ToLower() == "admin")
                    return;

                var userId = SessionService.CurrentUser?.Id ?? 0;
                // With no logged-in user (Id 0 or missing), the defaults stay and the buttons are
                // not touched.
                if (userId <= 0) return;

                var allowedKeys = await _permissionRepository.GetAllowedPermissionKeysAsync(userId);

                // تفعيل أو إلغاء الوضع السريع
                System.Windows.Application.Current.Properties["CashierMode"] = allowedKeys.Contains("CashierMode");
                System.Windows.Application.Current.Properties["CheckStock"] = allowedKeys.Contains("CheckStock");
                // Price editing is inverted: the permission key blocks it, so CanEditPrice is true
                // unless "BlockEditPrice" is granted.
                System.Windows.Application.Current.Properties["CanEditPrice"] = !allowedKeys.Contains("BlockEditPrice");
                System.Windows.Application.Current.Properties["BlockBelowMinPrice"] = allowedKeys.Contains("BlockBelowMinPrice");
                System.Windows.Application.Current.Properties["LimitDiscount"] = allowedKeys.Contains("LimitDiscount");
                System.Windows.Application.Current.Properties["RequirePaymentSelection"] = allowedKeys.Contains("RequirePaymentSelection");
                // Each module button is shown only if its exact key is granted; for example
                // btnCustomers is tied to the "BuyBill" key, not to a customers key.
                SetButtonVisibility(btnSales, allowedKeys, "Sales");
                SetButtonVisibility(btnReturnSales, allowedKeys, "ReturnBill");
                SetButtonVisibility(btnInventory, allowedKeys, "Items");
                SetButtonVisibility(btnCustomers, allowedKeys, "BuyBill");
                SetButtonVisibility(btnDailyReport, allowedKeys, "PosReports");
                SetButtonVisibility(btnReports, allowedKeys, "SalesReport");
                SetButtonVisibility(Accountant, allowedKeys, "Accounting");
                SetButtonVisibility(btnSettingsTop, allowedKeys, "Settings");
            }
            catch
            {
                // A failed lookup leaves the user with no module access and no price editing.
                System.Windows.Application.Current.Properties["CanEditPrice"] = false;
                foreach (var button in new Button[] { btnSales, btnReturnSales, btnInventory, btnCustomers, btnDailyReport, btnReports, Accountant, btnSettingsTop })
                    button.Visibility = Visibility.Collapsed;
            }
            finally
            {
                // The stats panel follows the report buttons, whichever path ran. If btnReports or
                // btnDailyReport is visible the panel shows; after the catch collapses both, it
                // stays hidden.
                var canSeeStats = btnReports.Visibility == Visibility.Visible ||
                                   btnDailyReport.Visibility == Visibility.Visible;
                SetQuickStatsVisible(canSeeStats);
                // ZATCA needs both the reports permission and valid saved settings; if loading the
                // settings fails, it counts as not configured.
                btnZatca.Visibility = (btnReports.Visibility == Visibility.Visible && IsZatcaConfigured())
                                        ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SetQuickStatsVisible(bool visible)
        {
            _canSeeQuickStats = visible;
            QuickStatsPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
            {
                // Placeholders appear at once; the load runs without being awaited and later
                // replaces them with numbers or zeros.
                SetDashboardLoading();
                _ = LoadDashboardAsync();
            }
        }

        private static bool IsZatcaConfigured()
        {
            // Any exception while loading or validating the settings is treated as not configured,
            // so the button stays hidden.
            try { return ZatcaSettings.Load().IsValid; }
            catch { return false; }
        }

        private void SetButtonVisibility(Button button, HashSet<string> allowedKeys, string permissionKey)
        {
            // A button that is missing from the layout is skipped instead of failing the whole
            // permission pass.
            if (button == null) return;

            button.Visibility = allowedKeys.Contains(permissionKey)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens settings modally, so the caller is blocked until the settings window is closed.
        /// </summary>
        public void OpenSettingsScreen()
        {
            var view = new SettingsView();

            var window = new Window
            {
                Title = "إعدادات النظام - الإعداد الأولي",
                Content = view,
                WindowState = WindowState.Maximized,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft
            };

            window.ShowDialog();
        }

        private void ShowScreen(string title, string subTitle, UIElement content)
        {
            // لما نفتح شاشة، نخفي الداشبورد
            DashboardView.Visibility = Visibility.Collapsed;

            // نعرض شاشة القوائم / الصفحات
            ScreenView.Visibility = Visibility.Visible;

            txtPageTitle.Text = title;
            txtPageSubTitle.Text = subTitle;
            MainContent.Content = content;
        }
        /// <summary>
        /// Keeps one window per module key: a second click restores a minimized window and brings
        /// it forward instead of building new content.
        /// </summary>
        private void OpenModuleWindow(string key, string title, Func<UIElement> createContent)
        {
            if (_moduleWindows.TryGetValue(key, out var existingWindow))
            {
                if (existingWindow.WindowState == WindowState.Minimized)
                    existingWindow.WindowState = WindowState.Maximized;

                existingWindow.Activate();
                existingWindow.Focus();
                return;
            }

            var window = new Window
            {
                Title = title,
                Content = createContent(),
                WindowState = WindowState.Maximized,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                ShowInTaskbar = true,
                Icon = this.Icon
            };

            // On close the key is freed so the next click creates a new window, and Content is
            // cleared to detach the view. That lets a reused instance such as _salesView be placed
            // in a new window, since a WPF element can have only one parent. The dashboard is
            // refreshed because the module may have changed sales or stock.
            window.Closed += (_, _) =>
            {
                _moduleWindows.Remove(key);
                window.Content = null;
                if (_canSeeQuickStats)
                    _ = LoadDashboardAsync();
            };
            // The window is registered before Show so a quick repeat click finds it.
            _moduleWindows[key] = window;
            window.Show();
            window.Activate();
        }
        private void btnSales_Click(object sender, RoutedEventArgs e)
        {
            OpenModuleWindow(
                "Sales",
                "المبيعات",
                () => AppConfig.BillType == "2" ? new Views.SalesModules.RestaurantSalesView() : _salesView);
        }

        private void btnInventory_Click(object sender, RoutedEventArgs e)
        {
            OpenModuleWindow("Items", "المخزون", () => new Views.Stock.ItemsView());
        }

        private void btnCustomers_Click(object sender, RoutedEventArgs e)
        {
            OpenModuleWindow("BuyBill", "المشتريات", () => new SyteLix.Wpf.Views.BuyBill.BuyBillView());
        }

        private void btnReports_Click(object sender, RoutedEventArgs e)
        {
            OpenModuleWindow("Reports", "التقارير", () => new SyteLix.Wpf.Views.Reports.ReportsView());
        }

        private void btnSync_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally with this window as owner, so the shell is blocked until sync closes.
            var window = _syncWindow ?? new SyncWindow();
            window.Owner = this;
            window.ShowDialog();
        }

        private void btnZatca_Click(object sender, RoutedEventArgs e)
        {
            OpenModuleWindow("Zatca", "الربط مع هيئة الزكاة", () => new SyteLix.Wpf.Views.ZatcaModules.ZatcaView());
        }

        private void btnHome_Click(object sender, RoutedEventArgs e)
        {
            // رجوع الداشبورد
            MainContent.Content = null;

            // إخفاء شاشة التفاصيل
            ScreenView.Visibility = Visibility.Collapsed;

            // إظهار الداشبورد
            DashboardView.Visibility = Visibility.Visible;
        }

        private UIElement CreateComingSoon(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = System.Windows.Media.Brushes.Gray
            };
        }

        /// <summary>
        /// Only the bill in the injected sales view is checked; exit goes ahead when there is no
        /// view model or nothing is unsaved, otherwise the user is asked to approve cancelling the
        /// bill.
        /// </summary>
        private async Task<bool> CanExitAsync()
        {
            var vm = _salesView?.Vm;
            if (vm == null || !vm.HasUnsavedItems)
                return true;

            return await vm.ApproveCancelBillAsync("الخروج من البرنامج وفيه فاتورة غير محفوظة");
        }

        private async void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            if (!await CanExitAsync())
                return;

            _exitApproved = true;
            System.Windows.Application.Current.Shutdown();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // OnClosing cannot await, so when a bill is unsaved the close is cancelled and the
            // approval dialog is queued on the dispatcher. Approval then shuts the app down with
            // _exitApproved set, so the second close passes straight through.
            if (!_exitApproved && (_salesView?.Vm?.HasUnsavedItems ?? false))
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (!await CanExitAsync())
                        return;

                    _exitApproved = true;
                    System.Windows.Application.Current.Shutdown();
                }));
                return;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing the shell ends the whole application, even if module windows are still open.
            System.Windows.Application.Current.Shutdown();
        }

        private async Task LoadDashboardAsync()
        {
            try
            {
                // The query runs on a worker thread with its own context, which is disposed when
                // done. Since this method is started from the UI thread, the text assignments
                // after the await run back on that thread.
                var data = await Task.Run(async () =>
                {
                    using var context = SyteLix.WPF.Helpers.DbContextFactory.CreateContext();
                    var repo = new HomeRepository(context);
                    return await repo.GetDashboardAsync();
                });

                // "N2" gives two decimals with the current culture's group separator, e.g. 1234.5
                // shows as 1,234.50 under an en-US culture.
                txtTodaySalesTotal.Text = data.TodaySalesTotal.ToString("N2");
                txtTodayBillsCount.Text = data.TodayBillsCount.ToString();
                txtItemsCount.Text = data.ItemsCount.ToString();
                txtCustomersCount.Text = data.CustomersCount.ToString();
                txtLowStockCount.Text = data.LowStockCount.ToString();
            }
            catch
            {
                // Any failure, such as no database or a query error, shows zeros instead of
                // leaving the "..." placeholders.
                txtTodaySalesTotal.Text = "0.00";
                txtTodayBillsCount.Text = "0";
                txtItemsCount.Text = "0";
                txtCustomersCount.Text = "0";
                txtLowStockCount.Text = "0";
            }
        }

        private void SetDashboardLoading()
        {
            txtTodaySalesTotal.Text = "...";
            txtTodayBillsCount.Text = "...";
            txtItemsCount.Text = "...";
            txtCustomersCount.Text = "...";
            txtLowStockCount.Text = "...";

        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // عرض الإصدار عند تحميل الشاشة الرئيسية
            ShowVersion();

            // Not awaited; Loaded carries on while permission keys load, and the buttons change
            // once the lookup finishes.
            ApplyPermissionsAsync();

            // تنبيه المستخدم بنتيجة التحديث الأوتوماتيك لو تم تثبيت تحديث في الجلسة السابقة
            UpdateNotifier.ShowSavedSummaryIfAny();

            // لو البرنامج شُغّل خصيصًا من أجل فحص التحديث (تم إعادة تشغيله كمسؤول)،
            // يتم فحص التحديث تلقائيًا بعد تحميل النافذة.
            if (AdminHelper.StartedForUpdate && AdminHelper.IsRunningAsAdmin())
            {
                // ContextIdle priority delays the check until the window has finished loading and
                // rendering, so the update dialogs have a visible owner.
                Dispatcher.InvokeAsync(async () => await CheckForUpdatesAsync(), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        private void btnReturnSales_Click(object sender, RoutedEventArgs e)
        {
            OpenModuleWindow("ReturnBill", "مرتجع المبيعات", () => new SyteLix.Wpf.Views.Return.ReturnSalesView());
        }

        private void btnDailyReport_Click(object sender, RoutedEventArgs e)
        {
            OpenModuleWindow("PosReports", "تقرير الحركة", () => new SyteLix.Wpf.Views.Reports.PosReportsWindow());
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Unlike OpenModuleWindow, this builds a new modal settings window on every click and
            // does not track it by key.
            var settingsWindow = new Window
            {
                Title = "الإعدادات",
                Content = new SettingsView(),
                WindowState = WindowState.Maximized,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft
            };

            settingsWindow.ShowDialog();
        }

        /// <summary>فتح الروابط الموجودة في تذييل الصفحة الرئيسية في المتصفح الافتراضي.</summary>
        private void FooterLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute is required so the OS opens the URL in the default browser
                // rather than trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // تجاهل أي خطأ عند محاولة فتح الرابط
            }
            // Marked handled even when launching fails, so the hyperlink does not also try to
            // navigate inside the WPF window.
            e.Handled = true;
        }

        /// <summary>
        /// تبديل واجهة البرنامج بين العربية والإنجليزية.
        /// </summary>
        private void btnLanguage_Click(object sender, RoutedEventArgs e)
        {
            SyteLix.WPF.Services.LocalizationManager.ToggleLanguage();
        }

        private void Accountant_Click(object sender, RoutedEventArgs e)
        {
            // Accounting uses the same single-window-per-key path, with a new view built each time
            // its window is opened.
            OpenModuleWindow("Accounting", "الحسابات", () => new SyteLix.Wpf.Views.Accountant.AccountingView());
        }
    }
}
