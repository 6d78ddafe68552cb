/*
 * Groups a branch, a return bill and an A4 choice into one settable object.
 */
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Wpf.ViewModel
{
    public class PrintReturnBillPayload
    {
        public Branches Branch { get; set; }
        public ReturnSellBillDto ReturnBill { get; set; }
        public bool IsPrintA4 {  get; set; }
    }
}
