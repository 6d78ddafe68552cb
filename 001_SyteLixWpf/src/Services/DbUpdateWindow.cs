/*
 * Shows a modal WPF window that checks an SQLite database file, lists update scripts and runs them
 * in order after a backup. RunSqlite filters and sorts the script paths, builds the window on the
 * UI thread and returns the window's Outcome once the dialog closes. When the window loads,
 * CheckDatabase runs, and its result, through SetDbStatus, decides whether the execute button is
 * enabled; in automatic mode it then starts ExecuteAsync at once. ExecuteAsync takes a backup and
 * runs each script through SqliteScriptRunner on a worker thread, and the _running flag blocks
 * closing and a second run until it finishes. Log lines go both to the on-screen log and to a text
 * file in the temp folder.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace SyteLix.Wpf.Services;

/// <summary>
/// نافذة تحديث قاعدة البيانات.
///
/// تعرض مسار قاعدة البيانات الحقيقي وحالتها، وقائمة سكربتات التحديث مرتبة بالاسم،
/// وتعرض محتوى كل سكربت، ثم تنفذها بالترتيب بعد أخذ نسخة احتياطية.
/// لا يمكن إغلاقها أثناء التنفيذ.
/// </summary>
public sealed class DbUpdateWindow : Window
{
    /// <summary>نتيجة تحديث قاعدة البيانات.</summary>
    public DbUpdateOutcome Outcome { get; private set; } = DbUpdateOutcome.Cancelled;

    /// <summary>
    /// Shared static brushes. SetDbStatus compares against the Ok instance by reference, so success
    /// must be signalled with this exact object and not with a new brush of the same colour.
    /// </summary>
    private static readonly Brush Primary = new SolidColorBrush(Color.FromRgb(11, 61, 122));
    private static readonly Brush Ok      = new SolidColorBrush(Color.FromRgb(30, 123, 58));
    private static readonly Brush Bad     = new SolidColorBrush(Color.FromRgb(176, 30, 30));
    private static readonly Brush BadBack = new SolidColorBrush(Color.FromRgb(253, 236, 236));
    private static readonly Brush Muted   = new SolidColorBrush(Color.FromRgb(95, 107, 122));
    private static readonly Brush Line    = new SolidColorBrush(Color.FromRgb(213, 219, 227));

    /// <summary>
    /// يشغّل نافذة التحديث على مسار قاعدة SQLite المحدد.
    /// يعيد النتيجة؛ <see cref="DbUpdateOutcome.NothingToRun"/> إن لم توجد أي سكربتات.
    /// عند <paramref name="requireConfirmation"/> = false تُحدَّث القاعدة تلقائياً دون انتظار ضغطة زر،
    /// مع بقاء النافذة والسجل والأخطاء كما هي.
    /// </summary>
    public static DbUpdateOutcome RunSqlite(string connectionString, IEnumerable<string> scriptFiles,
        string backupDir, bool requireConfirmation = true)
    {
        // Paths that do not exist are dropped, and the rest are sorted by file name alone,
        // ignoring case and ordinally. Scripts from different folders therefore interleave, and
        // digits compare character by character: "10_a.sql" sorts before "9_b.sql" because '1' <
        // '9'.
        var files = scriptFiles.Where(File.Exists).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
        // With no scripts left, no window is created and the caller gets NothingToRun straight
        // away.
        if (files.Count == 0) return DbUpdateOutcome.NothingToRun;

        // Without a running WPF Application there is no dispatcher to show the window on, so the
        // call fails instead of silently returning a result.
        var app = Application.Current
            ?? throw new InvalidOperationException("لا يمكن عرض نافذة تحديث قاعدة البيانات: التطبيق غير جاهز.");

        // Invoke runs the lambda on the UI thread and blocks the caller until it returns, so
        // RunSqlite can be called from a background thread and still hands back the final Outcome.
        return app.Dispatcher.Invoke(() =>
        {
            // The file list passed here is already filtered and sorted, and the window runs it in
            // exactly this order.
            var win = new DbUpdateWindow(connectionString, files, backupDir, requireConfirmation);

            // إن وُجدت نافذة ظاهرة ونشطة فهي المالك، وتظهر نافذة التحديث مودال فوقها.
            var active = app.Windows.OfType<Window>()
                .FirstOrDefault(w => !ReferenceEquals(w, win) && w.IsVisible && w.IsActive);
            if (active != null)
            {
                // Setting an owner keeps the dialog above that window and lets WPF disable it
                // while ShowDialog is open.
                win.Owner = active;
            }
            else
            {
                // بلا مالك: تُعرض النافذة فوق كل النوافذ حتى لا تختفي خلف برنامج آخر.
                win.Topmost = true;
            }
            // ShowDialog blocks until the window closes, whether from a button, the title bar or
            // the automatic close after success.
            win.ShowDialog();
            // Outcome is still Cancelled unless ExecuteAsync got far enough to set Success or
            // Failed.
            return win.Outcome;
        });
    }

    private readonly string _connectionString;
    private readonly List<string> _files;
    private readonly string _backupDir;
    private readonly bool _requireConfirmation;
    /// <summary>
    /// Full path resolved from the connection string's Data Source, relative to the current
    /// directory; it is what is shown, checked and written to the log.
    /// </summary>
    private readonly string _dbPath;

    /// <summary>
    /// True while ExecuteAsync is working; the Closing handler and ExecuteAsync itself both read it
    /// to refuse closing and a second concurrent run.
    /// </summary>
    private bool _running;

    // عناصر الواجهة
    private TextBlock _dbStatus = null!;
    private ListBox _fileList = null!;
    private TextBlock _fileInfo = null!;
    private TextBox _scriptView = null!;
    private TextBox _logBox = null!;
    /// <summary>
    /// Stays collapsed until a run fails, and each new run collapses it again.
    /// </summary>
    private Border _errorPanel = null!;
    private TextBox _errorBox = null!;
    private ProgressBar _progress = null!;
    private TextBlock _statusText = null!;
    private Button _executeBtn = null!;
    private Button _closeBtn = null!;

    private DbUpdateWindow(string connectionString, List<string> files, string backupDir, bool requireConfirmation)
    {
        _connectionString = connectionString;
        _files = files;
        _backupDir = backupDir;
        _requireConfirmation = requireConfirmation;

        // The connection string is parsed only to find the database file; the original string is
        // still what is handed to the script runner.
        var builder = new SqliteConnectionStringBuilder(connectionString);
        var ds = builder.DataSource ?? "";
        // A blank Data Source is replaced with a readable placeholder so the UI still has
        // something to show.
        _dbPath = string.IsNullOrWhiteSpace(ds) ? "(غير محدد)" : Path.GetFullPath(ds);

        Title = "تحديث قاعدة البيانات";
        Width = 1050; Height = 720;
        MinWidth = 820; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = Brushes.White;
        // The UI must be built here, before Loaded fires, because CheckDatabase and SetDbStatus
        // write to _dbStatus and _executeBtn.
        Content = BuildUi();

        // لا إغلاق أثناء التنفيذ.
        Closing += (_, e) => { if (_running) e.Cancel = true; };

        // Database checks wait for Loaded so that status text and error colours are set on
        // controls that already exist, and so the window is on screen before a long automatic run
        // begins.
        Loaded += async (_, _) =>
        {
            // Besides returning true or false, this enables or disables the execute button and
            // writes the status line.
            var dbOk = CheckDatabase();
            // Selecting the first item raises SelectionChanged, which loads that script into the
            // viewer.
            if (_files.Count > 0) _fileList.SelectedIndex = 0;

            // نسجّل في ملف التحديث مسار القاعدة وعدد السكربتات ومسار كل سكربت قبل أي تنفيذ.
            WriteUpdateLog($"قاعدة البيانات: نافذة التحديث - المسار {_dbPath} - عدد السكربتات {_files.Count}");
            // One log line per script records the exact order in which the scripts will run.
            foreach (var f in _files) WriteUpdateLog("قاعدة البيانات: سكربت " + f);

            // عند تعطيل طلب التأكيد يبدأ التحديث تلقائياً إن كانت قاعدة البيانات موجودة وسليمة،
            // بينما تبقى النافذة ظاهرة بالسجل.
            if (!_requireConfirmation && dbOk)
                await ExecuteAsync(askFirst: false);
        };
    }

    private UIElement BuildUi()
    {
        var root = new Grid { Margin = new Thickness(18) };
        // Rows in order: header, database info, script list and viewer (the only row that
        // stretches), log and error panel, status and buttons.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // العنوان
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // معلومات القاعدة
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // القوائم
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // السجل والخطأ
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // الحالة والأزرار

        // العنوان
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock
        {
            Text = "تحديث قاعدة البيانات",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Primary,
        });
        header.Children.Add(new TextBlock
        {
            Text = _requireConfirmation
                ? "راجع مسار قاعدة البيانات والسكربتات التالية، ثم اضغط \"تنفيذ التحديث\"."
                : "جاري تحديث قاعدة البيانات تلقائيًا.",
            Foreground = Muted,
            Margin = new Thickness(0, 4, 0, 0),
        });
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // معلومات قاعدة البيانات والنسخة الاحتياطية
        var infoGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // A fixed 140-unit label column keeps the values in the info rows aligned.
        infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _dbStatus = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };

        // AddInfoRow appends one RowDefinition per call, so the row indexes here must stay 0, 1,
        // 2, 3 in call order.
        AddInfoRow(infoGrid, 0, "قاعدة البيانات:", PathBox(_dbPath));
        AddInfoRow(infoGrid, 1, "حالة القاعدة:", _dbStatus);
        // Shown as a full path, so a relative backup folder is resolved against the current
        // directory, the same way as the database path.
        AddInfoRow(infoGrid, 2, "النسخة الاحتياطية:", PathBox(Path.GetFullPath(_backupDir)));
        AddInfoRow(infoGrid, 3, "عدد السكربتات:", new TextBlock { Text = _files.Count.ToString() });

        var infoBox = new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 12),
            Child = infoGrid,
        };
        Grid.SetRow(infoBox, 1);
        root.Children.Add(infoBox);

        // القوائم: ملفات السكربت + محتوى الملف
        var lists = new Grid();
        lists.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        lists.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        lists.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _fileList = new ListBox { BorderBrush = Line };
        foreach (var f in _files)
        {
            // Each item is forced left-to-right so file paths read correctly inside the
            // right-to-left window.
            var item = new StackPanel { Margin = new Thickness(2, 4, 2, 4), FlowDirection = FlowDirection.LeftToRight };
            item.Children.Add(new TextBlock { Text = Path.GetFileName(f), FontWeight = FontWeights.SemiBold });
            item.Children.Add(new TextBlock { Text = f, FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap });
            // Tag holds the full path, which ShowSelectedScript, SelectFile and
            // OpenSelectedInExplorer read back to find the file.
            _fileList.Items.Add(new ListBoxItem { Content = item, Tag = f });
        }
        // Fires both when the user clicks and when SelectFile changes the selection during a run,
        // so the viewer follows the script being executed.
        _fileList.SelectionChanged += (_, _) => ShowSelectedScript();
        Grid.SetColumn(_fileList, 0);
        lists.Children.Add(_fileList);

        var scriptHost = new DockPanel();
        _fileInfo = new TextBlock { Foreground = Muted, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.LeftToRight };
        DockPanel.SetDock(_fileInfo, Dock.Top);
        scriptHost.Children.Add(_fileInfo);
        _scriptView = CodeBox();
        scriptHost.Children.Add(_scriptView);
        Grid.SetColumn(scriptHost, 2);
        lists.Children.Add(scriptHost);

        Grid.SetRow(lists, 2);
        root.Children.Add(lists);

        // السجل ولوحة الخطأ
        var dialog = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        dialog.Children.Add(new TextBlock { Text = "سجل التنفيذ", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        _logBox = CodeBox();
        // The log has a fixed height so that the script row above it keeps the stretched space.
        _logBox.Height = 120;
        dialog.Children.Add(_logBox);

        _errorBox = CodeBox();
        _errorBox.Background = BadBack;
        _errorBox.Foreground = Bad;
        _errorBox.BorderThickness = new Thickness(0);
        _errorBox.Height = 130;
        _errorBox.TextWrapping = TextWrapping.Wrap;

        var copyError = MakeButton("نسخ الخطأ", primary: false);
        copyError.HorizontalAlignment = HorizontalAlignment.Left;
        copyError.Margin = new Thickness(0, 6, 0, 0);
        // Clipboard access can throw if another process holds the clipboard; the error is ignored
        // and the text stays visible in the box.
        copyError.Click += (_, _) => { try { Clipboard.SetText(_errorBox.Text); } catch { /* تجاهل */ } };

        var errPanel = new StackPanel();
        errPanel.Children.Add(new TextBlock
        {
            Text = "حدث خطأ أثناء تحديث قاعدة البيانات",
            Foreground = Bad,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
        });
        errPanel.Children.Add(_errorBox);
        errPanel.Children.Add(copyError);

        _errorPanel = new Border
        {
            Background = BadBack,
            BorderBrush = Bad,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 10, 0, 0),
            Child = errPanel,
            Visibility = Visibility.Collapsed,
        };
        dialog.Children.Add(_errorPanel);
        Grid.SetRow(dialog, 3);
        root.Children.Add(dialog);

        // الحالة والأزرار
        var footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Indeterminate because the number of statements is not known ahead of time; ExecuteAsync
        // shows and hides it.
        _progress = new ProgressBar { Width = 160, Height = 6, IsIndeterminate = true, Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed };
        _statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        status.Children.Add(_progress);
        status.Children.Add(_statusText);
        Grid.SetColumn(status, 0);
        footer.Children.Add(status);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };

        var openScript = MakeButton("فتح مكان السكربت", primary: false);
        openScript.Click += (_, _) => OpenSelectedInExplorer();
        _executeBtn = MakeButton("تنفيذ التحديث", primary: true);
        // askFirst is true, so a manual run always passes through the confirmation box first.
        _executeBtn.Click += async (_, _) => await ExecuteAsync(askFirst: true);
        _closeBtn = MakeButton("إلغاء التحديث", primary: false);
        // Close passes through the Closing handler, so while a run is in progress this click has
        // no effect; the button is also disabled during that time.
        _closeBtn.Click += (_, _) => Close();

        buttons.Children.Add(openScript);
        buttons.Children.Add(_executeBtn);
        buttons.Children.Add(_closeBtn);
        Grid.SetColumn(buttons, 1);
        footer.Children.Add(buttons);

        Grid.SetRow(footer, 4);
        root.Children.Add(footer);

        return root;
    }

    // مساعدات بناء الواجهة

    private static void AddInfoRow(Grid grid, int row, string label, UIElement value)
    {
        // Adds its own row definition; callers only give the index it will occupy.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var l = new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 3, 0, 3) };
        Grid.SetRow(l, row);
        Grid.SetColumn(l, 0);
        grid.Children.Add(l);

        // Gives the value the same vertical margin as its label so both sit on one baseline;
        // non-FrameworkElement values keep their own spacing.
        if (value is FrameworkElement fe) fe.Margin = new Thickness(0, 3, 0, 3);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
    }

    /// <summary>
    /// A read-only TextBox rather than a TextBlock, so the user can select and copy the path.
    /// </summary>
    private static TextBox PathBox(string text) => new()
    {
        Text = text,
        IsReadOnly = true,
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        FlowDirection = FlowDirection.LeftToRight,
        HorizontalContentAlignment = HorizontalAlignment.Right,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Read-only monospaced box with scroll bars, used for the script viewer, the log and the error
    /// text.
    /// </summary>
    private static TextBox CodeBox() => new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        FontFamily = new FontFamily("Consolas, Courier New"),
        FontSize = 12,
        FlowDirection = FlowDirection.LeftToRight,
        TextWrapping = TextWrapping.NoWrap,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        BorderBrush = Line,
        Padding = new Thickness(6),
    };

    /// <summary>
    /// primary swaps the background and foreground colours; only the execute button uses the
    /// primary style.
    /// </summary>
    private static Button MakeButton(string text, bool primary) => new()
    {
        Content = text,
        MinWidth = 120,
        Height = 34,
        Padding = new Thickness(14, 0, 14, 0),
        Margin = new Thickness(6, 0, 0, 0),
        Background = primary ? Primary : Brushes.White,
        Foreground = primary ? Brushes.White : Primary,
        BorderBrush = Primary,
        BorderThickness = new Thickness(1),
        FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
    };

    // القاعدة / السكربتات

    /// <summary>تحقق من وجود قاعدة البيانات وسلامتها. يعيد true إن كانت صالحة.</summary>
    private bool CheckDatabase()
    {
        // Checked before opening because SQLite would otherwise create a new empty database at a
        // wrong path.
        if (!File.Exists(_dbPath))
        {
            SetDbStatus("✖ القاعدة غير موجودة في هذا المسار. لن يتم التنفيذ حتى لا تُنشأ قاعدة فارغة.", Bad);
            return false;
        }

        // ملف بحجم 0 بايت ليس قاعدة صالحة.
        var size = new FileInfo(_dbPath).Length;
        // Example: a file created but never written has Length 0 and is rejected here without
        // being opened.
        if (size == 0)
        {
            SetDbStatus("✖ ملف القاعدة فارغ (0 بايت). غالبًا هذا ليس ملف القاعدة الحقيقي.", Bad);
            return false;
        }

        // الحجم وحده لا يكفي، فنفتحها للقراءة ونتحقق أنها قاعدة SQLite فيها جداول.
        try
        {
            // ReadOnly mode keeps the check from writing to the file, and Pooling off lets
            // disposing the connection actually release the file before the backup and scripts
            // open it.
            var readOnly = new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var c = new SqliteConnection(readOnly.ToString());
            c.Open();
            using var cmd = c.CreateCommand();
            // Counts user tables only; the internal sqlite_-prefixed tables are left out, so a
            // freshly initialised file still counts as empty.
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
            // count(*) comes back as a long; the null fallback keeps the cast from failing.
            var tableCount = (long)(cmd.ExecuteScalar() ?? 0L);
            if (tableCount == 0)
            {
                SetDbStatus("✖ القاعدة لا تحتوي أي جداول. غالبًا هذا ليس ملف القاعدة الحقيقي.", Bad);
                return false;
            }
            SetDbStatus($"✔ موجودة، الحجم {FormatSize(size)}، عدد الجداول {tableCount}", Ok);
            return true;
        }
        catch (Exception ex)
        {
            // A file that is not an SQLite database fails either in Open or in the query and ends
            // here, with the driver's message shown.
            SetDbStatus("✖ تعذر فتح القاعدة: " + ex.Message, Bad);
            return false;
        }
    }

    private void SetDbStatus(string text, Brush color)
    {
        _dbStatus.Text = text;
        _dbStatus.Foreground = color;

        // لا تفعيل زر التنفيذ إلا عندما تكون قاعدة البيانات صالحة (لون النجاح = صالحة).
        var ok = ReferenceEquals(color, Ok);
        // Enabling is tied to the Ok brush instance: any other brush, even an identical colour,
        // leaves the execute button disabled.
        _executeBtn.IsEnabled = ok;
        if (!ok)
        {
            SetStatus("لا يمكن تنفيذ التحديث: تحقق من مسار قاعدة البيانات.", Bad);
            // Only failures are written to the update log here; the success text stays on screen
            // only.
            WriteUpdateLog("قاعدة البيانات: " + text);
        }
    }

    /// <summary>
    /// يقرأ الملف المحدد ويعرضه: المسار والحجم وعدد الأسطر وتاريخ التعديل، ثم المحتوى باتجاه من اليسار لليمين.
    /// </summary>
    private void ShowSelectedScript()
    {
        // The pattern matches only a ListBoxItem whose Tag is a string, so an empty selection
        // simply returns.
        if (_fileList.SelectedItem is not ListBoxItem { Tag: string path }) return;

        try
        {
            var info = new FileInfo(path);
            var text = File.ReadAllText(path, Encoding.UTF8);
            // Counts '\n' separators plus one, so "a\nb\n" gives 3, because the trailing newline
            // adds an empty last line.
            var lines = text.Split('\n').Length;

            // Labels in this header are in English, and the time uses the local LastWriteTime.
            _fileInfo.Text = string.Format(
                "{0}\nSize: {1}   |   Lines: {2}   |   Modified: {3:yyyy-MM-dd HH:mm}",
                path, FormatSize(info.Length), lines, info.LastWriteTime);
            _scriptView.Text = text;
            _scriptView.ScrollToHome();
        }
        catch (Exception ex)
        {
            // When the read fails the path is still shown, and the error message replaces the
            // script text in the viewer.
            _fileInfo.Text = path;
            _scriptView.Text = "تعذر قراءة الملف: " + ex.Message;
        }
    }

    private void SelectFile(string path)
    {
        foreach (ListBoxItem item in _fileList.Items)
        {
            // Matched by Tag against the same path strings the list was built from; if nothing
            // matches, the selection is left unchanged.
            if (Equals(item.Tag, path))
            {
                _fileList.SelectedItem = item;
                _fileList.ScrollIntoView(item);
                return;
            }
        }
    }

    private void OpenSelectedInExplorer()
    {
        if (_fileList.SelectedItem is not ListBoxItem { Tag: string path }) return;
        // Explorer's "/select," switch opens the containing folder with the file highlighted; the
        // quotes keep paths with spaces intact. A failure to start Explorer is ignored.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { /* تجاهل */ }
    }

    // تنفيذ التحديث

    private async Task ExecuteAsync(bool askFirst)
    {
        // Guards against a second run started from a click while the automatic or a previous run
        // is still awaiting.
        if (_running) return;

        if (askFirst)
        {
            // Owned by this window so the confirmation stays modal to it; anything but Yes leaves
            // everything untouched.
            var confirm = MessageBox.Show(this,
                string.Format(
                    "سيتم تنفيذ {0} سكربت على قاعدة البيانات:\n{1}\n\nسيتم أخذ نسخة احتياطية قبل التنفيذ.\nهل تريد المتابعة؟",
                    _files.Count, _dbPath),
                "تأكيد تحديث قاعدة البيانات", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
        }

        // From here on the window cannot be closed and the execute button stays disabled even
        // after the run ends, so each window performs at most one update.
        _running = true;
        _executeBtn.IsEnabled = false;
        _closeBtn.IsEnabled = false;
        _progress.Visibility = Visibility.Visible;
        _errorPanel.Visibility = Visibility.Collapsed;
        // Clears only the on-screen log; the temp-folder log file keeps appending across runs.
        _logBox.Clear();

        // currentFile stays null until the first script starts, which lets BuildErrorText report a
        // failure during the backup step separately.
        string? currentFile = null;
        string? backupPath = null;
        var done = new List<string>();

        try
        {
            SetStatus("جاري أخذ نسخة احتياطية...", Primary);
            AppendLog("أخذ نسخة احتياطية...");
            // The backup runs on a worker thread, and the await resumes on the UI thread, so the
            // following AppendLog calls may touch controls. A null result is logged as a warning
            // and the scripts still run.
            backupPath = await Task.Run(() => SqliteScriptRunner.Backup(_connectionString, _backupDir, 5));
            AppendLog(backupPath != null ? "✔ النسخة الاحتياطية: " + backupPath : "⚠ لم تؤخذ نسخة احتياطية");

            foreach (var file in _files)
            {
                currentFile = file;
                // Moves the list selection to the running script, which also reloads the viewer
                // through SelectionChanged.
                SelectFile(file);
                SetStatus("جاري تنفيذ: " + Path.GetFileName(file), Primary);
                AppendLog("");
                AppendLog("▶ " + file);

                // Scripts run one at a time on a worker thread; an exception from any file jumps
                // to the catch, and the files after it are not run.
                var result = await Task.Run(() => SqliteScriptRunner.RunFile(_connectionString, file));
                AppendLog(string.Format("   ✔ نُفّذ {0} أمر، وتُخطّي {1}", result.Executed, result.Skipped));
                foreach (var detail in result.SkippedDetails)
                    AppendLog("     - تُخطّي: " + detail);

                // Added only after RunFile returns, so the done list never includes the file that
                // failed.
                done.Add(file);
            }

            // Success is set only after every file has run; the close button now means continue
            // and returns this Outcome to RunSqlite.
            Outcome = DbUpdateOutcome.Success;
            SetStatus("✔ تم تحديث قاعدة البيانات بنجاح", Ok);
            AppendLog("");
            AppendLog("✔ اكتمل تحديث قاعدة البيانات");
            _closeBtn.Content = "متابعة التحديث";

            // وضع التحديث التلقائي: انتظر قليلاً ليرى المستخدم رسالة النجاح، ثم أغلق النافذة.
            if (!_requireConfirmation)
            {
                // أطلق قفل التنفيذ قبل الإغلاق حتى لا يُلغى الإغلاق.
                _running = false;
                // _running was cleared just above, so the Close after this pause goes through the
                // Closing handler. In confirmation mode the window stays open until the user
                // closes it.
                await Task.Delay(1200);
                Close();
            }
        }
        catch (Exception ex)
        {
            // On failure the window stays open in both modes so the error can be read and copied.
            Outcome = DbUpdateOutcome.Failed;
            // Uses currentFile and done exactly as they stood when the exception was thrown.
            _errorBox.Text = BuildErrorText(ex, currentFile, backupPath, done);
            _errorPanel.Visibility = Visibility.Visible;
            AppendLog("✖ فشل: " + ex.Message);
            SetStatus("✖ فشل تحديث قاعدة البيانات، ولن يكتمل تحديث النظام", Bad);
            _closeBtn.Content = "إغلاق";

            // The file log gets the formatted summary plus ex.ToString(), which adds the exception
            // type and stack trace.
            WriteUpdateLog("قاعدة البيانات: فشل\n" + _errorBox.Text + "\n" + ex);
        }
        finally
        {
            // Runs on both paths; re-enabling only the close button leaves closing as the user's
            // only action.
            _running = false;
            _progress.Visibility = Visibility.Collapsed;
            _closeBtn.IsEnabled = true;
        }
    }

    private string BuildErrorText(Exception ex, string? file, string? backupPath, List<string> done)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("الملف: " + (file ?? "(قبل تنفيذ السكربتات - أثناء النسخة الاحتياطية)"));
        sb.AppendLine("قاعدة البيانات: " + _dbPath);
        sb.AppendLine();
        sb.AppendLine(ex.Message);
        // Walks the whole InnerException chain so that driver errors wrapped by the script runner
        // still appear, one arrow line per level.
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            sb.AppendLine("← " + inner.Message);

        sb.AppendLine();
        // Printed only when a script was running; a failure during the backup has no file to
        // report.
        if (file != null)
            sb.AppendLine("الملف الذي فشل أُلغي بالكامل (Transaction)، فلم يتغير شيء من أوامره.");
        if (done.Count > 0)
            sb.AppendLine("الملفات التي نُفّذت قبله بنجاح: " + string.Join("، ", done.Select(Path.GetFileName)));
        if (backupPath != null)
            sb.AppendLine("النسخة الاحتياطية: " + backupPath);

        return sb.ToString();
    }

    private void SetStatus(string text, Brush color)
    {
        _statusText.Text = text;
        _statusText.Foreground = color;
    }

    private void AppendLog(string line)
    {
        _logBox.AppendText(line + Environment.NewLine);
        _logBox.ScrollToEnd();

        // نسخة في ملف التحديث أيضاً لمعرفة ما كان يُنفَّذ.
        if (!string.IsNullOrWhiteSpace(line)) WriteUpdateLog("قاعدة البيانات: " + line.Trim());
    }

    // ملف تشخيص التحديث
    private static readonly string UpdateLogPath =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SyteLixUpdate.log");

    private static void WriteUpdateLog(string message)
    {
        try
        {
            // Each entry is stamped with the local time in the current culture's default format;
            // exceptions are swallowed so logging never interrupts the update.
            System.IO.File.AppendAllText(UpdateLogPath,
                $"{DateTime.Now} : {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { /* لا نترك أي شيء يوقف التحديث */ }
    }

    private static string FormatSize(long bytes)
    {
        // Values under 1 MB are shown in KB with one decimal: 500 bytes gives "0.5 KB" and 524288
        // gives "512.0 KB", while 3145728 gives "3.0 MB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes / 1024.0 / 1024.0:0.0} MB";
    }
}
