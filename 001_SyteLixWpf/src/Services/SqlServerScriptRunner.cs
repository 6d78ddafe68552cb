using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace SyteLix.Wpf.Services;

/// <summary>
/// يطبق سكربتات الإصدار على SQL Server مع الحماية من تكرار التنفيذ.
/// كل سكربت يُنفّذ مرة واحدة فقط، ويُسجّل في جدول تاريخ داخل نفس القاعدة،
/// فمهما أعيد التشغيل من جهازك أو من جهاز العميل لا يُكرر أي سكربت.
///
/// قطعة الفصل بين الأوامر GO ليست أمرًا من SQL Server، فلا يستطيع SqlClient
/// تنفيذها مباشرة؛ لذلك نقصّ النص عليها يدويًا.
/// </summary>
public static class SqlServerScriptRunner
{
    private static readonly Regex GoSplitter = new(@"^\s*GO\s*(?:--.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    private const string HistoryTable = "__SyteLixDbScripts";
    private const string LockName = "SyteLixDbUpdate";

    /// <summary>
    /// Sorting is by file name only, ordinal and case-insensitive, so "10_a.sql" runs before
    /// "2_b.sql". Use zero-padded prefixes such as "02_", "10_".
    /// </summary>
    public static IReadOnlyList<string> OrderScripts(IEnumerable<string> files)
        => files.OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// يقرأ أسماء السكربتات المُنفّذة مسبقًا على القاعدة المستهدَفة
    /// (دون تنفيذ أي سكربت) لعرضها قبل التحديث.
    /// </summary>
    public static async Task<HashSet<string>> GetAppliedScriptsAsync(
        string connectionString, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);
        // On first use this creates the history table, so even this reading call can issue DDL.
        await EnsureHistoryTableAsync(conn, ct);
        return await LoadAppliedAsync(conn, null, ct);
    }

    public static async Task<SqlServerUpdateResult> RunAsync(
        string connectionString,
        IEnumerable<string> scriptFiles,
        bool takeBackup = true,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var result = new SqlServerUpdateResult();
        var files = OrderScripts(scriptFiles);
        // With no files, this succeeds without connecting or taking the lock.
        if (files.Count == 0)
        {
            result.Success = true;
            return result;
        }

        SqlConnection? conn = null;
        try
        {
            conn = new SqlConnection(connectionString);
            progress?.Report("الاتصال بالسيرفر: " + conn.DataSource + " / " + conn.Database);
            await conn.OpenAsync(ct);

            progress?.Report("التأكد من عدم وجود تحديث يعمل من جهاز آخر...");
            // The lock is owned by the session, not by a transaction, so it stays held across
            // every script's own transaction until the finally block releases it or the connection
            // closes. It waits up to 60000 ms. A negative return means it was not granted in time,
            // which is read as another run holding it.
            var lockResult = await ScalarAsync<int>(conn, null,
                "DECLARE @r int; " +
                "EXEC @r = sp_getapplock @Resource = N'" + LockName + "', @LockMode = 'Exclusive', " +
                "@LockOwner = 'Session', @LockTimeout = 60000; " +
                "SELECT @r;", ct);
            if (lockResult < 0)
            {
                result.GeneralError = "يوجد تحديث لقاعدة البيانات يعمل الآن من جهاز آخر. انتظر حتى ينتهي ثم أعد المحاولة.";
                return result;
            }

            // The history table is read only after the lock is held, so two machines cannot both
            // see the same script as pending.
            await EnsureHistoryTableAsync(conn, ct);
            var applied = await LoadAppliedAsync(conn, null, ct);
            // Scripts are matched on file name alone, ignoring case. Renaming a shipped script
            // makes it run again.
            var pending = files.Where(f => !applied.Contains(Path.GetFileName(f))).ToList();
            foreach (var f in files.Except(pending)) result.Skipped.Add(Path.GetFileName(f));

            if (pending.Count == 0)
            {
                progress?.Report("كل سكربتات هذا الإصدار منفّذة مسبقًا على هذه القاعدة.");
                result.Success = true;
                return result;
            }

            // A backup is taken only when at least one script is pending.
            if (takeBackup)
            {
                progress?.Report("جاري أخذ نسخة احتياطية من قاعدة البيانات على السيرفر...");
                result.BackupFile = await BackupAsync(conn, ct);
                progress?.Report("تم أخذ النسخة الاحتياطية: " + result.BackupFile);
            }

            // Stops at the first failing file. Files already done stay committed and recorded;
            // later files are not attempted.
            foreach (var file in pending)
            {
                ct.ThrowIfCancellationRequested();
                var failure = await RunFileAsync(conn, file, progress, ct);
                if (failure != null)
                {
                    result.Failure = failure;
                    return result;
                }
                result.Executed.Add(Path.GetFileName(file));
            }

            result.Success = true;
            progress?.Report($"تم تحديث قاعدة البيانات: {result.Executed.Count} سكربت.");
            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, ends up here with Success left false.
            result.GeneralError = ex.Message;
            return result;
        }
        finally
        {
            if (conn != null)
            {
                try
                {
                    // CancellationToken.None is used so that a cancelled token still lets the lock
                    // be released.
                    if (conn.State == System.Data.ConnectionState.Open)
                        await ExecAsync(conn, null,
                            "EXEC sp_releaseapplock @Resource = N'" + LockName + "', @LockOwner = 'Session';",
                            CancellationToken.None);
                }
                catch { /* تُحرَّر مع إغلاق الجلسة على أي حال */ }
                await conn.DisposeAsync();
            }
        }
    }

