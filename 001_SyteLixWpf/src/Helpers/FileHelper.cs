using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Entities;

namespace SyteLix.Wpf.Helpers;

/// <summary>المستخدم الحالي وصلاحياته التشغيلية.</summary>
public static class FileHelper
{
    /// <summary>ملف المستخدم المسجل دخوله.</summary>
    public sealed class LoggedInUser
    {
        public long Id { get; init; }
        public string UserName { get; init; } = "";
        public bool CashierMode { get; init; }
    }

    /// <summary>
    /// The signed-in user with the CashierMode permission read from the database, or null when no
    /// one is signed in.
    /// </summary>
    public static LoggedInUser GetCurrentLoggedInUser()
    {
        var user = SessionService.CurrentUser;
        if (user == null) return null;
        using var db = SyteLix.WPF.Helpers.DbContextFactory.CreateContext();
        bool cashierMode = db.Set<EmployeePermission>().AsNoTracking()
            .Any(p => p.EmpId == user.Id && p.IsAllowed && p.PermissionKey == "CashierMode");
        return new LoggedInUser { Id = user.Id, UserName = user.UserName, CashierMode = cashierMode };
    }
}
