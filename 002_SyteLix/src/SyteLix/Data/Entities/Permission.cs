namespace SyteLix.Data.Entities
{
    /// <summary>
    /// One permission key of the program (the master list the employee screen shows).
    /// </summary>
    public class Permission
    {
        public long Id { get; set; }
        public string PermissionKey { get; set; }
        public string DisplayName { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
    }
}
