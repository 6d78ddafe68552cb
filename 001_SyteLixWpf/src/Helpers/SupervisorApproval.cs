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
            var all = await employees.GetAllAsync() ?? new List<Employees>();
            var matches = all.Where(e => e.Id != currentId && !string.IsNullOrEmpty(e.Password) && e.Password == password).ToList();
            if (matches.Count == 0) return ApproverCheckResult.Fail("كلمة السر غير صحيحة");
            foreach (var emp in matches)
            {
                if (IsAdmin(emp.UserName) || (await permissions.GetAllowedPermissionKeysAsync(emp.Id) ?? new HashSet<string>()).Contains(SupervisorKey))
                {
                    approver = emp;
                    return ApproverCheckResult.Ok(emp.Id, string.IsNullOrWhiteSpace(emp.EmpName) ? emp.UserName : emp.EmpName);
                }
            }
            return ApproverCheckResult.Fail("كلمة السر لا تخص مشرفًا");
        }

        var win = new ManagerApprovalWindow(request, Verify)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };
        return win.ShowDialog() == true ? approver : null;
    }

    private static bool IsAdmin(string userName) =>
        string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase);
}
