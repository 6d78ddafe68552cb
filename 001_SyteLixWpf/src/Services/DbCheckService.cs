/*
 * Checks whether the configured database can be used, and logs failures for support. CheckAsync
 * builds a context from AppSettings and turns a relative SQLite path into one under the
 * application folder. It then creates the database if needed, tests the connection and reads one
 * row from each of four core tables. CheckContextAsync runs the same connection and table checks
 * on an existing context and appends DescribeDb to its messages. Both return a success flag and a
 * message instead of throwing; DescribeException flattens the exception chain and LogError writes
 * it to a daily file under LocalApplicationData.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SyteLix.WPF.Services
{
    /// <summary>
    /// فحص الاتصال بقاعدة البيانات
    /// </summary>
    public static class DbCheckService
    {
        /// <summary>
        /// The context is returned on success and also when only the table check fails, so the
        /// caller still gets a connection; after an exception it is null.
        /// </summary>
        public static async Task<(bool success, string message, SyteLixContext? context)>
            CheckAsync(AppSettings settings)
        {
            try
            {
                // A type name that is not in DatabaseType (case ignored) throws here, and the
                // catch below returns the parse message.
                var dbType = Enum.Parse<DatabaseType>(settings.DatabaseType, true);

                string connectionString = dbType == DatabaseType.SqlServer
                    ? settings.SqlServerConnection
                    : settings.SqliteConnection;

                // An empty or whitespace connection string stops here, before any context is made.
                if (string.IsNullOrWhiteSpace(connectionString))
                    return (false, "ConnectionString غير موجود", null);

                // ✅ تحويل SQLite لمسار مطلق — عشان ما يحصل فشل اتصال بسبب مسار خاطئ
                if (dbType == DatabaseType.Sqlite)
                {
                    // Removes the Data Source= key, in any case, to leave the file path.
                    var path = connectionString.Replace("Data Source=", "", StringComparison.OrdinalIgnoreCase).Trim();

                    // Example: "Data\SyteLix.db" becomes "<app folder>\Data\SyteLix.db", so the
                    // same file is used whatever the current directory is.
                    if (!Path.IsPathRooted(path))
                        path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);

                    // ✅ نتأكد أن المجلد نفسه موجود
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                    // The string is rebuilt with the absolute path, and this is what the provider
                    // receives.
                    connectionString = $"Data Source={path}";
                }

                var provider = new DatabaseProvider();
                var context = provider.Create(dbType, connectionString);

                // ✅ يضمن إنشاء قاعدة البيانات إذا لم تكن موجودة
                await context.Database.EnsureCreatedAsync();

                // ✅ اختبار الاتصال الأساسي
                if (!await context.Database.CanConnectAsync())
                    return (false, "تعذر الاتصال بقاعدة البيانات", null);

                // ✅ التأكد من أن الجداول الأساسية موجودة
                var tableError = await CheckRequiredTablesAsync(context);
                // The table check returns the literal "true" on success and an error text
                // otherwise, so any other string is a failure.
                if (tableError != "true")
                {
                    var fullMsg = "خطأ في البيانات يرجى مراجعة الدعم الفني:\n" + tableError;
                    LogError("DbCheck", fullMsg);
                    return (false, fullMsg, context);
                }

                return (true, "تم الاتصال بقاعدة البيانات بنجاح", context);
            }
            catch (Exception ex)
            {
                // The full message chain of the exception, e.g. an outer EF error and its inner
                // provider error joined by arrows.
                var fullMsg = DescribeException(ex);
                LogError("DbCheck", fullMsg, ex);
                return (false, fullMsg, null);
            }
        }

        /// <summary>
        /// فحص الاتصال بسياق قاعدة بيانات موجود مسبقاً والتأكد من وجود الجداول الأساسية.
        /// </summary>
        public static async Task<(bool success, string message)> CheckContextAsync(SyteLixContext context)
        {
            try
            {
                // Unlike CheckAsync, this does not call EnsureCreatedAsync, so a missing database
                // is reported rather than created.
                if (!await context.Database.CanConnectAsync())
                {
                    var msg = "تعذر الاتصال بقاعدة البيانات\n" + DescribeDb(context);
                    LogError("DbCheck", msg);
                    return (false, msg);
                }

                var tableError = await CheckRequiredTablesAsync(context);
                if (tableError != "true")
                {
                    var fullMsg = "خطأ في البيانات يرجى مراجعة الدعم الفني:\n" + tableError + "\n\n" + DescribeDb(context);
                    LogError("DbCheck", fullMsg);
                    return (false, fullMsg);
                }

                return (true, "تم الاتصال بقاعدة البيانات بنجاح");
            }
            catch (Exception ex)
            {
                var msg = DescribeException(ex) + "\n\n" + DescribeDb(context);
                LogError("DbCheck", msg, ex);
                return (false, msg);
            }
        }

        /// <summary>يصف الاتصال الحالي: نوع القاعدة + السيرفر + اسم القاعدة</summary>
        public static string DescribeDb(SyteLixContext context)
        {
            // Any failure while describing yields an empty string, so callers can append the
            // result without a guard.
            try
            {
                var conn = context.Database.GetDbConnection();
                var provider = context.Database.ProviderName ?? "";
                // Maps the EF provider name to a short label; an unknown provider name is shown as
                // it is.
                var type = provider.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) ? "SQLite"
                         : provider.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) ? "SQL Server"
                         : provider;
                return $"القاعدة: {type} | {conn.DataSource} | {conn.Database}";
            }
            catch { return ""; }
        }

        /// <summary>يجلب أهم الجداول — يفشل لو الجدول ناقص</summary>
        private static async Task<string> CheckRequiredTablesAsync(SyteLixContext context)
        {
            // نختبر أهم الجداول اللي النظام يحتاجها — لو أي واحد ناقص بنوقف
            var tests = new List<(string name, Func<Task> op)>
            {
                ("الفروع (Branches)",      async () => await context.Branches.Take(1).ToListAsync()),
                ("الأصناف (StockItems)",   async () => await context.StockItems.Take(1).ToListAsync()),
                ("العملاء (Customers)",    async () => await context.Customers.Take(1).ToListAsync()),
                ("الفواتير (SellBills)",   async () => await context.SellBills.Take(1).ToListAsync()),
            };

            // Runs the probes in order and stops at the first failure, so only the first bad table
            // is reported; e.g. a failing Customers probe returns its name plus the exception
            // chain, and SellBills is not tried.
            foreach (var (name, op) in tests)
            {
                try
                {
                    await op();
                }
                catch (Exception ex)
                {
                    return $"جدول {name}: {DescribeException(ex)}";
                }
            }

            // Sentinel value that both callers compare against.
            return "true";
        }

        /// <summary>
        /// يجمع رسالة الاستثناء كاملة بالسلسلة (الرسالة + كل الـ InnerException بعدها)
        /// — عشان EF Core في الغالب يخفي السبب الحقيقي داخل InnerException
        /// </summary>
        public static string DescribeException(Exception ex)
        {
            // Walks from the outer exception down through InnerException, skipping blank messages
            // and any message already seen; e.g. messages A, B, A give "A\n← B".
            var sb = new StringBuilder();
            var seen = new HashSet<string>();
            for (var e = ex; e != null; e = e.InnerException)
            {
                var msg = e.Message?.Trim();
                if (string.IsNullOrEmpty(msg) || !seen.Add(msg)) continue;
                if (sb.Length > 0) sb.Append("\n← ");
                sb.Append(msg);
            }
            // If every message was blank, the exception type name is returned, so the text is
            // never empty.
            return sb.Length > 0 ? sb.ToString() : ex.GetType().Name;
        }

        /// <summary>مجلد السجلات: %LOCALAPPDATA%\SyteLix\Logs</summary>
        public static string LogFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyteLix", "Logs");

        /// <summary>تسجيل خطأ في ملف عشان يُرفع للدعم الفني</summary>
        public static void LogError(string source, string message, Exception? ex = null)
        {
            try
            {
                // The folder is created on each call, so the first error after install still has
                // somewhere to go.
                Directory.CreateDirectory(LogFolder);
                // One file per local day, named from the yyyyMMdd date, so entries from the same
                // day append to the same file.
                var file = Path.Combine(LogFolder, $"errors_{DateTime.Now:yyyyMMdd}.log");
                var sb = new StringBuilder();
                sb.AppendLine($"══════ {DateTime.Now:yyyy-MM-dd HH:mm:ss} | {source}");
                sb.AppendLine(message);
                // The full exception text, stack trace included, follows the message only when an
                // exception is passed.
                if (ex != null) sb.AppendLine(ex.ToString());
                sb.AppendLine();
                File.AppendAllText(file, sb.ToString(), Encoding.UTF8);
            }
            catch { /* ما يوقف البرنامج لو ما قدر يكتب — اللوق مجرد مساعد */ }
        }
    }
}
