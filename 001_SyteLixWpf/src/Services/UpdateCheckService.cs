using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace SyteLix.Wpf.Services;

public class UpdateCheckService
{
    private readonly HttpClient _httpClient;
    // عميل منفصل للتحميل لضبط مهلته بنفسها (StallTimeout)
    // بدل المهلة العامة الثابتة للعميل العادي، حتى لا تسري مهلة قراءة version.txt
    // على تحميل ملف تحديث كبير يأخذ وقتًا طبيعيًا.
    private readonly HttpClient _downloadClient;
    private readonly string _updatesFolderUrl;
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
    private const int MaxDownloadAttempts = 5;

    public UpdateCheckService(string updatesFolderUrl)
    {
        // The no-cache headers plus the ?t= ticks query keep caches from serving a stale
        // version.txt or zip.
        var noCache = new CacheControlHeaderValue { NoCache = true, NoStore = true };

        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.CacheControl = noCache;

        _downloadClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _downloadClient.DefaultRequestHeaders.CacheControl = noCache;

        _updatesFolderUrl = updatesFolderUrl.TrimEnd('/');
    }

    public static Version GetCurrentInstalledVersion()
    {
        var asm = Assembly.GetEntryAssembly();
        var fileVersion = asm?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

        if (Version.TryParse(fileVersion, out var v))
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));

        return new Version(1, 0, 0);
    }

    public async Task<string?> CheckForUpdateAsync()
    {
        var versionUrl = $"{_updatesFolderUrl}/version.txt?t={DateTime.UtcNow.Ticks}";
        var remoteVersionString = (await _httpClient.GetStringAsync(versionUrl)).Trim();
        // Compared on major.minor.build, as the installed version is.
        var remote = Version.Parse(remoteVersionString);
        var remoteVersion = new Version(remote.Major, remote.Minor, Math.Max(remote.Build, 0));
        var currentVersion = GetCurrentInstalledVersion();
        // Only a strictly newer version is returned, as the raw trimmed string.
        return remoteVersion > currentVersion ? remoteVersionString : null;
    }

    public async Task<string> DownloadUpdateZipAsync(IProgress<string>? statusProgress = null)
    {
        var zipUrl = $"{_updatesFolderUrl}/updates.zip?t={DateTime.UtcNow.Ticks}";
        // A unique folder per download; it is deleted on any failure before rethrowing.
        var tempFolder = Path.Combine(Path.GetTempPath(), "SyteLixUpdate_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempFolder);
        var zipPath = Path.Combine(tempFolder, "updates.zip");

        try
        {
            statusProgress?.Report("جاري تحميل ملف التحديث...");
            await DownloadFileWithResumeAsync(zipUrl, zipPath, statusProgress);

            statusProgress?.Report("جاري فك ضغط الملفات...");
            var extractFolder = Path.Combine(tempFolder, "extracted");
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractFolder));

            // قد تحتوي حزمة التحديث مباشرة على (exe/dll...) في جذرها، أو تلفّها
            // طبقة مجلد واحد باسم الإصدار.
            // ResolveContentRoot تنزل طبقة تلو أخرى ما دام المجلد يحتوي مجلدًا واحدًا
            // فقط وصفر ملفات في جذره، وتتوقف عند مجلد "_db" أو عند وجود ملف مباشر.
            return ResolveContentRoot(extractFolder);
        }
        catch
        {
            try { Directory.Delete(tempFolder, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// تحميل مع استئناف: كل محاولة تبدأ من الجزء المحلي المكتوب جزئيًا
    /// (Range: bytes=N-)، فإن انقطع التحميل نُكمل من نقطة التوقف الأخيرة
    /// لا من البداية (حتى 5 محاولات متتالية).
    /// مهلة "خمول" تقطع أي تحميل معلّق تلقائيًا بعد 60 ثانية بلا معطيات.
    /// </summary>
    private async Task DownloadFileWithResumeAsync(string url, string destinationPath, IProgress<string>? status)
    {
        // The .part file lives in a fresh temp folder per call, so resuming works only across
        // attempts within one call.
        var partPath = destinationPath + ".part";
        Exception? lastError = null;

        for (int attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            // A new 60 s stall window for each attempt. Reads push it forward; the client itself
            // has no timeout.
            using var stallCts = new CancellationTokenSource(StallTimeout);
            try
            {
                // The bytes already on disk become the Range start, e.g. 3,000,000 gives
                // "bytes=3000000-".
                long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (existing > 0)
                    request.Headers.Range = new RangeHeaderValue(existing, null);

                using var response = await _downloadClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, stallCts.Token);

                // الخادم لا يدعم Range (200 بدل 206): نعود للبداية.
                if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                    existing = 0;

                response.EnsureSuccessStatusCode();

                // On a 206 response ContentLength is the remaining bytes, e.g. 3,000,000 held plus
                // 7,000,000 remaining gives 10,000,000. An unknown length leaves total 0, which
                // gives megabyte-only progress and no completeness check.
                long total = existing + (response.Content.Headers.ContentLength ?? 0);

                await using var input = await response.Content.ReadAsStreamAsync(stallCts.Token);
                await using (var output = new FileStream(partPath,
                    existing > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    long done = existing;
                    int lastPercent = -1;
                    int read;
                    while ((read = await input.ReadAsync(buffer, stallCts.Token)) > 0)
                    {
                        // أي بيانات واردة تعني أن "الخمول" انتهى.
                        stallCts.CancelAfter(StallTimeout);

                        await output.WriteAsync(buffer.AsMemory(0, read));
                        done += read;

                        if (total > 0)
                        {
                            // Computed in long before the cast and reported only when the whole
                            // percent changes.
                            var percent = (int)(done * 100 / total);
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                status?.Report($"جاري تحميل ملف التحديث... {percent}%  " +
                                               $"({done / 1048576.0:N1} / {total / 1048576.0:N1} ميجابايت)");
                            }
                        }
                        else
                        {
                            status?.Report($"جاري تحميل ملف التحديث... {done / 1048576.0:N1} ميجابايت");
                        }
                    }

                    // قطع صامت قبل اكتمال المحتوى المعلن يُعامل كانقطاع فعلي.
                    if (total > 0 && done < total)
                        throw new IOException("انقطع التحميل قبل اكتمال الملف.");
                }

                // اكتمل: نقل الجزء المحلي إلى الاسم النهائي (يستبدل أي ملف قديم).
                File.Move(partPath, destinationPath, overwrite: true);
                Log($"التحميل: اكتمل ({new FileInfo(destinationPath).Length:N0} بايت)");
                return;
            }
            catch (Exception ex) when (IsRetryableDownloadError(ex))
            {
                lastError = ex;
                Log($"التحميل: فشلت المحاولة {attempt} - {ex.Message}");
                if (attempt == MaxDownloadAttempts)
                    break;

                status?.Report($"انقطع الاتصال، إعادة المحاولة ({attempt + 1}/{MaxDownloadAttempts})...");
                // Back-off of 5, 10, 15 and 20 s; there is no delay after the fifth attempt.
                await Task.Delay(TimeSpan.FromSeconds(5 * attempt));
            }
        }

        throw new IOException(
            $"تعذر تحميل ملف التحديث بعد {MaxDownloadAttempts} محاولات.\n{lastError?.Message}",
            lastError);
    }

    /// <summary>
    /// 4xx responses are final; 5xx, network errors and stall cancellations
    /// (OperationCanceledException) are retried. Any other exception type propagates at once.
    /// </summary>
    private static bool IsRetryableDownloadError(Exception ex)
    {
        // خطأ 4xx من الخادم لا يُصلح بإعادة المحاولة.
        if (ex is HttpRequestException { StatusCode: { } code } &&
            (int)code is >= 400 and < 500)
            return false;

        return ex is HttpRequestException or IOException or OperationCanceledException;
    }

    /// <summary>
    /// يهبط طبقات التغليف ما دام المجلد يحوي مجلدًا فرعيًا واحدًا بلا ملفات
    /// مباشرة في جذره، إلا إن كان ذلك المجلد هو "_db".
    /// </summary>
    private static string ResolveContentRoot(string folder)
    {
        while (true)
        {
            // Example: extracted/v2/ holding only the app files resolves to extracted/v2. A lone
            // "_db" folder is never entered.
            var files = Directory.GetFiles(folder);
            var dirs = Directory.GetDirectories(folder);

            if (files.Length == 0 && dirs.Length == 1 &&
                !Path.GetFileName(dirs[0]).Equals("_db", StringComparison.OrdinalIgnoreCase))
            {
                folder = dirs[0];
                continue;
            }

            return folder;
        }
    }

    public async Task ApplyDatabaseUpdatesAsync(string extractedFolder, string connectionString, bool isSqlServer)
    {
        var dbFolder = Path.Combine(extractedFolder, "_db");
        if (!Directory.Exists(dbFolder)) return;

        var sqlFiles = Directory.GetFiles(dbFolder, "*.sql")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (sqlFiles.Length == 0) return;

        if (isSqlServer)
        {
            // No history is kept on this path, so every script runs on each call. Scripts must
            // tolerate re-running beyond the errors that IsSqlServerAlreadyExists ignores.
            foreach (var sqlFile in sqlFiles)
            {
                try
                {
                    var sql = await File.ReadAllTextAsync(sqlFile, System.Text.Encoding.UTF8);
                    await ExecuteSqlServerScriptAsync(sql, connectionString);
                    Log($"قاعدة البيانات: تم تنفيذ {Path.GetFileName(sqlFile)}");
                }
                catch (Exception ex)
                {
                    Log($"قاعدة البيانات: فشل {Path.GetFileName(sqlFile)} - {ex.Message}");
                    // The first failure stops the remaining files; the message carries the file
                    // name.
                    throw new InvalidOperationException(
                        $"فشل تحديث قاعدة البيانات في الملف {Path.GetFileName(sqlFile)}:\n{ex.Message}", ex);
                }
            }
        }
        else
        {
            var cs = NormalizeSqliteConnection(connectionString);
            await Task.Run(() =>
            {
                // نسخة احتياطية تلقائية قبل تنفيذ سكربتات الإصدار.
                var backup = SqliteScriptRunner.Backup(cs,
                    Path.Combine(AppContext.BaseDirectory, "Backup"), 5);
                if (backup != null) Log($"قاعدة البيانات: نسخة احتياطية {backup}");

                foreach (var sqlFile in sqlFiles)
                {
                    try
                    {
                        var r = SqliteScriptRunner.RunFile(cs, sqlFile);
                        Log($"قاعدة البيانات: تم تنفيذ {Path.GetFileName(sqlFile)} "
                            + $"(نُفّذ {r.Executed}، تُخطّي {r.Skipped})");
                    }
                    catch (Exception ex)
                    {
                        Log($"قاعدة البيانات: فشل {Path.GetFileName(sqlFile)} - {ex.Message}");
                        throw new InvalidOperationException(
                            $"فشل تحديث قاعدة البيانات في الملف {Path.GetFileName(sqlFile)}:\n{ex.Message}", ex);
                    }
                }
            });
        }
    }

    /// <summary>
    /// نص اتصال SQLite من النسخة المنشورة: يُكمل المصدر (Data Source)
    /// إلى مسار مطلق داخل مجلد البرنامج، ويتأكد من وجود الملف،
    /// ويفتح القاعدة للقراءة والكتابة.
    /// </summary>
    private static string NormalizeSqliteConnection(string connectionString)
    {
        var b = new SqliteConnectionStringBuilder(connectionString);

        if (string.IsNullOrWhiteSpace(b.DataSource))
            throw new InvalidOperationException(
                "نص الاتصال لا يحتوي على مسار قاعدة البيانات (Data Source).");

        // A relative Data Source is resolved against the program folder, not the current
        // directory.
        if (!Path.IsPathRooted(b.DataSource))
            b.DataSource = Path.Combine(AppContext.BaseDirectory, b.DataSource);

        if (!File.Exists(b.DataSource))
            throw new FileNotFoundException(
                "لم يتم العثور على قاعدة البيانات في المسار:\n" + b.DataSource);

        // ReadWrite does not create a database file, which keeps to the existence check above.
        b.Mode = SqliteOpenMode.ReadWrite;
        return b.ToString();
    }

    private static async Task ExecuteSqlServerScriptAsync(string sqlScript, string connectionString)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        // Only a line holding GO alone, ignoring case, separates batches here.
        var batches = System.Text.RegularExpressions.Regex.Split(sqlScript,
            @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
        foreach (var batch in batches)
        {
            if (string.IsNullOrWhiteSpace(batch)) continue;
            try
            {
                await using var command = new SqlCommand(batch, connection);
                command.CommandTimeout = 0;
                await command.ExecuteNonQueryAsync();
            }
            catch (SqlException ex) when (IsSqlServerAlreadyExists(ex.Message))
            {
                // الكائن موجود مسبقًا: لا بأس.
            }
        }
    }

    private static bool IsSqlServerAlreadyExists(string message)
    {
        var m = (message ?? "").ToLowerInvariant();
        // Matches English message text after lowercasing.
        return m.Contains("already exists") ||
               m.Contains("there is already an object") ||
               m.Contains("column names in each table must be unique");
    }

    public void ApplyFilesUpdateAndRestart(string extractedFolder)
    {
        // Makes a PowerShell single-quoted literal with ' doubled, e.g. a'b becomes 'a''b'.
        string Q(string s) => "'" + s.Replace("'", "''") + "'";

        // احذف مجلد _db حتى لا يُنسخ مع ملفات البرنامج.
        var dbFolder = Path.Combine(extractedFolder, "_db");
        // Removed first so robocopy /E does not copy the scripts into the program folder.
        if (Directory.Exists(dbFolder)) Directory.Delete(dbFolder, recursive: true);

        var targetFolder = AppContext.BaseDirectory.TrimEnd('\\');
        var exePath = Environment.ProcessPath!;
        var currentPid = Environment.ProcessId;

        // نصعد من مجلد المحتوى إلى المجلد المؤقت SyteLixUpdate_ نفسه،
        // ليحذفه سكربت الاستمرار بالكامل بعد نجاح النسخ.
        var stagingFolder = extractedFolder;
        // Climbs until a folder named SyteLixUpdate_* or the drive root.
        while (true)
        {
            var parent = Path.GetDirectoryName(stagingFolder);
            if (parent == null || Path.GetFileName(stagingFolder).StartsWith("SyteLixUpdate_", StringComparison.OrdinalIgnoreCase))
                break;
            stagingFolder = parent;
        }

        var script =
$@"
$log = {Q(LogPath)}
try {{
    Wait-Process -Id {currentPid} -Timeout 60 -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 1
    robocopy {Q(extractedFolder)} {Q(targetFolder)} /E /R:5 /W:1 /NP /NFL /NDL /NJH /NJS | Out-Null
    if ($LASTEXITCODE -ge 8) {{ throw ""robocopy failed, code $LASTEXITCODE"" }}
    if ({Q(Path.GetFileName(stagingFolder))} -like 'SyteLixUpdate_*') {{
        Remove-Item -LiteralPath {Q(stagingFolder)} -Recurse -Force -ErrorAction SilentlyContinue
    }}
    ""$(Get-Date) : الملفات: تم التحديث بنجاح"" | Out-File -FilePath $log -Append -Encoding utf8
}} catch {{
    ""$(Get-Date) : الملفات: فشل التحديث - $_"" | Out-File -FilePath $log -Append -Encoding utf8
}}
Start-Process -FilePath {Q(exePath)} -WorkingDirectory {Q(targetFolder)}
";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. This
        // avoids quoting the whole script on the command line.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // إن كان مجلد البرنامج محميًا (Program Files إلخ) ارفع الصلاحيات.
        if (!IsDirectoryWritable(targetFolder)) startInfo.Verb = "runas";

        try
        {
            // A declined elevation prompt surfaces as Win32Exception.
            Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // رفض الصلاحيات لا يجب أن يطيح بالتطبيق: نبقيه شغالاً.
            System.Windows.MessageBox.Show(
                "لم يتم التحديث لأنه يحتاج صلاحية المدير.\n" +
                "أعد المحاولة واضغط (نعم) عند طلب الصلاحية.",
                "تحديث النظام");
            return;
        }

        // Exits only after the script has started, so its Wait-Process sees this PID end.
        Environment.Exit(0);
    }

    private static bool IsDirectoryWritable(string dir)
    {
        try
        {
            // DeleteOnClose removes the probe file; any failure counts as not writable.
            using var fs = File.Create(Path.Combine(dir, ".sp_write_test"), 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The PowerShell script appends to this same file. Log ignores write failures.
    /// </summary>
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "SyteLixUpdate.log");
    private static void Log(string message)
    {
        try { File.AppendAllText(LogPath, $"{DateTime.Now} : {message}{Environment.NewLine}", System.Text.Encoding.UTF8); } catch { }
    }
}
