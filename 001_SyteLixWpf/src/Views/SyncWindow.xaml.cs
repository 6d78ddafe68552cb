/*
 * Runs a chosen set of sync steps between the local database and a remote server, and shows
 * progress both in this window and in SyncProgressPopup. btnSyncItems_Click reads
 * appsettings.json, builds a shared context and proxy, then hands each checked step to RunStep.
 * RunStep records the step name in _currentStep, times the work and moves the bar to the
 * percentage from GetPercent; the catch block hands that name to SyncErrorClassifier and
 * ShowSyncError. GetSelectedCount must fill totalSelected and currentStep must be reset before the
 * first GetPercent call. While a run is active, closing or minimising only hides the window and
 * the popup takes over. StartInBackground starts the same handler on a window that is never shown,
 * and SetRunning keeps the static IsSyncRunning flag in step so two runs cannot overlap.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.WPF.Helpers;
using SyteLix.WPF.Services;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyteLix.WPF.Views
{
    public partial class SyncWindow : Window
    {
        /// <summary>
        /// Per-window run flag, set only through SetRunning; OnClosing and OnStateChanged read it
        /// to decide whether to hide instead of close.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Name of the step in progress, or null before the first run; the catch block passes it to
        /// SyncErrorClassifier and ShowSyncError so a failure is labelled with the step it happened
        /// in.
        /// </summary>
        private string _currentStep;

        // يعرف إذا فيه مزامنة شغالة
        public static bool IsSyncRunning { get; private set; }
        /// <summary>
        /// True while the window is hidden and the popup is the only feedback; it decides whether
        /// results go to the popup or to message boxes, and whether the finally block closes the
        /// window after success.
        /// </summary>
        private bool _runningInBackground;

        /// <summary>
        /// While a run is active, a close request becomes a hide, so the awaited steps can keep
        /// writing to this window's controls.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // لو شغال مزامنة، الإغلاق يخفي النافذة ويرجع - العمليات تكمل بالخلفية
            if (_isRunning)
            {
                // Cancelling keeps the window alive; without it the window would be torn down
                // while the running handler still updates progressSync, txtStatus and lstLog.
                e.Cancel = true;
                HideAndContinueInBackground();
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Minimising during a run is turned into the same hide-and-continue path as closing.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            // لو صغّر المستخدم النافذة وكتمت، نرجعها مخفية
            if (_isRunning && WindowState == WindowState.Minimized)
            {
                // The state goes back to Normal before hiding, so the window reappears at normal
                // size when ShowFromTray shows it again.
                WindowState = WindowState.Normal;
                HideAndContinueInBackground();
            }
        }

        // يخفي النافذة ويكمل المزامنة بالخلفية، ويعرض قطّاع الإشعارات
        private bool _hadError;

        /// <summary>
        /// Switches the run to popup mode: it sets the background flag, hides this window, gives
        /// focus back to the owner and opens the popup with ShowFromTray as its restore callback.
        /// </summary>
        private void HideAndContinueInBackground()
        {
            _runningInBackground = true;
            Hide();
            Owner?.Activate();
            SyncProgressPopup.Show(ShowFromTray, "جاري المزامنة...", "تقدر تكمل شغلك، المزامنة تشتغل بالخلفية");
            // Seeds the popup with the bar's current value and status text, so it shows real
            // progress from the start instead of waiting for the next UpdateProgress.
            SyncProgressPopup.Update((int)progressSync.Value, txtStatus.Text);
        }

        // استرجاع النافذة من قطّاع الإشعارات
        private void ShowFromTray()
        {
            // Clearing the flag first means any error or result that arrives after the restore is
            // shown in a message box instead of the popup.
            _runningInBackground = false;
            SyncProgressPopup.Hide();
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        // يشغّل المزامنة بالخلفية بدون نافذة - بدون أزرار
        public static void StartInBackground(Window owner = null, bool items = true,
            bool sellBills = true, bool returns = true)
        {
            // Returns without any message when a run is already going in any instance, because the
            // static flag is shared by all SyncWindow objects.
            if (IsSyncRunning) return;

            // Show is never called here, so the window stays invisible unless the user restores it
            // through the popup's callback.
            var win = new SyncWindow { Owner = owner, ShowInTaskbar = false };
            // Only these three checkboxes are set from the arguments; the other steps keep
            // whatever checked state the new window already has.
            win.chkItems.IsChecked = items;
            win.chkBillsUpload.IsChecked = sellBills;
            win.chkReturnsUpload.IsChecked = returns;
            // Set before the handler starts, so a failure or item error during this run goes to
            // the popup rather than to a message box.
            win._runningInBackground = true;
            SyncProgressPopup.Show(win.ShowFromTray, "جاري المزامنة...", "تقدر تكمل شغلك، المزامنة تشتغل بالخلفية");
            // Calls the click handler directly. Because it is async void, StartInBackground
            // returns at its first await while the run continues on the UI thread.
            win.btnSyncItems_Click(win, new RoutedEventArgs());
        }

        /// <summary>
        /// ResetScreen touches named controls, so it can only run after InitializeComponent has
        /// created them.
        /// </summary>
        public SyncWindow()
        {
            InitializeComponent();
            ResetScreen();
        }

        /// <summary>
        /// Progress&lt;T&gt; captures the synchronization context when it is constructed, so
        /// building it here on the UI thread lets a service report from any thread while AddLog
        /// still runs on the UI thread. Each call returns a new instance.
        /// </summary>
        private IProgress<string> CreateLogProgress()
        {
            return new Progress<string>(msg =>
            {
                AddLog(msg, Brushes.Gray);
                SyncProgressPopup.SetDetail(msg);
            });
        }

        /// <summary>
        /// Runs every checked step in a fixed order: items up then down, customers, branches,
        /// categories, employees, sell bills, returns, suppliers, buy bills. The first exception
        /// ends the run, and later steps are skipped.
        /// </summary>
        private async void btnSyncItems_Click(object sender, RoutedEventArgs e)
        {
            // لا نسمح ببدء مزامنة جديدة إذا فيه واحدة شغالة (مثلاً بالخلفية قبل فتح النافذة)
            if (_isRunning) return;
            // Catches a run started by another instance, such as a hidden one from
            // StartInBackground, which this window's own _isRunning does not see.
            if (IsSyncRunning)
            {
                MessageBox.Show(
                    "فيه مزامنة شغالة الآن بالخلفية، انتظر لين تخلص ثم أعد المحاولة.",
                    "المزامنة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Cleared at the start of each run so an error from an earlier run does not stop
                // this one from reporting success.
                _hadError = false;
                // Called before any return inside the try, so the finally block's
                // SetRunning(false) always pairs with it, including the early return when nothing
                // is selected.
                SetRunning(true);

                ResetScreen();

                // The step name is set before the configuration is read, so a missing file or a
                // bad key is reported as a settings-reading failure.
                _currentStep = "قراءة الإعدادات";

                // Item sync counts as two because it runs two RunStep calls, upload and download.
                totalSelected = GetSelectedCount();

                if (totalSelected == 0)
                {
                    MessageBox.Show(
                        "اختر عملية واحدة على الأقل للمزامنة",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Restarting the counter makes percentages begin from zero on every run, even in
                // the same window.
                currentStep = 0;

                UpdateProgress(2, "جاري قراءة الإعدادات...");

                AddLog(
                    "بدء قراءة إعدادات المزامنة",
                    Brushes.Blue);

                // Settings are read from the application's base directory on every run; a missing
                // file throws into the catch block below.
                var config = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile(
                        "appsettings.json")
                    .Build();

                // Enum.Parse throws when Database:Type is missing or matches no member name, and
                // that also ends up in the catch block.
                var dbType =
                    Enum.Parse<SyteLix.Data.Database.DatabaseType>(
                        config["Database:Type"]
                    );

                // SqlServer takes its connection string as written, and any other type goes
                // through App.GetSqliteConnection, with an empty string when the key is absent.
                var connection =
                    dbType == SyteLix.Data.Database.DatabaseType.SqlServer
                        ? config["Database:SqlServerConnection"]
                        : SyteLix.WPF.App.GetSqliteConnection(config["Database:SqliteConnection"] ?? "");

                string remoteUrl =
                    config["Sync:RemoteUrl"];

                // int.Parse throws when Sync:BranchId is missing or not a whole number, so the run
                // stops before any database work.
                int branchId =
                    int.Parse(
                        config["Sync:BranchId"]
                    );

                // Directory.CreateDirectory does nothing if the folder already exists, so
                // repeating this on every SQLite run is harmless.
                if (dbType == SyteLix.Data.Database.DatabaseType.Sqlite)
                {
                    Directory.CreateDirectory(
                        Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "Data"
                        )
                    );
                }

                var dbFactory = new DatabaseProvider();

                // This context is shared by every step below except item sync and the bill-step
                // retry, which open their own through DbContextFactory; it is disposed when the
                // try block ends.
                using var context =
                    dbFactory.Create(
                        dbType,
                        connection
                    );

                _currentStep = "تجهيز قاعدة البيانات المحلية";
                UpdateProgress(5, "جاري تجهيز قاعدة البيانات...");
                // EnsureCreatedAsync creates the database and its schema only when the database
                // does not exist yet, and leaves an existing one unchanged.
                await context.Database.EnsureCreatedAsync();
                AddLog("تم تجهيز قاعدة البيانات", System.Windows.Media.Brushes.Blue);

                var repo =
                    new StockItemRepository(context);

                // One proxy, built on a repository over the shared context, is passed to every
                // sync service in this run.
                var proxy =
                    new SyteLix.Data.Helpers.StoreProxy(repo);

                // =========================
                // رفع الأصناف إلى السيرفر
                // =========================
                if (chkItems.IsChecked == true)
                {
                    // Uploads local items and then calls UpdateSyncRelation, using a fresh context
                    // that is disposed when the lambda returns.
                    int pushed = await RunStep(
                        "رفع الأصناف",
                        GetPercent(),
                        async () =>
                        {
                            using var localContext =
                                DbContextFactory.CreateContext();

                            var localRepo =
                                new StockItemRepository(localContext);

                            var service =
                                new ItemSyncService(
                                    localRepo,
                                    proxy,
                                    localContext
                                );

                            int count =
                                await service.UploadItems(
                                    remoteUrl,
                                    branchId,
                                    CreateLogProgress()
                                );

                            await service.UpdateSyncRelation();

                            return count;
                        }
                    );
                    // Checks for items flagged with sync errors before downloading; if any exist,
                    // the download is skipped and the step reports 0.
                    int pulled2 = await RunStep(
                        "تنزيل الأصناف",
                        GetPercent(),
                        async () =>
                        {
                            using var localContext =
                                DbContextFactory.CreateContext();

                            var localRepo =
                                new StockItemRepository(localContext);

                            var service =
                                new ItemSyncService(
                                    localRepo,
                                    proxy,
                                    localContext
                                );

                            var errorItems =
                                await localRepo.GetAllSyncedErrorAsync();

                            // Builds one line per failed item from its barcode and stored error
                            // text, joined with CRLF.
                            if (errorItems.Count() > 0)
                            {
                                string message =
                                string.Join(
                                     "\r\n",
                                     errorItems.Select(x => $"Barcode: {x.Barcode} - Error: {x.SyncError}")
                                );

                                // In background mode _hadError is set, so the finally block
                                // neither reports success nor closes the hidden window; the popup
                                // shows the failure instead.
                                if (_runningInBackground)
                                {
                                    _hadError = true;
                                    AddLog(message, Brushes.Red);
                                    SyncProgressPopup.Complete(false, "أصناف فيها أخطاء مزامنة",
                                        $"{errorItems.Count()} صنف ما ترفع، فما تم تنزيل الأصناف. اضغط \"التفاصيل\".");
                                }
                                else
                                {
                                    MessageBox.Show(
                                    message,
                                    "خطأ في المزامنه",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                                }

                                // Returning 0 rather than throwing lets the remaining checked
                                // steps still run.
                                return 0;
                            }

                            return await
                                service.SyncAsync(
                                   remoteUrl,
                                   branchId
                                );
                        }
                    );

                    // Shows both directions in one line; the finally block later reuses this text
                    // as the success popup's detail when items were checked.
                    txtItemsCount.Text =
                        $"تم تنزيل {pulled2} من السيرفر ورفع {pushed} إلى السيرفر";
                }

                // =========================
                // العملاء
                // =========================
                if (chkCustomers.IsChecked == true)
                {
                    // Customers, branches, categories, employees and suppliers each build a
                    // repository on the shared context and return the count from their service's
                    // SyncAsync.
                    int total = await RunStep(
                        "العملاء",
                        GetPercent(),
                        async () =>
                        {
                            var repo =
                                new CustomerRepository(context);

                            var service =
                                new CustomerSyncService(
                                    repo,
                                    proxy
                                );

                            return await
                                service.SyncAsync(
                                    remoteUrl,
                                    branchId
                                );
                        }
                    );

                    txtCustomersCount.Text =
                        total.ToString();
                }

                // =========================
                // الفروع
                // =========================
                if (chkBranches.IsChecked == true)
                {
                    int total = await RunStep(
                        "الفروع",
                        GetPercent(),
                        async () =>
                        {
                            var repo =
                                new SyteLix.Data.Repositories.BranchRepository(
                                    context);

                            var service =
                                new BranchSyncService(
                                    repo,
                                    proxy);

                            return await
                                service.SyncAsync(
                                    remoteUrl,
                                    branchId);
                        }
                    );

                    txtBranchesCount.Text =
                        total.ToString();
                }

                // =========================
                // التصنيفات
                // =========================
                if (chkCategories.IsChecked == true)
                {
                    int total = await RunStep(
                        "التصنيفات",
                        GetPercent(),
                        async () =>
                        {
                            var repo =
                                new SyteLix.Data.Repositories.MainCategoriesRepository(
                                    context);

                            var service =
                                new MainCategoriesyncService(
                                    repo,
                                    proxy);

                            return await
                                service.SyncAsync(
                                    remoteUrl,
                                    branchId);
                        }
                    );

                    txtCategoriesCount.Text =
                        total.ToString();
                }

                // =========================
                // الموظفين
                // =========================
                if (chkEmployees.IsChecked == true)
                {
                    int total = await RunStep(
                        "الموظفين",
                        GetPercent(),
                        async () =>
                        {
                            var repo =
                                new SyteLix.Data.Repositories.EmployeeRepository(
                                    context);

                            var service =
                                new EmployeeSyncService(
                                    repo,
                                    proxy);

                            return await
                                service.SyncAsync(
                                    remoteUrl,
                                    branchId);
                        }
                    );

                    txtEmployeesCount.Text =
                        total.ToString();
                }

                // =========================
                // فواتير البيع
                // =========================
                if (chkBillsUpload.IsChecked == true)
                {
                    // The service's result is read three ways: above 1 it is logged as an upload
                    // count, 0 means bills were blocked by unsynced items, and exactly 1 is logged
                    // as no new bills.
                    int count = await RunStep(
                        "فواتير البيع",
                        GetPercent(),
                        async () =>
                        {
                            var sellRepo =
                                new SyteLix.Data.Repositories.SellBillRepository(
                                    context
                                );

                            var stockItemRepo =
                                new StockItemRepository(
                                    context
                                );

                            var service =
                                new SellBillsService(
                                    sellRepo,
                                    proxy,
                                    stockItemRepo
                                );

                            int progressCount =
                                  await service.SyncAsync(
                                 remoteUrl,
                                 branchId);

                            if (progressCount > 1)
                            {
                                AddLog(
                                    $"تم رفع {progressCount} من الفواتير بنجاح",
                                    Brushes.Blue);
                            }
                            else if (progressCount == 0)
                            {
                                // On a result of 0, items are uploaded again with a new context,
                                // and that context is then queried for the items still flagged as
                                // errors.
                                using var newContext =
                                    DbContextFactory.CreateContext();

                                var itemSyncService =
                                    new ItemSyncService(
                                        stockItemRepo,
                                        proxy,
                                        newContext
                                    );

                                await itemSyncService.UploadItems(
                                    remoteUrl,
                                    branchId,
                                    CreateLogProgress());

                                // Reads the error flags through newContext after the upload, so
                                // each one is logged in red with its name, code and error text.
                                var errorItems = newContext.StockItems
                                    .Where(x => x.IsSyncError == true)
                                    .ToList();

                                foreach (var item in errorItems)
                                {
                                    AddLog(
                                        $" {item.ItemName} - {item.ItemCode} - {item.SyncError}",
                                        Brushes.Red);
                                }

                                AddLog(" توجد أصناف غير متزامنة، لا يمكن مزامنة الفواتير", Brushes.Red);
                                // Returns 0 without throwing, so the run goes on; this case does
                                // not set _hadError.
                                return 0;
                            }
                            else if (progressCount == 1)
                            {
                                AddLog(
                                    "لا يوجد فواتير جديده للمزامنه",
                                    Brushes.Blue);
                            }

                            return progressCount;
                        }
                    );

                    txtBillsCount.Text =
                        count.ToString();
                }

                // =========================
                // المرتجعات
                // =========================
                if (chkReturnsUpload.IsChecked == true)
                {
                    // Returns go through their own service, which also gets a stock item
                    // repository on the shared context.
                    int count = await RunStep(
                        "المرتجعات",
                        GetPercent(),
                        async () =>
                        {
                            var returnRepo =
                                new SyteLix.Data.Repositories.ReturnSellBillRepository(
                                    context
                                );

                            var stockItemRepo =
                                new StockItemRepository(
                                    context
                                );

                            var service =
                                new ReturnSellBillsService(
                                    returnRepo,
                                    proxy,
                                    stockItemRepo
                                );

                            return await
                                service.SyncAsync(
                                    remoteUrl,
                                    branchId
                                );
                        }
                    );

                    txtReturnsCount.Text =
                        count.ToString();
                }

                // =========================
                // الموردين
                // =========================
                if (chkSuppliersUpload.IsChecked == true)
                {
                    int total = await RunStep(
                        "الموردين",
                        GetPercent(),
                        async () =>
                        {
                            var repo =
                                new SupplierRepository(
                                    context);

                            var service =
                                new SupplierSyncService(
                                    repo,
                                    proxy);

                            return await
                                service.SyncAsync(
                                    remoteUrl,
                                    branchId);
                        }
                    );

                    txtSuppliersCount.Text =
                        total.ToString();
                }

                // =========================
                // المشتريات
                // =========================
                if (chkBuyBillsUpload.IsChecked == true)
                {
                    // The buy bill service is handed its own SupplierSyncService, built on a
                    // separate supplier repository over the same shared context.
                    int total = await RunStep(
                        "المشتريات",
                        GetPercent(),
                        async () =>
                        {
                            var supplierRepo =
                                new SupplierRepository(
                                    context);

                            var supplierService =
                                new SupplierSyncService(
                                    supplierRepo,
                                    proxy);

                            var buyRepo =
                                new SyteLix.Data.Repositories.BuyBillRepository(
                                    context);

                            var service =
                                new BuyBillSyncService(
                                    buyRepo,
                                    supplierService,
                                    proxy);

                            return await
                                service.SyncAsync(
                                    remoteUrl,
                                    branchId);
                        }
                    );

                    txtBuyBillsCount.Text =
                        total.ToString();
                }
                // Reached only when no step threw; the bar is set to exactly 100, whatever the
                // last rounded percentage was.
                UpdateProgress(
                        100,
                        "اكتملت العمليات المحددة بنجاح"
                    );

                txtFinalStatus.Text =
                    "مكتمل";

                txtFinalStatus.Foreground =
                    Brushes.Green;

                AddLog(
                    "اكتملت جميع العمليات المحددة بنجاح",
                    Brushes.Blue
                );
            }
            catch (Exception ex)
            {
                // تصنيف الخطأ: كود من السيرفر وإلا من رعائب الشبكة
                SyncException error = SyncErrorClassifier.FromException(ex, _currentStep ?? "المزامنة");
                // Any exception, from settings parsing to a server call, is turned into a
                // SyncException labelled with the step in progress and shown by ShowSyncError.
                ShowSyncError(error, _currentStep);
            }
            finally
            {
                // Runs on every exit path, including the early return when nothing is selected, so
                // the buttons and the static flag are always restored.
                SetRunning(false);

                // إذا كانت المزامنة بالخلفية، النافذة تكون مخفية ولا يراها أحد
                // نخبر الـ SideBar بالنتيجة، وعند النجاح نغلق النافذة
                if (_runningInBackground)
                {
                    // Only a run with no recorded error reports success and closes the window;
                    // after an error the window stays hidden so the user can open it from the
                    // popup.
                    if (!_hadError)
                    {
                        SyncProgressPopup.Complete(true, $"اكتملت المزامنة {DateTime.Now:HH:mm}",
                            (chkItems.IsChecked == true) ? txtItemsCount.Text : "تمت المزامنة بنجاح");
                        // SetRunning(false) has already run, so OnClosing no longer cancels and
                        // this really closes the window.
                        Close();
                    }
                    // في حالة الخطأ تبقى النافذة مخفية
                }
                else
                {
                    // In foreground mode the popup is only told how the run ended, for its taskbar
                    // state.
                    SyncProgressPopup.SetTaskbarDone(!_hadError);
                }
            }
        }

        /// <summary>
        /// Shows the step as started without moving the bar, awaits the work, then moves the bar to
        /// the percentage computed when the step was called. If the action throws, the completion
        /// log is skipped and the exception reaches the caller.
        /// </summary>
        private async Task<int> RunStep(
            string stepName,
            int percent,
            Func<Task<int>> action)
        {
            // Set before the action runs, so an exception inside it is attributed to this step by
            // the caller's catch block.
            _currentStep = stepName;

            UpdateProgress(
                (int)progressSync.Value,
                "جاري معالجة " + stepName + "...");

            txtCurrentCount.Text =
                "جاري التنفيذ...";

            AddLog(
                "بدء معالجة " + stepName,
                Brushes.Blue);

            // The stopwatch covers only the awaited action, and its time appears in the completion
            // log line.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int count = await action();
            sw.Stop();

            // The total is not known in advance, so the processed count is shown on both sides.
            txtCurrentCount.Text =
                $"{count} / {count}";

            UpdateProgress(
                percent,
                $"تمت معالجة {count} من {stepName}"
            );

            AddLog(
                $"تمت معالجة {count} من {stepName} خلال {FormatElapsed(sw.Elapsed)}",
                Brushes.Blue);

            return count;
        }

        /// <summary>
        /// Marks the run as failed, writes the error's details to the log and to either the popup
        /// or a message box, and sets _hadError.
        /// </summary>
        private void ShowSyncError(SyncException error, string stepName)
        {
            // Falls back to a generic operation name when no step name was recorded.
            string opName = string.IsNullOrWhiteSpace(stepName) ? "المزامنة" : stepName;

            txtFinalStatus.Text = "فشل";
            txtFinalStatus.Foreground = Brushes.Red;
            UpdateProgress((int)progressSync.Value, "فشلت المزامنة: " + error.Title);

            // AddLog inserts at the top, so these lines are written in reverse; reading down, the
            // user sees the title, reason, advice, elapsed time, URL, then the log file path.
            AddLog($"السجل التفصيلي: {StoreProxy.LogFilePath}", Brushes.Gray);
            if (!string.IsNullOrWhiteSpace(error.Url))
                AddLog("الرابط: " + error.Url, Brushes.Gray);
            if (error.Elapsed.HasValue)
                AddLog("المدة قبل الفشل: " + FormatElapsed(error.Elapsed.Value), Brushes.Gray);
            if (!string.IsNullOrWhiteSpace(error.Advice))
                AddLog("الحل: " + error.Advice, Brushes.DarkOrange);

            // تفاصيل السبب تظهر في النافذة والسجل (قد تكون طويلة للطباعة)
            AddLog($"السبب: {error.Reason}" + (error.StatusCode is null ? "" : $" [كود {error.StatusCode}]"), Brushes.Red);
            AddLog($"❌ {error.Title} - أثناء: {error.Operation ?? opName}", Brushes.Red);

            // Setting this stops the finally block from reporting success or closing a hidden
            // window.
            _hadError = true;

            // A hidden window reports through the popup; a visible one shows a message box with
            // the operation, reason, status code and any advice.
            if (_runningInBackground)
            {
                SyncProgressPopup.Complete(false,
                    "فشلت المزامنة: " + error.Title,
                    $"أثناء: {error.Operation ?? opName} - {error.Reason}");
            }
            else
            {
                string msg = $"العملية: {error.Operation ?? opName}\n\n" +
                             $"السبب: {error.Reason}" + (error.StatusCode is null ? "" : $" [كود {error.StatusCode}]") +
                             (string.IsNullOrWhiteSpace(error.Advice) ? "" : "\n\nالحل: " + error.Advice);
                MessageBox.Show(msg, error.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // تنسيق الوقت: يعرض بالثواني إذا أقل من دقيقة، وإلا دقائق وثواني
        private static string FormatElapsed(TimeSpan t)
        {
            // For example, 12.34 s gives "12.3 ثانية", and 75.4 s gives TotalMinutes 1.256, so "1
            // د 15 ث".
            return t.TotalSeconds < 60
                ? $"{t.TotalSeconds:0.0} ثانية"
                : $"{(int)t.TotalMinutes} د {t.Seconds} ث";
        }

        /// <summary>
        /// Adds one for each checked step and two for items, since items run an upload and a
        /// download; the result ranges from 0 to 10.
        /// </summary>
        private int GetSelectedCount()
        {
            int count = 0;

            if (chkItems.IsChecked == true)
                count += 2;

            if (chkCustomers.IsChecked == true)
                count++;

            if (chkBranches.IsChecked == true)
                count++;

            if (chkCategories.IsChecked == true)
                count++;

            if (chkEmployees.IsChecked == true)
                count++;

            if (chkBillsUpload.IsChecked == true)
                count++;

            if (chkReturnsUpload.IsChecked == true)
                count++;

            if (chkSuppliersUpload.IsChecked == true)
                count++;

            if (chkBuyBillsUpload.IsChecked == true)
                count++;

            return count;
        }
        /// <summary>
        /// Number of steps already assigned a percentage in the current run; reset at the start of
        /// each run.
        /// </summary>
        private int currentStep = 0;
        /// <summary>
        /// Set once per run from GetSelectedCount; it is nonzero whenever GetPercent runs, because
        /// a zero count returns before any step starts.
        /// </summary>
        private int totalSelected = 0;

        /// <summary>
        /// Each call advances the counter, and the steps call it in order, so a step's percent is
        /// its position over the total. For example, items plus customers gives a total of 3 and
        /// percents 33, 67 and 100.
        /// </summary>
        private int GetPercent()
        {
            currentStep++;

            return (int)Math.Round(
                currentStep * 100.0 / totalSelected
            );
        }

        /// <summary>
        /// Every progress change also goes to the popup, so the hidden and visible views stay in
        /// step.
        /// </summary>
        private void UpdateProgress(int value, string status)
        {
            progressSync.Value = value;
            txtPercent.Text = $"{value}%";
            txtStatus.Text = status;
            SyncProgressPopup.Update(value, status);
        }

        /// <summary>
        /// Each entry gets a local time stamp and is inserted at index 0, so the newest line is
        /// always at the top.
        /// </summary>
        private void AddLog(string message, Brush color)
        {
            var item = new TextBlock
            {
                Text = $"{DateTime.Now:HH:mm:ss} - {message}",
                Foreground = color,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap // اللف لما يوصل لطول شاشة النافذة مو لو عبارة طويلة بدون مسافات
            };

            lstLog.Items.Insert(0, item);
        }

        /// <summary>
        /// Zeroes the bar, every step counter and the status, and empties the log; used at
        /// construction, at the start of each run and by the clear button.
        /// </summary>
        private void ResetScreen()
        {
            progressSync.Value = 0;
            txtPercent.Text = "0%";
            txtStatus.Text = "جاهز للمزامنة";
            txtCurrentCount.Text = "0 / 0";
            txtItemsCount.Text = "0";
            txtCustomersCount.Text = "0";
            txtBranchesCount.Text = "0";
            txtCategoriesCount.Text = "0";
            txtEmployeesCount.Text = "0";
            txtBillsCount.Text = "0";
            txtReturnsCount.Text = "0";
            txtSuppliersCount.Text = "0";
            txtBuyBillsCount.Text = "0";
            txtFinalStatus.Text = "جاهز";
            txtFinalStatus.Foreground = Brushes.Green;
            lstLog.Items.Clear();
            
        }

        // حالة التشغيل: نعطّل زر بدء المزامنة ونضيف رسالة للزر إغلاق
        // لأن العمليات تكمل بالخلفية (resilient-background-sync)
        private void SetRunning(bool running)
        {
            // The instance flag drives close and minimise handling, and the static one blocks runs
            // from other windows and from StartInBackground.
            _isRunning = running;
            IsSyncRunning = running;
            btnSyncItems.IsEnabled = !running;
            // زر الإغلاق يضل متاح دائماً، عند الإغلاق بيكمل بالخلفية
            btnClose.IsEnabled = true;
            // The close button stays enabled during a run, and its label tells the user that
            // closing now hides the window.
            btnClose.Content = running ? "إخفاء (تكمل بالخلفية)" : "إغلاق";
            btnSyncItems.Content = running ? "جاري التنفيذ..." : "⭮ بدء المزامنة";
            // Orange marks a running sync, and the fixed green colour returns when it is idle.
            btnSyncItems.Background = running
                ? System.Windows.Media.Brushes.Orange
                : new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(16, 185, 129));
        }

        /// <summary>
        /// Resets the whole screen, counters and progress included, not only the log list.
        /// </summary>
        private void btnClearLog_Click(
            object sender,
            RoutedEventArgs e)
        {
            ResetScreen();
        }

        /// <summary>
        /// Goes through OnClosing, so during a run this hides the window and the sync continues.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
