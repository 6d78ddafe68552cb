using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Whether one employee holds one permission key; one row per employee and key.
    /// </summary>
    public class EmployeePermission
    {
        public long Id { get; set; }
        public long EmpId { get; set; }
        public string PermissionKey { get; set; }
        public bool IsAllowed { get; set; }
        public DateTime AddDate { get; set; }
        public DateTime? ModifyDate { get; set; }
    }
}
