using Microsoft.Data.Sqlite;
using System.IO;

namespace SyteLix.Wpf.Services;

/// <summary>
/// سكربتات تحديث SQLite: نسخة احتياطية قبل التنفيذ، ثم كل ملف في Transaction واحدة،
/// مع تخطي ما هو منفّذ مسبقًا (عمود أو جدول موجود).
/// </summary>
public static class SqliteScriptRunner
{
    public sealed class Result
    {
        public int Executed { get; set; }
        public int Skipped { get; set; }
        public List<string> SkippedDetails { get; } = new();
    }

    /// <summary>
    /// Copies the database into backupDir as name_yyyyMMdd_HHmmss.db (SQLite's online backup, so
    /// WAL content is included), keeps the newest <paramref name="keep"/> copies and returns the
    /// path, or null when no backup could be made.
    /// </summary>
    public static string Backup(string connectionString, string backupDir, int keep)
    {
        try
        {
            var source = new SqliteConnectionStringBuilder(connectionString).DataSource;
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return null;

            Directory.CreateDirectory(backupDir);
            var name = Path.GetFileNameWithoutExtension(source);
            var target = Path.Combine(backupDir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.db");

            using (var from = new SqliteConnection(connectionString))
            using (var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString()))
            {
                from.Open();
                to.Open();
                from.BackupDatabase(to);
            }

            foreach (var old in new DirectoryInfo(backupDir).GetFiles(name + "_*.db")
                         .OrderByDescending(f => f.Name).Skip(Math.Max(1, keep)))
                old.Delete();
            return target;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs one .sql file in one transaction. "Already applied" errors are skipped; any other error
    /// rolls the whole file back and throws.
    /// </summary>
    public static Result RunFile(string connectionString, string file)
    {
        var result = new Result();
        using var conn = new SqliteConnection(connectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        foreach (var sql in SplitSqlScript(File.ReadAllText(file)))
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            try
            {
                cmd.ExecuteNonQuery();
                result.Executed++;
            }
            catch (Exception ex) when (IsIgnorableSqliteError(ex))
            {
                result.Skipped++;
                result.SkippedDetails.Add($"{ex.Message} | {sql.Split('\n')[0]}");
            }
            catch (Exception ex)
            {
                // The transaction rolls back when it is disposed.
                throw new InvalidOperationException($"فشل تنفيذ الأمر:\n{sql}", ex);
            }
        }
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Splits a SQL script into individual statements: strips -- comments,
    /// drops blank chunks, trims each statement. Statements end with ';'.
    /// </summary>
    internal static string[] SplitSqlScript(string script)
    {
        // A "--" inside a string literal is also cut, as is the rest of that line. Splitting
        // on ';' likewise breaks any statement containing a semicolon in a literal or trigger
        // body.
        string noComments = string.Join("\n", script.Replace("\r", "")
            .Split('\n')
            .Select(line =>
            {
                int i = line.IndexOf("--", StringComparison.Ordinal);
                return i < 0 ? line : line.Substring(0, i);
            }));

        return noComments.Split(';')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToArray();
    }

    internal static bool IsIgnorableSqliteError(Exception ex)
    {
        // Matched by message text, so the check depends on the wording of the SQLite error
        // messages.
        return ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase);
    }
}
