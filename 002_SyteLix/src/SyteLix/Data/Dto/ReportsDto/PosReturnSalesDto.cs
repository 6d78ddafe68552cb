/*
 * Row for a returned sale in POS reports; unlike the sale rows, its date and time are held as
 * preformatted strings.
 */
namespace SyteLix.Data.Dto.ReportsDto;

public class PosReturnSalesDto
{
    public int Id { get; set; }
    public long ReturnBillNumber { get; set; }
    public long BillNumber { get; set; }
    public double Total { get; set; } = 0;
    public string? BillDate { get; set; }
    public string? PayMethod { get; set; }

    public string Time { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string CustomerName { get; set; } = "";
}
