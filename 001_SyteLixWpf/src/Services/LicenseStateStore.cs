using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyteLix.Wpf.Services;

/// <summary>حالة الترخيص المحفوظة على الجهاز.</summary>
public class LicenseState
{
    public bool Activated { get; set; }
    public bool HardLimitReached { get; set; }
    public DateTime? LastServerCheck { get; set; }
    public DateTime? LastSeen { get; set; }
    /// <summary>DateTime.MinValue marks a cycle restarted after tampering.</summary>
    public DateTime? RequiredSince { get; set; }
    public double OfflineDaysUsed { get; set; }
}

/// <summary>
/// Keeps the licence state in two files (per user and per machine), each signed with a key bound to
/// this machine, so an edited, copied or unreadable file is told apart from a first run.
/// </summary>
public static class LicenseStateStore
{
    internal static string[] FilePaths { get; set; } =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteLix", "license.state"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyteLix", "license.state"),
    };

    private static byte[] Key => SHA256.HashData(Encoding.UTF8.GetBytes(
        "SyteLix licence state|" + new Helpers.Check_License().ThisMachine_GetUniqueActivationSerial()));

    /// <summary>
    /// Never returns null. First run (no file): stateFilesExisted false, hasState false. A valid file:
    /// false, true (the newest of the two). A file that is present but unreadable or tampered:
    /// true, false, with a fresh state.
    /// </summary>
    public static LicenseState Load(out bool stateFilesExisted, out bool hasState)
    {
        stateFilesExisted = false;
        LicenseState newest = null;
        foreach (var path in FilePaths)
        {
            if (!File.Exists(path)) continue;
            var state = TryRead(path);
            if (state == null) stateFilesExisted = true;
            else if (newest == null || (state.LastSeen ?? DateTime.MinValue) > (newest.LastSeen ?? DateTime.MinValue))
                newest = state;
        }
        hasState = !stateFilesExisted && newest != null;
        return hasState ? newest : new LicenseState();
    }

    /// <summary>Writes both files; throws only when neither could be written.</summary>
    public static void Save(LicenseState state)
    {
        var json = JsonSerializer.Serialize(state);
        var text = json + "\n" + Convert.ToHexString(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(json)));
        Exception last = null;
        int written = 0;
        foreach (var path in FilePaths)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, text, Encoding.UTF8);
                File.Move(tmp, path, overwrite: true);
                written++;
            }
            catch (Exception ex) { last = ex; }
        }
        if (written == 0) throw new IOException("تعذر حفظ حالة الترخيص", last);
    }

    private static LicenseState TryRead(string path)
    {
        try
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            int cut = text.LastIndexOf('\n');
            if (cut < 0) return null;
            var json = text[..cut];
            var signature = Convert.FromHexString(text[(cut + 1)..].Trim());
            var expected = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(json));
            if (!CryptographicOperations.FixedTimeEquals(signature, expected)) return null;
            return JsonSerializer.Deserialize<LicenseState>(json);
        }
        catch
        {
            return null;
        }
    }
}
