using System;

namespace SyteLix.Data.Entities
{
    /// <summary>
    /// A named extra that the cashier can attach to a sold item (table ItemAddition), such as
    /// "no onion". Bills keep the text they were sold with, so deleting one only hides it.
    /// </summary>
    public class ItemAddition
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Id of the user who added it, as text
        /// </summary>
        public string AddedBy { get; set; }
        public DateTime AddDate { get; set; }
        public bool IsDeleted { get; set; }
    }
}
