using SyteLix.Data.Entities;

namespace SyteLix.Wpf.Helpers;

/// <summary>حزمة تمرير الفاتورة والفرع وإعداد الطباعة.</summary>
public class PrintBillPayload
{
    /// <summary>
    /// Both references are nullable; consumers must handle a payload built without a branch or
    /// bill.
    /// </summary>
    public Branches? Branch { get; set; }
    public SellBill? Bill { get; set; }
    public bool IsPrintA4 { get; set; }
}
