namespace SyteLix.Data.Entities
{
    /// <summary>
    /// An employee who can log in. The password is compared as plain text at login.
    /// </summary>
    public class Employees
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        public string EmpName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// The employee's bill-discount ceiling in percent
        /// </summary>
        public double MaxDiscount { get; set; }
    }
}
