using Microsoft.Extensions.Configuration;
using SyteLix.WPF.Services;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The login's connection window (ConnectionSettingsWindow) as it reads, tests and saves the
/// Database section through ConnectionSettings.
/// </summary>
public class ConnectionSettingsTests
{
    [Fact]
    public void Saved_connection_is_what_App_reads_and_the_other_sections_stay()
    {
        var file = Path.Combine(Path.GetTempPath(), $"sytelix-settings-{Guid.NewGuid():N}.json");
        // The save works on a copy, so the shipped file stays untouched and its other sections are
        // there to check.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), file);
        try
        {
            ConnectionSettings.Save(file, "SqlServer", @"Data Source=D:\pos\شركة.db", "Server=.;Database=Pos");

            // As App.OnStartup and DbContextFactory read it.
            var config = new ConfigurationBuilder().SetBasePath(Path.GetDirectoryName(file)).AddJsonFile(Path.GetFileName(file)).Build();
            Assert.Equal("SqlServer", config["Database:Type"]);
            Assert.Equal(@"Data Source=D:\pos\شركة.db", config["Database:SqliteConnection"]);
            Assert.Equal("Server=.;Database=Pos", config["Database:SqlServerConnection"]);
            // The Sync section in the copy must survive a save that rewrites only Database.
            Assert.Equal("http://localhost:5080/", config["Sync:RemoteUrl"]);
            Assert.Equal(("SqlServer", @"Data Source=D:\pos\شركة.db", "Server=.;Database=Pos"), ConnectionSettings.Load(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task Test_passes_an_existing_database_and_reports_a_wrong_path_without_making_it()
    {
        using (var db = new TestDb())
            Assert.True((await ConnectionSettings.TestAsync("sqlite", db.ConnectionString, "")).success);

        var folder = Path.Combine(Path.GetTempPath(), $"sytelix-missing-{Guid.NewGuid():N}");
        var path = Path.Combine(folder, "SyteLix.db");
        var (ok, message) = await ConnectionSettings.TestAsync("Sqlite", $"Data Source={path}", "");

        Assert.False(ok);
        Assert.Contains(path, message);
        // The folder name is new and random, so it exists only if TestAsync created it.
        Assert.False(Directory.Exists(folder));
    }
}
