using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using SyteLix.Data.Database;
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SyteLix.WPF.Services
{
    /// <summary>
    /// The Database section of appsettings.json (Type, SqliteConnection, SqlServerConnection) as the
    /// login's connection window edits it: read as App reads it, tested without creating anything,
    /// and written back into the same file with its other sections left as they are.
    /// </summary>
    internal static class ConnectionSettings
    {
        /// <summary>The file App and DbContextFactory read, beside the program.</summary>
        internal static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

        internal static (string type, string sqlite, string sqlServer) Load(string file)
        {
            var config = new ConfigurationBuilder().AddJsonFile(file, optional: false).Build();
            return (config["Database:Type"] ?? "Sqlite",
                    config["Database:SqliteConnection"] ?? "",
                    config["Database:SqlServerConnection"] ?? "");
        }

        internal static void Save(string file, string type, string sqlite, string sqlServer)
        {
            var root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            if (root["Database"] is not JsonObject db)
                root["Database"] = db = new JsonObject();
            db["Type"] = type;
            db["SqliteConnection"] = sqlite;
            db["SqlServerConnection"] = sqlServer;
            File.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
        }

        /// <summary>
        /// Opens the typed database as App would (a SQLite file must already exist and is opened
        /// read-write, never created) and checks its connection and tables with
        /// DbCheckService.CheckContextAsync, whose message names the database.
        /// </summary>
        internal static async Task<(bool success, string message)> TestAsync(string type, string sqlite, string sqlServer)
        {
            try
            {
                var dbType = Enum.Parse<DatabaseType>(type, true);
                var connectionString = sqlServer;
                if (dbType == DatabaseType.Sqlite)
                {
                    // As App.GetSqliteConnection: a relative path is beside the program, and
                    // Mode=ReadWrite opens the file but never creates it.
                    var builder = new SqliteConnectionStringBuilder(sqlite) { Mode = SqliteOpenMode.ReadWrite };
                    builder.DataSource = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.DataSource));
                    connectionString = builder.ToString();
                }
                using var context = new DatabaseProvider().Create(dbType, connectionString);
                return await DbCheckService.CheckContextAsync(context);
            }
            catch (Exception ex)
            {
                return (false, DbCheckService.DescribeException(ex));
            }
        }
    }
}
