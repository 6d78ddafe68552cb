using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SyteLix.Data.Database;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;

namespace SyteLix.WPF
{
    public partial class App : System.Windows.Application
    {
        private static Mutex? _instanceMutex;
        private static bool _ownsMutex;
        private enum LicenseCheckResult
        {
            Allowed,
            NotActivated,
            NeedsRegistration
        }

        // ---------------- Database mode (shared with every window) ----------------
        public static DatabaseType CurrentDbType { get; private set; } = DatabaseType.Sqlite;
        public static string CurrentConnectionString { get; private set; } = "";

        public static bool IsSqlServer => CurrentDbType == DatabaseType.SqlServer;

        // Max time allowed to reach the database / server at startup.
        private static readonly TimeSpan DbTimeout = TimeSpan.FromSeconds(15);

        // Max time allowed for the Online Work sync pull (LAN / WAN / cloud).
        private static readonly TimeSpan SyncTimeout = TimeSpan.FromSeconds(20);

        // Max time allowed for the license server check.
        private static readonly TimeSpan LicenseTimeout = TimeSpan.FromSeconds(15);

        // License rule: always allowed below 50 bills; from 50 on requires activation.
        private const int LicenseBillsThreshold = 50;
        private const int LicenseHardLimit = 100;
        private const int ActivationCheckDays = 7;
        private const double OfflineGraceDaysTotal = 10.0;
        private const double HardLimitGraceDays = 3.0;

        /// <summary>
        /// Switch passed by the Setup wizard to update the existing database in
        /// place (keeping all data) instead of creating a brand new one.
        /// </summary>
        public const string UpdateDbArg = "--update-db";

        /// <summary>
        /// Runs the versioned SQL upgrade script shipped with the new build
        /// (_db/sqlite/update.sql) against the EXISTING database.
        /// Idempotent: "duplicate column" / "no such table" errors are ignored so
        /// the script can be re-run safely along the upgrade path.
        ///
        /// SAFETY:
        ///  - The whole script runs in ONE transaction: if anything fails,
        ///    everything rolls back and the database stays untouched.
        /// </summary>
        private static int RunDbUpdateFromInstaller()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Own log so the Setup wizard's out-of-process DB update can never
            // collide with the running app (a shared errors.log caused a
            // locked-by-another-process failure before).
            string updateErrorLog = Path.Combine(dir, "Data", "update_error.log");

            try
            {
                string scriptPath = Path.Combine(dir, "_db", "sqlite", "update.sql");

                if (!File.Exists(scriptPath))
                {
                    Log($"DB update: {scriptPath} not found → nothing to do");
                    return 0;
                }

                var config = new ConfigurationBuilder()
                    .SetBasePath(dir)
                    .AddJsonFile("appsettings.json", optional: false)
                    .Build();

                var dbType = Enum.Parse<DatabaseType>(config["Database:Type"] ?? "Sqlite", true);
                if (dbType != DatabaseType.Sqlite)
                {
                    Log("DB update: skipped (database is not SQLite)");
                    return 0;
                }

                string dbPath = GetSqliteConnection(config["Database:SqliteConnection"] ?? "");
                Log($"DB update: start | script={scriptPath} | db={dbPath}");

                using var context = new DatabaseProvider().Create(dbType, dbPath);
                DbConnection conn = context.Database.GetDbConnection();
                conn.Open();

                // One transaction for the whole upgrade: nothing partial survives.
                using var tx = conn.BeginTransaction();
                int executed = 0, skipped = 0;

                foreach (var sql in SyteLix.Wpf.Services.SqliteScriptRunner.SplitSqlScript(File.ReadAllText(scriptPath)))
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    try
                    {
                        cmd.ExecuteNonQuery();
                        executed++;
                    }
                    catch (Exception ex) when (SyteLix.Wpf.Services.SqliteScriptRunner.IsIgnorableSqliteError(ex))
                    {
                        // Column/table already exists — already at this level.
                        skipped++;
                        // Only the first line of the skipped statement is logged to keep the log
                        // short.
                        Log($"DB update: skipped → {ex.Message} | {sql.Split('\n')[0]}");
                    }
                    catch (Exception ex)
                    {
                        // Fatal: the using-scope roll back the transaction on dispose.
                        throw new InvalidOperationException(
                            $"فشل تنفيذ الأمر:\n{sql}", ex);
                    }
                }

