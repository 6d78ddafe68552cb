// Check_License.VerifyActivationAsync is the stand-in for the licence server, which can't be had
// here: it always answers "not activated" at once, and never throws or waits (either would count
// as "server unreachable" and open the offline grace).
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SyteLix.Wpf.Helpers;

/// <summary>تفعيل الجهاز: كود الجهاز، وسؤال سيرفر التراخيص.</summary>
public class Check_License
{
    /// <summary>
    /// Asks the licence server whether this branch and device are activated. The stand-in always
    /// refuses.
    /// </summary>
    public Task<bool> VerifyActivationAsync(string vatNo, string commercialRegister, string branchName,
        string phone, string mobile, string address, SyteLix.Data.NotificationProxy notification) =>
        Task.FromResult(false);

    /// <summary>
    /// A stable code for this machine (XXXX-XXXX-XXXX-XXXX), from the Windows machine id when it can
    /// be read, else from the machine name.
    /// </summary>
    public string ThisMachine_GetUniqueActivationSerial()
    {
        string source = null;
        try
        {
            if (OperatingSystem.IsWindows())
                source = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        }
        catch { /* no registry access: fall back below */ }
        if (string.IsNullOrWhiteSpace(source))
            source = Environment.MachineName + "|" + Environment.OSVersion.Platform;

        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SyteLix|" + source.Trim().ToUpperInvariant())));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