    private static async Task<SqlScriptFailure?> RunFileAsync(
        SqlConnection conn, string file, IProgress<string>? progress, CancellationToken ct)
    {
        var name = Path.GetFileName(file);
        // ملف ينتهي بـ .notx.sql يُنفّذ دون Transaction.
        var transactional = !name.EndsWith(".notx.sql", StringComparison.OrdinalIgnoreCase);

        var script = File.ReadAllText(file, System.Text.Encoding.UTF8);
        var batches = SplitBatches(script);

        progress?.Report($"تنفيذ {name} ({batches.Count} جزء)...");

        // Without a transaction, a failing batch leaves the earlier batches applied and no history
        // row written, so the whole file runs again next time. Such files must be safe to re-run.
        SqlTransaction? tx = transactional ? (SqlTransaction)await conn.BeginTransactionAsync(ct) : null;
        for (var i = 0; i < batches.Count; i++)
        {
            try
            {
                await ExecAsync(conn, tx, batches[i], ct);
            }
            catch (SqlException ex)
            {
                if (tx != null)
                {
                    try { await tx.RollbackAsync(CancellationToken.None); }
                    catch { /* لا يهم إن فشل الإلغاء؛ يزول مع الجلسة */ }
                }
                // BatchNumber is 1-based, and the SqlException line number counts from the start
                // of that batch, not the file.
                return new SqlScriptFailure
                {
                    FileName = name,
                    FilePath = file,
                    BatchNumber = i + 1,
                    LineNumber = ex.LineNumber,
                    BatchText = batches[i],
                    Message = ex.Message
                };
            }
        }

        // التسجيل داخل نفس الـTransaction: إن نجح السكربت سُجّل مُنفّذًا،
        // وإن فشل رُجع الكل ولم يُسجَّل شيء فيعاد المحاولة لاحقًا.
        await ExecAsync(conn, tx,
            $"INSERT INTO dbo.{HistoryTable} (ScriptName, MachineName) VALUES (@n, @m);",
            ct, new SqlParameter("@n", name), new SqlParameter("@m", Environment.MachineName));

        // The history row is committed together with the script. For a .notx.sql file it was
        // written directly with no transaction.
        if (tx != null) await tx.CommitAsync(ct);

        progress?.Report("✓ " + name);
        return null;
    }

    /// <summary>يقسّم النص على الأسطر التي تحتوي GO وحدها (حرف الفصل الشائع).</summary>
    public static List<string> SplitBatches(string script)
        => GoSplitter.Split(script)
                     .Select(b => b.Trim())
                     .Where(b => b.Length > 0)
                     .ToList();

    /// <summary>
    /// نسخة احتياطية COPY_ONLY قبل البدء.
    /// </summary>
    private static async Task<string> BackupAsync(SqlConnection conn, CancellationToken ct)
    {
        // Doubles "]" so the name stays valid inside [ ].
        var dbQuoted = conn.Database.Replace("]", "]]");
        // A bare file name with no directory, so SQL Server writes it under its own default backup
        // directory on the server. The stamp comes from the client clock.
        var fileName = $"{conn.Database}_BeforeUpdate_{DateTime.Now:yyyyMMdd_HHmmss}.bak";

        await ExecAsync(conn, null,
            "BACKUP DATABASE [" + dbQuoted + "] TO DISK = @f " +
            "WITH COPY_ONLY, INIT, NAME = N'SyteLix before update';",
            ct, new SqlParameter("@f", fileName));

        // مسار الملف الفعلي المسجّل على السيرفر (قد يختلف عن الاسم المُمرَّر).
        var actual = await ScalarAsync<string>(conn, null,
            "SELECT TOP 1 mf.physical_device_name FROM msdb.dbo.backupset bs " +
            "JOIN msdb.dbo.backupmediafamily mf ON mf.media_set_id = bs.media_set_id " +
            "WHERE bs.database_name = DB_NAME() ORDER BY bs.backup_finish_date DESC;", ct);
        // Falls back to the requested name when msdb returns nothing.
        return string.IsNullOrWhiteSpace(actual) ? fileName : actual;
    }

    private static Task EnsureHistoryTableAsync(SqlConnection conn, CancellationToken ct)
        => ExecAsync(conn, null,
            $"IF OBJECT_ID(N'dbo.{HistoryTable}', N'U') IS NULL " +
            $"CREATE TABLE dbo.{HistoryTable} (" +
            $" ScriptName  NVARCHAR(260) NOT NULL PRIMARY KEY," +
            $" AppliedAt   DATETIME2     NOT NULL DEFAULT SYSDATETIME()," +
            $" MachineName NVARCHAR(128) NULL);", ct);

    private static async Task<HashSet<string>> LoadAppliedAsync(
        SqlConnection conn, SqlTransaction? tx, CancellationToken ct)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = new SqlCommand($"SELECT ScriptName FROM dbo.{HistoryTable};", conn, tx);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) set.Add(rd.GetString(0));
        return set;
    }

    private static async Task ExecAsync(SqlConnection conn, SqlTransaction? tx, string sql,
        CancellationToken ct, params SqlParameter[] ps)
    {
        // 0 means no command timeout, so long scripts and backups are bounded only by ct.
        await using var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 0 };
        if (ps.Length > 0) cmd.Parameters.AddRange(ps);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<T> ScalarAsync<T>(SqlConnection conn, SqlTransaction? tx, string sql,
        CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 0 };
        var o = await cmd.ExecuteScalarAsync(ct);
        // A NULL result becomes default(T): 0 for int, null for string.
        return o == null || o == DBNull.Value ? default! : (T)Convert.ChangeType(o, typeof(T));
    }
}
