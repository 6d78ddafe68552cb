/*
 * Declares an internal SellBillsService with only an empty parameterless constructor.
 */
namespace SyteLix.Sync.Services
{
    internal class SellBillsService
    {
        public SellBillsService()
        {
        }
    }
}
