using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace SyteLix.Wpf.Helpers;

/// <summary>صلاحيات المسؤول: الفحص وإعادة التشغيل كمسؤول من أجل التحديث.</summary>
public static class AdminHelper
{
    /// <summary>The program was restarted elevated to check for an update.</summary>
    public static bool StartedForUpdate { get; } =
        Environment.GetCommandLineArgs().Any(a => a.Equals("--check-update", StringComparison.OrdinalIgnoreCase));

    public static bool IsRunningAsAdmin()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Starts this program elevated with the given arguments; false when the user declines the
    /// elevation prompt or the start fails.
    /// </summary>
    public static bool RestartAsAdmin(string args)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
