/*
 * Holds the settings that SettingsService stores in settings.json, with the property initializers
 * acting as first-run defaults.
 */
using System;

namespace SyteLix.WPF.Services
{
    public class AppSettings
    {
        public string DatabaseType { get; set; } = "Sqlite";
        /// <summary>
        /// A relative path; DbCheckService.CheckAsync resolves it against the application folder
        /// and creates the Data folder if needed.
        /// </summary>
        public string SqliteConnection { get; set; } = @"Data Source=Data\SyteLix.db";
        public string SqlServerConnection { get; set; } = "";
        public string RemoteUrl { get; set; } = "https://yourserver.com/";
        public int BranchId { get; set; } = 1;


        //زر تذكرني
        public bool RememberMe { get; set; } = true;

        //اسم المستخدم للمزامنة
        public string UserName { get; set; } = "";

        // آخر فحص للتفعيل
        public DateTime? LastActivationCheckDate { get; set; }

        // حالة التفعيل المخزنة محلياً
        public bool IsActivatedCached { get; set; } = false;
    }
}
