using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Customer master row. It is downloaded from and uploaded to the head office as JSON, so the
    /// property names are the server's field names. Strings are not nullable in the model, so
    /// FixNullValues fills them before every save.
    /// </summary>
    public class Customers
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        public string CustomerName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string TaxNumber { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// National address parts, used on tax invoices
        /// </summary>
        public string BuildingNo { get; set; }
        public string StreetName { get; set; }
        public string Neighborhood { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string AdditionalNo { get; set; }
        public string AreaName { get; set; }
        public string ResponsibleEmpName { get; set; }
        /// <summary>
        /// Branch Id
        /// </summary>
        public long BranchId { get; set; }
        public string AddedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string DeletedBy { get; set; }
    }
}
