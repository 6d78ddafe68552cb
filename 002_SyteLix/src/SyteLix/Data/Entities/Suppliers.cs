using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Supplier master row. Each new instance gets a fresh GId at construction, and that value is
    /// overwritten when EF Core loads a row from the database. This type has no soft-delete flag or
    /// audit dates, only the user-name fields for who added, modified and deleted it.
    /// </summary>
    public class Suppliers
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Record created by user
        /// </summary>
        public string AddedBy { get; set; }
        /// <summary>
        /// Last modified by user
        /// </summary>
        public string ModifiedBy { get; set; }
        /// <summary>
        /// Deleted by user
        /// </summary>
        public string DeletedBy { get; set; }
        /// <summary>
        /// Supplier name
        /// </summary>
        public string SupplierName { get; set; }
        /// <summary>
        /// Phone number
        /// </summary>
        public string Phone { get; set; }
        /// <summary>
        /// Email address
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Tax number
        /// </summary>
        public string TaxNumber { get; set; }
        /// <summary>
        /// Account number
        /// </summary>
        public string AccountNumber { get; set; }
        /// <summary>
        /// Address
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// Initial balance at supplier creation
        /// </summary>
        public double InitialBalance { get; set; }
        /// <summary>
        /// Transaction year
        /// </summary>
        public int Year { get; set; }
        /// <summary>
        /// Branch Id
        /// </summary>
        public long BranchId { get; set; }
        /// <summary>
        /// Branch name
        /// </summary>
        public string BranchName { get; set; }
        /// <summary>
        /// Public UUID between Systems
        /// </summary>
        public Guid GId { get; set; } = Guid.NewGuid();
    }
}
