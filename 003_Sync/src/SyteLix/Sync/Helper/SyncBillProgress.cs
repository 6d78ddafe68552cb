/*
 * Holds one progress snapshot: the bill position, the total, the percentage, the bill number and a
 * message.
 */
namespace SyteLix.Sync.Helper
{
    public class SyncBillProgress
    {
        public int Current { get; set; }
        public int Total { get; set; }
        public int Percent { get; set; }

        public string BillNumber { get; set; }

        public string Message { get; set; } = "";
    }
}
