using System.IO;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Services;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The licence gate's stored state as App.EnsureActivatedAsync reads it.
/// </summary>
public class LicenseTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"sytelix-lic-{Guid.NewGuid():N}");
    /// <summary>
    /// FilePaths is static and shared by every test, so it is kept here and put back in Dispose.
    /// </summary>
    private readonly string[] _saved = LicenseStateStore.FilePaths;

    public LicenseTests()
    {
        // A user path and a machine path, both under this test's own temp folder.
        LicenseStateStore.FilePaths = new[] { Path.Combine(_dir, "user", "license.state"), Path.Combine(_dir, "machine", "license.state") };
    }

    public void Dispose()
    {
        LicenseStateStore.FilePaths = _saved;
        // The folder may never have been created, so an IO failure on cleanup is ignored.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void State_store_tells_first_run_saved_state_and_tampered_file_apart()
    {
        var first = LicenseStateStore.Load(out bool existed, out bool hasState);
        Assert.False(existed);
        Assert.False(hasState);
        Assert.False(first.Activated);

        var seen = new DateTime(2026, 1, 15, 9, 0, 0);
        LicenseStateStore.Save(new LicenseState { RequiredSince = seen, LastSeen = seen, OfflineDaysUsed = 2.5 });
        var saved = LicenseStateStore.Load(out existed, out hasState);
        // A valid saved state still reports existed as false. Below, only the tampered file turns
        // it true.
        Assert.False(existed);
        Assert.True(hasState);
        Assert.Equal(seen, saved.RequiredSince);
        Assert.Equal(2.5, saved.OfflineDaysUsed);

        // Someone marks the state activated by hand: the signature no longer matches.
        var file = LicenseStateStore.FilePaths[0];
        // This works only while the file holds the compact text "Activated":false. Otherwise
        // nothing is replaced and the asserts below fail.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"Activated\":false", "\"Activated\":true"));
        var tampered = LicenseStateStore.Load(out existed, out hasState);
        Assert.True(existed);
        Assert.False(hasState);
        Assert.False(tampered.Activated);
        // A file whose signature fails gives back defaults, not its own values.
        Assert.Null(tampered.RequiredSince);
    }
}
