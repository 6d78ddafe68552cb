namespace SyteLix.Data.Entities
{
    /// <summary>
    /// Main item category, shown as a tile on the restaurant sale screen in DisplayOrder.
    /// </summary>
    public class MainCategories
    {
        /// <summary>
        /// Unique Id key
        /// </summary>
        public long Id { get; set; }
        public string CategryName { get; set; }
        public string CategryColor { get; set; }
        public string StoreName { get; set; }
        public int DisplayOrder { get; set; }
        public string AddedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string DeletedBy { get; set; }
    }
}
