/*
 * Reads and writes per-employee permission flags against the catalogue of active permissions,
 * using the EF Core context supplied at construction. GetPermissionsForEmployeeAsync merges that
 * catalogue with an employee's stored rows, and SaveEmployeePermissionsAsync writes the same DTO
 * shape back as updates or inserts. GetAllowedPermissionKeysAsync returns only the allowed keys,
 * for membership checks.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Data.Repositories
{
    public class PermissionRepository : IPermissionRepository
    {
        private readonly SyteLixContext _context;

        public PermissionRepository(SyteLixContext context)
        {
            _context = context;
        }

        public async Task<List<PermissionCheckboxDto>> GetPermissionsForEmployeeAsync(long empId)
        {
            // Inactive permissions are left out here, so they never reach the caller even if the
            // employee has a stored row for them.
            var allPermissions = await _context.Set<Permission>()
                .AsNoTracking()
                .Where(x => x.IsActive)
                .OrderBy(x => x.DisplayOrder)
                .ToListAsync();

            var employeePermissions = await _context.Set<EmployeePermission>()
                .AsNoTracking()
                .Where(x => x.EmpId == empId)
                .ToDictionaryAsync(x => x.PermissionKey, x => x.IsAllowed);

            return allPermissions.Select(p => new PermissionCheckboxDto
            {
                PermissionKey = p.PermissionKey,
                DisplayName = p.DisplayName,
                DisplayOrder = p.DisplayOrder,
                IsAllowed = employeePermissions.TryGetValue(p.PermissionKey, out var allowed) && allowed
            }).ToList();
        }

        public async Task SaveEmployeePermissionsAsync(long empId, List<PermissionCheckboxDto> permissions)
        {
            // Loaded with tracking so that changes to IsAllowed on these entities are picked up by
            // SaveChangesAsync.
            var existing = await _context.Set<EmployeePermission>()
                .Where(x => x.EmpId == empId)
                .ToDictionaryAsync(x => x.PermissionKey);

            // Stored rows whose key is absent from the list are left unchanged; they are not
            // deleted.
            foreach (var perm in permissions)
            {
                if (existing.TryGetValue(perm.PermissionKey, out var entity))
                {
                    entity.IsAllowed = perm.IsAllowed;
                    entity.ModifyDate = DateTime.Now;
                }
                else
                {
                    _context.Set<EmployeePermission>().Add(new EmployeePermission
                    {
                        EmpId = empId,
                        PermissionKey = perm.PermissionKey,
                        IsAllowed = perm.IsAllowed,
                        AddDate = DateTime.Now
                    });
                }
            }

            // Updates and inserts are committed together in one SaveChangesAsync call.
            await _context.SaveChangesAsync();
        }

        public async Task<HashSet<string>> GetAllowedPermissionKeysAsync(long empId)
        {
            // Rows with IsAllowed false are excluded, just like keys with no row.
            return (await _context.Set<EmployeePermission>()
                .AsNoTracking()
                .Where(x => x.EmpId == empId && x.IsAllowed)
                .Select(x => x.PermissionKey)
                .ToListAsync()).ToHashSet();
        }
    }
}
