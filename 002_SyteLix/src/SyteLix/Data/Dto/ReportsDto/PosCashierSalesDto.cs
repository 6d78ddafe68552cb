/*
 * Plain data shapes for point-of-sale reports: per-category, per-payment-method, per-employee and
 * per-bill sales rows, a period filter, and containers that group those rows for a period report
 * or a printed report. Only a few values are derived inside the types, namely the employee net
 * figure and the bill time strings. Percentages and totals are stored as given.
 */
namespace SyteLix.Data.Dto.ReportsDto;

public class PosCategorySalesDto
{
    public long CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public int BillCount { get; set; }
    public double Quantity { get; set; }
    public decimal Count { get; set; }
    public double Total { get; set; }
    /// <summary>
    /// Percent is stored as set and is not computed from Total.
    /// </summary>
    public double Percent { get; set; }
}
public class PosPaymentSalesDto
{
    public string PayMethod { get; set; } = "";
    public string PayMethodAr { get; set; } = "";
    public int BillCount { get; set; }
    public double Total { get; set; }
    public double Percent { get; set; }
}
/// <summary>
/// The nullable filters can be left unset; From and To are plain values with no ordering check.
/// </summary>
public class PosPeriodFilterDto
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public long? EmpId { get; set; }
    public long? ShiftId { get; set; }
    public string? PayMethod { get; set; }
}
/// <summary>
/// Every list starts empty rather than null, so consumers can enumerate without checks unless
/// something assigns null.
/// </summary>
public class PosPeriodReportDto
{
    public List<PosTodaySaleDto> Sales { get; set; } = new();
    public List<PosPaymentSalesDto> Payments { get; set; } = new();
    public List<PosCategorySalesDto> Categories { get; set; } = new();
    public List<PosEmployeeSalesDto> Employees { get; set; } = new();
    public List<PosReturnSalesDto> Returns { get; set; } = new();
}
public class PosEmployeeSalesDto
{
    public long EmpId { get; set; }
    public string CashierName { get; set; } = "";
    public int ShiftCount { get; set; }   // عدد الشيفتات
    public int BillCount { get; set; }   // عدد الفواتير
    public double Total { get; set; }   // إجمالي المبيعات
    public double Discount { get; set; }   // الخصومات
    public int ReturnsCount { get; set; }   // عدد المرتجعات
    public double ReturnsTotal { get; set; }   // إجمالي المرتجعات
    /// <summary>
    /// Subtracts returns only, not Discount: Total 1500 with ReturnsTotal 200 gives Net 1300.
    /// </summary>
    public double Net => Total - ReturnsTotal;
}
public class EmployeeLookupDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// List controls that fall back to ToString show the employee's name.
    /// </summary>
    public override string ToString() => Name;
}
public class PosReportPrintDto
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public double TotalSales { get; set; }
    public int TotalBills { get; set; }
    /// <summary>
    /// Stamped when the object is built, not when it is printed.
    /// </summary>
    public DateTime PrintDate { get; set; } = DateTime.Now;
    public List<PosCashierSalesDto> CashierSales { get; set; } = new();
    public List<PosShiftSaleDto> CurrentShiftSales { get; set; } = new();
    public List<PosTodaySaleDto> TodaySales { get; set; } = new();
    public List<PosPaymentSalesDto> PaymentSales { get; set; } = new();
    public List<PosCategorySalesDto> CategorySales { get; set; } = new();
}
public class PosShiftSaleDto
{
    public long Id { get; set; }
    public long BillNumber { get; set; }
    public DateTime BillDate { get; set; }
    /// <summary>
    /// Uses a twelve-hour clock from BillDate: 14:05 gives 02:05 followed by the current culture's
    /// PM designator.
    /// </summary>
    public string Time => BillDate.ToString("hh:mm tt");
    public long EmpId { get; set; }
    public string CashierName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public double Total { get; set; }
    public double Discount { get; set; }
    public double Tax { get; set; }
    public string PayMethod { get; set; } = "";
}
public class PosTodaySaleDto
{
    public long Id { get; set; }
    public long BillNumber { get; set; }
    public DateTime BillDate { get; set; }
    /// <summary>
    /// Derived from BillDate only; the separate Date property does not affect it.
    /// </summary>
    public string Time => BillDate.ToString("hh:mm tt");
    public long EmpId { get; set; }
    public string EmployeeName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public double Total { get; set; }
    public double Discount { get; set; }
    public double Tax { get; set; }
    public DateTime Date { get; set; }
    public string PayMethod { get; set; } = "";
    public string? ShiftName {get;set;}
}
