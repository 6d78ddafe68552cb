/*
 * Loads and saves AppSettings as indented JSON in settings.json under the roaming ApplicationData
 * SyteLix folder.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SyteLix.WPF.Services
{
    public static class SettingsService
    {
        private static readonly string Folder =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "SyteLix");

        private static readonly string FileName =
            Path.Combine(Folder, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (!Directory.Exists(Folder))
                    Directory.CreateDirectory(Folder);

                // On a first run the defaults are written to disk, so the file exists afterward.
                if (!File.Exists(FileName))
                {
                    var defaultSettings = new AppSettings();
                    Save(defaultSettings);
                    return defaultSettings;
                }

                var json = File.ReadAllText(FileName);
                // A file holding JSON null yields defaults, and properties missing from the JSON
                // keep their initializer values.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                // Any read or parse error falls back to defaults without rewriting the file, so a
                // damaged file stays where it is.
                return new AppSettings();
            }
        }

        /// <summary>
        /// Unlike Load, Save lets IO and serialization exceptions reach the caller.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            if (!Directory.Exists(Folder))
                Directory.CreateDirectory(Folder);

            var json = JsonSerializer.Serialize(
                settings,
                new JsonSerializerOptions { WriteIndented = true });

            File.WriteAllText(FileName, json);
        }
    }
}
