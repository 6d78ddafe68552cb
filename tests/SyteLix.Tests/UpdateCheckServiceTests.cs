using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.FileProviders;
using SyteLix.Wpf.Services;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The update check against an updates folder (version.txt, updates.zip) that the test serves on
/// loopback, as the ⚙ button and UpdateWindow call UpdateCheckService.
/// </summary>
public class UpdateCheckServiceTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"sytelix-updates-{Guid.NewGuid():N}");
    private WebApplication _server;

    private string Url => _server.Urls.First() + "/desktopupdates";
    private string Served(string name) => Path.Combine(_folder, "desktopupdates", name);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "desktopupdates"));
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port. The bound address is known only after StartAsync,
        // so Url is valid only after InitializeAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        // Files are served from _folder, so its desktopupdates subfolder answers at the
        // /desktopupdates path.
        _server.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(_folder) });
        await _server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Check_offers_a_newer_version_and_not_the_installed_one()
    {
        var installed = UpdateCheckService.GetCurrentInstalledVersion();
        var service = new UpdateCheckService(Url);

        // Raises only the build number, e.g. installed 1.4.2 offers 1.4.3. The trailing CRLF
        // checks that line endings do not spoil the comparison.
        var newer = $"{installed.Major}.{installed.Minor}.{installed.Build + 1}";
        File.WriteAllText(Served("version.txt"), newer + "\r\n");
        Assert.Equal(newer, await service.CheckForUpdateAsync());

        // A four-part version.txt of the installed version is no update.
        File.WriteAllText(Served("version.txt"), installed.ToString(3) + ".0");
        Assert.Null(await service.CheckForUpdateAsync());
    }

    [Fact]
    public async Task Downloaded_package_brings_its_files_and_updates_the_database()
    {
        using (var zip = ZipFile.Open(Served("updates.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntry("1.2.0/SyteLix.Wpf.dll").Open().Dispose();
            using var w = new StreamWriter(zip.CreateEntry("1.2.0/_db/001_slogan.sql").Open());
            // Two statements in one script, in order: the column must exist before the UPDATE
            // fills it.
            w.Write("ALTER TABLE Branches ADD COLUMN Slogan TEXT;\nUPDATE Branches SET Slogan = 'أهلاً';");
        }
        using var t = new TestDb();
        var service = new UpdateCheckService(Url);

        var folder = await service.DownloadUpdateZipAsync();
        await service.ApplyDatabaseUpdatesAsync(folder, t.ConnectionString, isSqlServer: false);

        // The dll was zipped under 1.2.0/ but is expected directly in the returned folder.
        Assert.True(File.Exists(Path.Combine(folder, "SyteLix.Wpf.dll")));
        using (var conn = new SqliteConnection(t.ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Slogan FROM Branches WHERE Id = 7";
            Assert.Equal("أهلاً", cmd.ExecuteScalar());
        }
        // The backup is named after the database file plus "_", and the GUID file name keeps
        // backups from other runs out of the match.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Backup"),
            Path.GetFileNameWithoutExtension(t.Path) + "_*.db"));
        File.Delete(backup);
        // Removes the directory two levels above the returned folder, so repeated runs leave
        // nothing behind.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(folder)), recursive: true);
    }
}
