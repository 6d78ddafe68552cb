using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Repositories;

public interface IPermissionRepository
{
    /// <summary>
    /// Returns checkbox DTOs for the employee's permissions.
    /// </summary>
    Task<List<PermissionCheckboxDto>> GetPermissionsForEmployeeAsync(long empId);

    /// <summary>
    /// Saves permission rows for the employee.
    /// </summary>
    Task SaveEmployeePermissionsAsync(long empId, List<PermissionCheckboxDto> permissions);

    /// <summary>
    /// All permission keys granted to the employee.
    /// </summary>
    Task<HashSet<string>> GetAllowedPermissionKeysAsync(long empId);
}
