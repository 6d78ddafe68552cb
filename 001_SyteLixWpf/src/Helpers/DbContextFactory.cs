using Microsoft.Extensions.Configuration;
using SyteLix.Data.Context;
using SyteLix.Data.Database;
using System;

namespace SyteLix.WPF.Helpers
{
    public static class DbContextFactory
    {
        private static readonly IConfiguration _config;
        private static readonly DatabaseType _dbType;
        private static readonly string _connectionString;

        /// <summary>
        /// Runs once on first use; a missing appsettings.json or database throws
        /// TypeInitializationException on every later access to the class. The type and the
        /// SQLite path are read as App reads them, so both open the same database file.
        /// </summary>
        static DbContextFactory()
        {
            // ✅ قراءة الإعدادات من الملف
            _config = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            // ✅ تحديد نوع قاعدة البيانات
            _dbType = Enum.Parse<DatabaseType>(_config["Database:Type"] ?? "Sqlite", true);

            // ✅ قراءة Connection String حسب النوع
            _connectionString = _dbType == DatabaseType.SqlServer
                ? _config["Database:SqlServerConnection"]!
                : SyteLix.WPF.App.GetSqliteConnection(_config["Database:SqliteConnection"] ?? "");
        }

        /// <summary>
        /// Each call builds a new context from the same fixed settings; the caller owns and
        /// disposes it.
        /// </summary>
        public static SyteLixContext CreateContext()
        {
            var provider =  new  DatabaseProvider();
                var context= provider.Create(_dbType, _connectionString);


            return context;
        }

        // ✅ خصائص عامة للاستخدام في أماكن أخرى
        public static DatabaseType DatabaseType => _dbType;
        public static string ConnectionString => _connectionString;
    }
}
