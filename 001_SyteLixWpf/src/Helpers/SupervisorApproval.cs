using System.Windows;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Views.Common;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// موافقة المشرف على عمليات البيع: من يملك صلاحية العملية دون صلاحية «Supervisor» يحتاج
/// كلمة سر مشرف (المسؤول admin لا يحتاج). المشرف موظف غيره، مسؤول أو يملك «Supervisor».
/// </summary>
public static class SupervisorApproval
{
    public const string SupervisorKey = "Supervisor";

    /// <summary>True when the signed-in user holds <paramref name="key"/> and not Supervisor.</summary>
    public static async Task<bool> RequiresApprovalAsync(IPermissionRepository permissions, string key)
    {
        var user = SessionService.CurrentUser;
        if (user == null || user.Id <= 0 || IsAdmin(user.UserName)) return false;
        var keys = await permissions.GetAllowedPermissionKeysAsync(user.Id) ?? new HashSet<string>();
        return keys.Contains(key) && !keys.Contains(SupervisorKey);
    }

    /// <summary>Shows the approval window; the approving supervisor, or null when refused.</summary>
    public static Employees Request(ApprovalRequest request, IEmployeeRepository employees, IPermissionRepository permissions)
    {
        Employees approver = null;
        long currentId = SessionService.CurrentUser?.Id ?? 0;

        async Task<ApproverCheckResult> Verify(string password)
        {
            var (result, emp) = await VerifyApproverAsync(password, currentId, employees, permissions);
            if (result.Success) approver = emp;
            return result;
        }

        var win = new ManagerApprovalWindow(request, Verify)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        return win.ShowDialog() == true ? approver : null;
    }

    /// <summary>
    /// Finds the supervisor whose password this is: another employee who is admin or holds
    /// Supervisor. A permission lookup that fails counts as no permission.
    /// </summary>
    public static async Task<(ApproverCheckResult Result, Employees Approver)> VerifyApproverAsync(
        string password, long currentUserId, IEmployeeRepository employees, IPermissionRepository permissions)
    {
        var all = await employees.GetAllAsync() ?? new List<Employees>();
        var matches = all.Where(e => e.Id != currentUserId && !string.IsNullOrEmpty(e.Password) && e.Password == password).ToList();
        if (matches.Count == 0) return (ApproverCheckResult.Fail("كلمة السر غير صحيحة"), null);
        foreach (var emp in matches)
        {
            HashSet<string> keys;
            try { keys = await permissions.GetAllowedPermissionKeysAsync(emp.Id) ?? new HashSet<string>(); }
            catch { keys = new HashSet<string>(); }
            if (IsAdmin(emp.UserName) || keys.Contains(SupervisorKey))
                return (ApproverCheckResult.Ok(emp.Id, string.IsNullOrWhiteSpace(emp.EmpName) ? emp.UserName : emp.EmpName), emp);
        }
        return (ApproverCheckResult.Fail("كلمة السر لا تخص مشرفًا"), null);
    }

    private static bool IsAdmin(string userName) =>
        string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase);
}
