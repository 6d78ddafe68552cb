namespace SyteLix.Data.Dto.SyteLix.Data.Dto.ReportsDto;

/// <summary>
/// فلتر سجل الفواتير (مبيعات ومرتجعات). -1 أو null يعني الكل.
/// </summary>
public class InvoiceHistoryFilterDto
{
    public long EmployeeId { get; set; } = -1;
    public string? CashierId { get; set; }
    public long? ShiftSessionId { get; set; }
    public DateTime FromDate { get; set; } = DateTime.Today;
    public DateTime ToDate { get; set; } = DateTime.Today;
    public int? PaymentMethodId { get; set; }
    public long? BranchId { get; set; }
}

/// <summary>
/// فاتورة بيع أو مرتجع في سجل الفواتير.
/// </summary>
public class SalesInvoiceHistoryItemDto
{
    public long BillId { get; set; }
    public string BillSerial { get; set; } = "";
    public DateTime BillDate { get; set; }
    public long? ClientId { get; set; }
    public string? ClientName { get; set; }
    public string? CashierId { get; set; }
    public string? CashierName { get; set; }
    public string EmployeeName { get; set; } = "";
    public int? PaymentMethodId { get; set; }
    public double Total { get; set; }
    public double Discount { get; set; }
    public double Tax { get; set; }
    public double CashPayed { get; set; }
    public double Remaining { get; set; }
    public bool IsReturn { get; set; }
    public long? ShiftSessionId { get; set; }
    public long? OriginalBillId { get; set; }
}

/// <summary>
/// فواتير السجل وإجمالياتها، مع عدد الفواتير لكل طريقة دفع.
/// </summary>
public class SalesInvoiceHistoryDto
{
    public double TotalAmount { get; set; }
    public double TotalTax { get; set; }
    public double TotalDiscount { get; set; }
    public double TotalCash { get; set; }
    public double TotalRemaining { get; set; }
    public int TotalCount { get; set; }
    public List<PaymentTypeCountDto> TotalByPayType { get; set; } = new();
    public List<SalesInvoiceHistoryItemDto> Items { get; set; } = new();
}

public class PaymentTypeCountDto
{
    public string PaymentType { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>
/// سطر ملخص فاتورة واحدة في تفاصيل سجل الفواتير.
/// </summary>
public class SalesInvoiceHistoryDetailsItemDto
{
    public long BillId { get; set; }
    public int ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public double Quantity { get; set; }
    public double Total { get; set; }
    public bool IsReturn { get; set; }
}
