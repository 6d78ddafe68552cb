using SyteLix.Data.Dto;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Helpers;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The sales screen's supervisor rule: who must get a supervisor's password before editing a bill.
/// </summary>
public class SupervisorApprovalTests
{
    [Fact]
    public async Task Approval_is_needed_with_the_key_and_without_Supervisor_and_never_for_admin()
    {
        using var t = new TestDb();
        using var db = t.Open();
        var permissions = new PermissionRepository(db);
        // Rows for the given keys, each allowed.
        static List<PermissionCheckboxDto> Keys(params string[] keys) =>
            keys.Select(k => new PermissionCheckboxDto { PermissionKey = k, IsAllowed = true }).ToList();
        await permissions.SaveEmployeePermissionsAsync(5, Keys("SalesWithApproval"));
        await permissions.SaveEmployeePermissionsAsync(6, Keys("SalesWithApproval", "Supervisor"));
        try
        {
            // Holding the key without Supervisor makes that action need approval; a key the
            // employee doesn't hold needs none.
            SessionService.SetUser(5, "cashier", "كاشير");
            Assert.True(await SupervisorApproval.RequiresApprovalAsync(permissions, "SalesWithApproval"));
            Assert.False(await SupervisorApproval.RequiresApprovalAsync(permissions, "ReturnWithApproval"));

            // Supervisor alongside the same key removes the need.
            SessionService.SetUser(6, "lead", "مشرف");
            Assert.False(await SupervisorApproval.RequiresApprovalAsync(permissions, "SalesWithApproval"));

            // User 1 is given the same key and still needs no approval.
            await permissions.SaveEmployeePermissionsAsync(1, Keys("SalesWithApproval"));
            SessionService.SetUser(1, "Admin", "المدير");
            Assert.False(await SupervisorApproval.RequiresApprovalAsync(permissions, "SalesWithApproval"));
        }
        finally
        {
            // SessionService is static. Clearing it keeps later tests from running as these users.
            SessionService.Clear();
        }
    }
}