                tx.Commit();
                Log($"DB update: done. executed={executed}, skipped={skipped}");

                TryDelete(updateErrorLog);
                return 0;
            }
            catch (Exception ex)
            {
                Log($"DB update failed (rolled back): {ex}");
                try
                {
                    // The failure text goes to a separate file in the app's Data folder; on
                    // success an old one is deleted.
                    Directory.CreateDirectory(Path.GetDirectoryName(updateErrorLog)!);
                    File.WriteAllText(updateErrorLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{ex}");
                }
                catch { }
                return 1;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Resolves the SQLite database path and throws with a clear Arabic + English
        /// message when the database does not exist; logs the real path so we can
        /// see what happened.
        /// </summary>
        public static string GetSqliteConnection(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                // An empty setting falls back to a relative path resolved against the app folder,
                // not the working directory.
                connectionString = "Data Source=Data\\SyteLix.db";
            }

            // Only the "Data Source=" prefix is removed; any other connection keywords in the
            // setting would stay in the path.
            string dbPath = connectionString
                .Replace("Data Source=", "", StringComparison.OrdinalIgnoreCase)
                .Trim();

            if (!Path.IsPathRooted(dbPath))
            {
                dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
            }

            dbPath = Path.GetFullPath(dbPath);
            Log($"SQLite database path: {dbPath}");

            // Check if the file EXISTS — never delete anything.
            if (!File.Exists(dbPath) || new FileInfo(dbPath).Length == 0)
            {
                 throw new FileNotFoundException(
                     "لم يتم العثور على قاعدة البيانات في المسار:\n" +
                     dbPath + "\n\n" +
                     "Database not found at the path above.",
                     dbPath);
            }

            // Mode=ReadWrite opens the existing file but never creates one.
            return $"Data Source={dbPath};Mode=ReadWrite";
        }

        private void App_DispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // Log the error
            Log(e.Exception);

            // Show shopkeeper-friendly message
            ShowFriendlyErrorMessage(e.Exception);

            // Marking the exception handled keeps the dispatcher running; the app closes only when
            // no window is visible.
            e.Handled = true;

            // Only shutdown if no windows are visible (fatal error)
            if (!Windows.Cast<Window>().Any(w => w.IsVisible))
            {
                Shutdown();
            }
        }

        private void CurrentDomain_UnhandledException(
            object sender,
            UnhandledExceptionEventArgs e)
        {
            // Called when the runtime is already terminating, so this only logs and informs the
            // user.
            if (e.ExceptionObject is Exception ex)
            {
                Log(ex);
                ShowFriendlyErrorMessage(ex);
            }
        }

        private void TaskScheduler_UnobservedTaskException(
            object? sender,
            UnobservedTaskExceptionEventArgs e)
        {
            Log(e.Exception);
            // Marking it observed stops the unobserved task exception from being escalated.
            e.SetObserved();
        }

        // ====================================================================

