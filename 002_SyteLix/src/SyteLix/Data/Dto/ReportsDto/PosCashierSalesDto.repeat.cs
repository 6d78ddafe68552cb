// A repeat of PosCashierSalesDto (PosFinancialReportsDto.cs holds the fuller copy, with NetSales); kept out of the build.
namespace SyteLix.Data.Dto.ReportsDto;

/// <summary>
/// Per-cashier totals; CashAmount and MadaAmount hold the split by payment method.
/// </summary>
public class PosCashierSalesDto
{
    public string CashierName { get; set; } = "";
    public long EmpId { get; set; }
    public int BillCount { get; set; }
    public double Total { get; set; }
    public double Discount { get; set; }
    public double Tax { get; set; }
    public double CashAmount { get; set; }
    public double MadaAmount { get; set; }
}