        /// <summary>
        /// Shows a shopkeeper-friendly error message (NOT in English)
        /// The message will be localized via LocalizationManager
        /// </summary>
        private void ShowFriendlyErrorMessage(Exception ex)
        {
            try
            {
                string friendlyMessage;

                // Check for specific error types and give friendly explanations
                if (ex is NullReferenceException)
                {
                    friendlyMessage = WPF.Services.LocalizationManager.T("Error_MissingData") + "\n\n" +
                                      WPF.Services.LocalizationManager.T("Error_MissingDataHint") + "\n\n" +
                                      WPF.Services.LocalizationManager.T("Error_ContactSupportIfPersists");
                }
                else
                {
                    friendlyMessage = WPF.Services.LocalizationManager.T("Error_Unexpected") + "\n\n" +
                                      WPF.Services.LocalizationManager.T("Error_Details", ex.Message) + "\n\n" +
                                      WPF.Services.LocalizationManager.T("Error_ContactSupportIfPersists");
                }

                // Show the friendly message
                System.Windows.MessageBox.Show(
                    friendlyMessage,
                    WPF.Services.LocalizationManager.T("Error_AlertTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
                // If the localized message fails, show the plain one
                try
                {
                    System.Windows.MessageBox.Show(
                        ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch { }
            }
        }

        /// <summary>
        /// Localized string with a safe fallback (usable before/without localization).
        /// </summary>
        private static string SafeT(string key, string fallback)
        {
            try
            {
                return WPF.Services.LocalizationManager.T(key);
            }
            catch
            {
                return fallback;
            }
        }

        private static void Log(Exception ex)
        {
            try
            {
                string folder = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.LocalApplicationData),
                    "SyteLix");

                System.IO.Directory.CreateDirectory(folder);

                string path = System.IO.Path.Combine(
                    folder,
                    "errors.log");

                System.IO.File.AppendAllText(
                    path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {ex}\n\n");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs a plain startup/diagnostic message to errors.log.
        /// Helps verify which database and config were actually loaded.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string folder = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.LocalApplicationData),
                    "SyteLix");

                System.IO.Directory.CreateDirectory(folder);

                string path = System.IO.Path.Combine(folder, "errors.log");

                System.IO.File.AppendAllText(
                    path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}\n\n");
            }
            catch
            {
            }
        }

        private static string BuildDbInfo(DatabaseType dbType, string connectionString, bool typeMissing)
        {
            var builder = new System.Data.Common.DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };

            string Get(params string[] keys)
            {
                foreach (var k in keys)
                {
                    // Keys are tried in order, covering both naming forms of server and database;
                    // "?" marks a missing value.
                    if (builder.TryGetValue(k, out var v) && v != null)
                        return v.ToString()!;
                }
                return "?";
            }

            string info = dbType == DatabaseType.SqlServer
                ? $"SQL Server: {Get("Server", "Data Source")} / {Get("Database", "Initial Catalog")}"
                : $"SQLite: {Path.GetFileName(Get("Data Source"))}";

            if (typeMissing)
            {
                info += "\n⚠ Database:Type غير موجود في appsettings.json — تم استخدام SQLite";
            }

            return info;
        }

        private static System.Windows.Window CreateSplashWindow(string dbInfo)
        {
            var title = new System.Windows.Controls.TextBlock
            {
                Text = "جاري تحميل النظام...",
                FontSize = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };

            var progress = new System.Windows.Controls.ProgressBar
            {
                IsIndeterminate = true,
                Height = 6,
                Margin = new System.Windows.Thickness(30, 0, 30, 0)
            };

            // The colour choice depends on BuildDbInfo starting SQL Server text with "SQL Server".
            bool isSql = dbInfo.StartsWith("SQL Server");
            var info = new System.Windows.Controls.TextBlock
            {
                Text = dbInfo,
                FontSize = 12,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(15, 12, 15, 0),
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                // SQL Server = green (good), SQLite = orange (warning for multi-user)
                Foreground = isSql ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.DarkOrange
            };

            var stack = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            stack.Children.Add(title);
            stack.Children.Add(progress);
            stack.Children.Add(info);

            return new System.Windows.Window
            {
                Title = "SyteLix",
                Width = 420,
                Height = 170,
                WindowStyle = System.Windows.WindowStyle.None,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                ShowInTaskbar = true,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new System.Windows.Thickness(1),
                Content = stack
            };
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // ── Installer-triggered database upgrade (runs BEFORE anything) ──
            // The Setup wizard launches the app with --update-db to apply the
            // new schema to the EXISTING database without touching user data.
            if (e.Args.Any(a => a.Equals(UpdateDbArg, StringComparison.OrdinalIgnoreCase)))
            {
                // The return after Environment.Exit is not reached; Exit ends the process.
                Environment.Exit(RunDbUpdateFromInstaller());
                return;
            }

            // Global error capture (diagnostics no longer crash the app)
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // ── Single instance ──
            // If the app is already open, do NOT open a second copy (two windows
            // confuse users and double database/sync traffic). Wait briefly in case
            // the previous instance is still shutting down, then bail out.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            _ownsMutex = AcquireSingleInstance(System.TimeSpan.FromSeconds(10));
            if (!_ownsMutex)
            {
                System.Windows.MessageBox.Show(
                    "النظام مفتوح بالفعل.\nإذا لم تظهر نافذته، أغلقه من مدير المهام ثم أعد فتحه.\n\n" +
                    "The system is already running.",
                    "SyteLix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            System.Windows.Window? splash = null;

            try
            {
                // ── Init localization first so all error messages are in Arabic ──
                SyteLix.WPF.Services.LocalizationManager.Initialize();
                SyteLix.Wpf.Helpers.WindowOwnerGuard.Register();
                base.OnStartup(e);

                IConfigurationRoot config = new
                    ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile("appsettings.json",
                        optional: false,
                        reloadOnChange: true)
                    .Build();

                string? dbTypeValue = config["Database:Type"];
                DatabaseType dbType = Enum.Parse<DatabaseType>(dbTypeValue ?? "Sqlite", true);

                string connectionString = dbType switch
                {
                    DatabaseType.SqlServer =>
                        config["Database:SqlServerConnection"] ??
                        throw new InvalidOperationException("Database:SqlServerConnection غير موجود في appsettings.json"),
                    _ =>
                        GetSqliteConnection(
                            config["Database:SqliteConnection"] ?? "")
                };

                CurrentDbType = dbType;
                CurrentConnectionString = connectionString;

                // آلية الجلب من السيرفر (Work) — مهمة للفروع والمحاسب.
                StockSyncMode.Work = int.TryParse(config["Sync:Work"], out var workValue) ? workValue : 2;
                Log($"Sync:Work = {StockSyncMode.Work} (offline stock = {StockSyncMode.IsOffline})");

                // ── Startup diagnostics: which DB / config is actually in use ──
                string dbInfo = BuildDbInfo(dbType, connectionString, dbTypeValue == null);
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                Log($"Database: {dbInfo.Replace("\n", " | ")} | Config: {configPath}");

                // Splash window shows which database is in use at a glance
                splash = CreateSplashWindow(dbInfo);
                splash.Show();

                // OPEN the database — never create!
                DatabaseProvider provider = new DatabaseProvider();
                var db = provider.Create(dbType, connectionString);

                // In SQLite, set journal_mode=WAL BEFORE any other connection touches
                // the file. In rollback mode a reader such as a parallel login
                // repository can open the file first and then fail this pragma with
                // "database is locked" even after the busy timeout.
                if (dbType == DatabaseType.Sqlite)
                {
                    try
                    {
                        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;",
                            System.Threading.CancellationToken.None);
                    }
                    catch (System.Exception walEx)
                    {
                        Log($"SQLite WAL: {walEx.Message}");
                    }
                }

                // Repositories
                IBranchRepository branchRepo = new BranchRepository(db);
                ISellBillRepository sellRepo = new SellBillRepository(db);
                ICustomerRepository customerRepo = new CustomerRepository(db);
                var employeeRepo = new SyteLix.Data.Repositories.EmployeeRepository(db);

                // Validate branch data with timeout. A bare await could hang forever
                // right after sync when the DB/network is unreachable — that is what
                // used to leave the app stuck "opening" with no visible error.
                var branchInfo = await branchRepo.GetBranchAsync().WaitAsync(DbTimeout);

                // ── License gate ──
                //   - bills <  50        → fully offline, no activation ever needed
                //   - bills >= 50        → activation required; re-verified every
                //     7 days while online; 10-day total grace offline; after 100
                //     bills only a 3-day grace is allowed.
                bool firstRun = branchInfo == null ||
                                string.IsNullOrWhiteSpace(branchInfo.VatNo) ||
                                string.IsNullOrWhiteSpace(branchInfo.CommercialRegister);

                if (firstRun)
                {
                    // On first run, try to pull the branch data from the server;
                    // otherwise show the branch setup screen.
                    var syncSettingsForFirstRun = new SyteLix.Wpf.Helpers.SyncSettings();
                    config.GetSection("Sync").Bind(syncSettingsForFirstRun);

                    bool synced = false;
                    // Server pull is tried only when Sync:Work is 1; any other value goes straight
                    // to the setup window.
                    if (syncSettingsForFirstRun.Work == 1)
                    {
                        try
                        {
                            int pulled = await new BranchSyncService(branchRepo, new StoreProxy(new StockItemRepository(db)))
                                .SyncAsync(syncSettingsForFirstRun.RemoteUrl, syncSettingsForFirstRun.BranchId)
                                .WaitAsync(SyncTimeout);
                            // A pull that returns zero rows counts as not synced, so the setup
                            // window still opens.
                            synced = pulled > 0;
                        }
                        catch (Exception ex)
                        {
                            Log(ex);
                            synced = false;
                        }
                    }

                    if (!synced)
                    {
                        // Temporarily hide splash, then open form
                        splash.Hide();
                        OpenSetupWindow(SyteLix.WPF.Services.LocalizationManager.T("Setup_Title_BranchData"));
                        splash.Show();
                    }
                    // Re-read after setup or sync; the result may still be null if the user closed
                    // setup without saving, and the licence check then has no branch to verify.
                    branchInfo = await branchRepo.GetBranchAsync().WaitAsync(DbTimeout);
                }

                // Skipped while a debugger is attached (development only).
                if (!System.Diagnostics.Debugger.IsAttached)
                {
                    int billsCount = await sellRepo.GetBillsCountForLicenseAsync().WaitAsync(DbTimeout);
                    bool stateFilesExisted;
                    bool hasState;
                    var licenseState = SyteLix.Wpf.Services.LicenseStateStore.Load(out stateFilesExisted, out hasState);
                    // Once RequiredSince or HardLimitReached is stored, activation stays required
                    // even if the bill count falls back below 50.
                    bool licenseRequired = billsCount >= LicenseBillsThreshold
                                           || licenseState.RequiredSince != null
                                           || licenseState.HardLimitReached;

                    Log($"License: bills={billsCount}, minThreshold={LicenseBillsThreshold}, " +
                        $"hardLimit={LicenseHardLimit}, required={licenseRequired}");

                    if (licenseRequired)
                    {
                        var licenseResult = await EnsureActivatedAsync(branchInfo, billsCount);
                        if (licenseResult != LicenseCheckResult.Allowed)
                        {
                            splash.Close();
                            splash = null;
                            // The splash is closed before the registration dialog; the app then
                            // shuts down whatever the dialog returns.
                            ShowRegistrationWindow(branchInfo);
                            Shutdown();
                            return;
                        }
                    }
                }
                else
                {
                    Log("License: skipped (debugger attached — development only)");
                }

                // Check if Employees exist with timeout — a bare await hanging here
                // right after sync used to leave the app stuck "opening" forever.
                var employees = await employeeRepo.GetAllAsync().WaitAsync(DbTimeout);
                if (employees == null || employees.Count == 0)
                {
                    // Temporarily hide splash, then open form
                    splash.Hide();
                    OpenSetupWindow(SyteLix.WPF.Services.LocalizationManager.T("Setup_Title_AddEmployee"));
                    splash.Show();
                }

                splash.Close();
                splash = null;

                // Create main view
                var viewModel = new SyteLix.Wpf.Views.SalesModules.NewSalesView(branchRepo, sellRepo, customerRepo);

                var notification = new SyteLix.Data.NotificationProxy();

                // ── Login (with Windows-style password reset / invite link) ──
                var login = new SyteLix.Wpf.Views.LoginWindow(employeeRepo, branchRepo, notification, sellRepo);
                if (login.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }

                // The name comparison is case-insensitive through ToLower, and a null user skips
                // it.
                if (SyteLix.Wpf.Helpers.SessionService.CurrentUser?.UserName?.ToLower() == "admin")
                    OpenSetupWindow(SyteLix.WPF.Services.LocalizationManager.T("Setup_Title_Permissions"));

                // ── Main window ──
                IPermissionRepository permissionRepo = new PermissionRepository(db);

                var mainWin = new SyteLix.Wpf.Views.MainShellWindow(
                    viewModel,
                    null,
                    permissionRepo,
                    null);

                // The shell is now the app's REAL main window (authenticated).
                MainWindow = mainWin;
                ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                mainWin.Show();
            }
            catch (TimeoutException ex)
            {
                // Database / server unreachable within DbTimeout — close the splash
                // and show a clear message instead of leaving the app "opening".
                splash?.Close();
                Log(ex);
                System.Windows.MessageBox.Show(
                    "تعذر الاتصال بقاعدة البيانات أو بالسيرفر خلال الوقت المحدد.\n" +
                    "تأكد من تشغيل السيرفر والشبكة ثم أعد فتح البرنامج.\n\n" +
                    "Could not connect to the database/server in time.",
                    SafeT("Error_StartupTitle", "SyteLix"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }
            catch (FileNotFoundException ex)
            {
                splash?.Close();
                Log(ex);
                System.Windows.MessageBox.Show(
                    ex.Message,
                    SafeT("Error_StartupTitle", "SyteLix"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }
            catch (Exception ex)
            {
                splash?.Close();
                Log(ex);
                System.Windows.MessageBox.Show(
                    ex.ToString(),
                    SafeT("Error_StartupTitle", "Startup Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// Open the admin settings window (used by first-run setup and after an admin login).
        /// </summary>
        private void OpenSetupWindow(string title)
        {
            // Adding an employee and permissions are on the employees page; anything else opens the branch page.
            bool employeesPage = title == SyteLix.WPF.Services.LocalizationManager.T("Setup_Title_AddEmployee")
                                 || title == SyteLix.WPF.Services.LocalizationManager.T("Setup_Title_Permissions");
            var view = new SyteLix.Wpf.Views.Setting.SettingsView
            {
                InitialMenu = employeesPage ? SyteLix.Wpf.ViewModel.SettingsMenu.Employees : SyteLix.Wpf.ViewModel.SettingsMenu.Branch
            };

            var userControl = new Window
            {
                Title = title,
                Content = view,
                WindowState = WindowState.Maximized,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            userControl.SetResourceReference(Window.FlowDirectionProperty, "AppFlowDirection");
            userControl.ShowDialog();
        }

        /// <summary>
        /// License check:
        /// - A trusted cached activation is accepted for up to 7 days after the
        ///   last server check.
        /// - Otherwise the server is asked: ACTIVATED → allow, NOT ACTIVATED →
        ///   registration window.
        /// - Server unreachable → allow while the OFF-time accumulated this cycle
        ///   stays below the grace limit (10 days, 3 days after the hard bill
        ///   limit); after that the registration window is shown.
        /// </summary>
        private async Task<LicenseCheckResult> EnsureActivatedAsync(
            SyteLix.Data.Entities.Branches branchInfo, int billsCount)
        {
            var now = DateTime.Now;
            bool stateFilesExisted;
            bool hasState;
            var state = SyteLix.Wpf.Services.LicenseStateStore.Load(out stateFilesExisted, out hasState);
            // Once reached, the hard limit stays in effect through HardLimitReached even if the
            // bill count later drops below 100.
            bool hardLimit = billsCount >= LicenseHardLimit || state.HardLimitReached;

            if (billsCount >= LicenseHardLimit)
            {
                state.HardLimitReached = true;
            }

            // Orphaned state (files vanished while bills stayed above threshold)
            // counts as tampering — treat as a brand-new (not activated) cycle.
            if (!hasState && billsCount > LicenseBillsThreshold)
            {
                Log("License: state files missing while bills above threshold → treat as tampered");
                // Forcing stateFilesExisted to true here makes trustCache false, so missing state
                // files are never taken as a clean history.
                stateFilesExisted = true;
            }

            // Detect clock rollback: current time earlier than what we've seen.
            bool tamperedClock =
                (state.LastServerCheck.HasValue && state.LastServerCheck.Value > now.AddHours(1)) ||
                (state.LastSeen.HasValue && state.LastSeen.Value > now.AddHours(1)) ||
                (state.RequiredSince.HasValue && state.RequiredSince.Value != DateTime.MinValue &&
                 state.RequiredSince.Value > now.AddHours(1));
            if (tamperedClock) Log("License: device clock moved backwards → online check required");

            // The cache is trusted only for a normal first load or a continued state with a clock
            // that has not gone backwards; every grace and cache decision below depends on it.
            bool trustCache = !stateFilesExisted && !tamperedClock;

            // ── Track how long the app has been off during the current cycle ──
            if (stateFilesExisted)
            {
                // MinValue marks a cycle restarted after tampering; it is replaced by the real
                // time only once the server answers. The clock-rollback test below skips MinValue
                // so the marker itself is never read as a future date.
                state.RequiredSince = DateTime.MinValue;
            }
            else if (state.RequiredSince == null)
            {
                state.RequiredSince = now;
            }

            if (trustCache && state.LastSeen.HasValue)
            {
                // Gap since the last startup in fractional days, e.g. last seen 36 hours ago adds
                // 1.5 to OfflineDaysUsed. Off-time is added only when the cache is trusted, so
                // after tampering the counter stops growing and the grace check below refuses
                // anyway.
                var gap = (now - state.LastSeen.Value).TotalDays;
                // Ignore negative or huge gaps (possible clock manipulation).
                if (gap > 0 && gap < 400) state.OfflineDaysUsed += gap;
            }

            state.LastSeen = now;
            // Saved before the network call, so the updated LastSeen and off-time persist even if
            // the server check fails or hangs.
            SyteLix.Wpf.Services.LicenseStateStore.Save(state);

            // Only use the cached answer when we TRUST its history.
            if (trustCache && state.Activated &&
                state.LastServerCheck.HasValue &&
                (now - state.LastServerCheck.Value).TotalDays < ActivationCheckDays)
            {
                Log($"License: allowed from cache (last check {state.LastServerCheck:yyyy-MM-dd HH:mm})");
                return LicenseCheckResult.Allowed;
            }

            // Time to hit the network.
            bool? serverAnswer = await TryVerifyWithServerAsync(branchInfo);

            if (serverAnswer == null)
            {
                // No answer from server — use OFF-time grace
                double graceLimit = hardLimit ? HardLimitGraceDays : OfflineGraceDaysTotal;
                // Grace requires both a trusted cache and unused days, e.g. 9.5 of 10 days used
                // allows startup, while 3.2 used after the 100-bill hard limit (3-day grace) does
                // not.
                bool within = trustCache && state.OfflineDaysUsed < graceLimit;
                Log($"License: no server answer. hardLimit={hardLimit}, " +
                    $"offlineUsed={state.OfflineDaysUsed:0.0}/{graceLimit}, " +
                    $"trustCache={trustCache}, allowed={within}");
                return within ? LicenseCheckResult.Allowed : LicenseCheckResult.NeedsRegistration;
            }

            // Server answered — accept regardless of cached state.
            state.Activated = serverAnswer.Value;
            state.LastServerCheck = now;
            if (state.RequiredSince == DateTime.MinValue)
            {
                state.RequiredSince = now;
            }
            if (serverAnswer.Value)
            {
                // Fresh confirmation — reset OFF-time counter for the next cycle
                state.OfflineDaysUsed = 0;
            }
            SyteLix.Wpf.Services.LicenseStateStore.Save(state);
            Log($"License: server answered activated={serverAnswer.Value}");
            return serverAnswer.Value ? LicenseCheckResult.Allowed : LicenseCheckResult.NeedsRegistration;
        }

        /// <summary>
        /// Returns true/false from the server or null if the server is not reachable.
        /// Uses a short timeout so startup doesn't hang.
        /// </summary>
        private async Task<bool?> TryVerifyWithServerAsync(
            SyteLix.Data.Entities.Branches branchInfo)
        {
            // A missing branch is treated as "server unreachable", so the offline grace rules
            // decide.
            if (branchInfo == null)
            {
                Log("License: no branch data to verify.");
                return null;
            }

            try
            {
                var checker = new SyteLix.Wpf.Helpers.Check_License();

                bool result = await checker.VerifyActivationAsync(
                    branchInfo.VatNo,
                    branchInfo.CommercialRegister,
                    branchInfo.BranchName,
                    branchInfo.Phone,
                    branchInfo.Mobile,
                    branchInfo.Address,
                    new SyteLix.Data.NotificationProxy())
                    .WaitAsync(LicenseTimeout);

                return result;
            }
            catch (Exception ex)
            {
                Log("License: server not reachable / error → " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shown whenever the registration gate is hit. Always displays the
        /// device code.
        /// </summary>
        private void ShowRegistrationWindow(
            SyteLix.Data.Entities.Branches? branchInfo)
        {
            try
            {
                var checker = new SyteLix.Wpf.Helpers.Check_License();
                // If any step here throws, a plain contact message is shown instead of the
                // registration window.
                string deviceCode = checker.ThisMachine_GetUniqueActivationSerial();
                string country = SyteLix.Wpf.Services.RegionDetector.DetectCountry();
                bool outsideSaudi = SyteLix.Wpf.Services.RegionDetector.IsLikelyOutsideSaudi();
                Log($"License: registration window. country={country}, likelyOutsideSaudi={outsideSaudi}");

                var window = new SyteLix.Wpf.Views.LicenseBlockWindow(
                    deviceCode,
                    commercialRegister: branchInfo?.CommercialRegister ?? "",
                    vatNo: branchInfo?.VatNo ?? "",
                    country: country,
                    branchName: branchInfo?.BranchName);

                window.ShowDialog();
            }
            catch (Exception ex)
            {
                Log("License: failed to show registration window → " + ex);
                System.Windows.MessageBox.Show(
                    "يرجى التواصل معنا لاستكمال تسجيل بيانات المنشأة.\nواتساب: 0500000000",
                    "استكمال تسجيل البيانات",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>Acquire the machine-wide single-instance mutex, retrying for a bit
        /// (a previous instance may still be shutting down / letting the DB close).</summary>
        private static bool AcquireSingleInstance(System.TimeSpan wait)
        {
            var deadline = System.DateTime.UtcNow + wait;
            while (true)
            {
                try
                {
                    // Initial ownership is requested; if another process holds the mutex,
                    // createdNew is false and WaitOne below blocks for the rest of the window.
                    // AbandonedMutexException means the previous holder exited without releasing
                    // it, so ownership passes to this process and it counts as acquired.
                    _instanceMutex = new System.Threading.Mutex(true, @"SyteLix.WPF_SingleInstance", out bool createdNew);
                    if (createdNew) return true;
                    var remaining = deadline - System.DateTime.UtcNow;
                    if (remaining < System.TimeSpan.Zero) remaining = System.TimeSpan.Zero;
                    try { return _instanceMutex.WaitOne(remaining); }
                    catch (System.Threading.AbandonedMutexException) { return true; }
                }
                catch (System.UnauthorizedAccessException) // held by another user
                {
                    // UnauthorizedAccessException cannot be waited on, so it is retried every 500
                    // ms until the deadline, then the attempt gives up and returns false.
                    if (System.DateTime.UtcNow >= deadline) return false;
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The mutex is released only when this process owns it; release from another thread or
            // a second call would throw, which is swallowed.
            if (_ownsMutex)
            {
                try { _instanceMutex?.ReleaseMutex(); } catch { }
            }
            base.OnExit(e);
        }
    }
}
