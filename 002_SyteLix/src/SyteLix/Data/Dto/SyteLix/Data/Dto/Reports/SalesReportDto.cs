/*
 * Data shapes for the sales report screen: a filter describing the period, cashier, payment method
 * and paging, and a result that bundles a summary, a page of bill rows and breakdowns by item,
 * cashier, category and hour. Display strings and percentages are computed from the stored numbers
 * on read. Payment methods, status and hours get Arabic labels.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;

namespace SyteLix.Data.Dto.SyteLix.Data.Dto.Reports;
public class SalesReportSummaryDto
{
    public double TotalSales { get; set; }
    public double TotalTax { get; set; }
    public double TotalDiscount { get; set; }
    public int TotalInvoices { get; set; }
    public double AverageInvoice { get; set; }
    public double CashAmount { get; set; }
    public double NetworkAmount { get; set; }
    public int TotalItemsSold { get; set; }

    /// <summary>
    /// Each share divides by TotalSales and rounds to one decimal: CashAmount 750 of TotalSales
    /// 1000 gives 75.0. A zero or negative total returns 0 instead of dividing.
    /// </summary>
    public double CashPercent => TotalSales > 0
        ? Math.Round(CashAmount / TotalSales * 100, 1) : 0;
    public double NetworkPercent => TotalSales > 0
        ? Math.Round(NetworkAmount / TotalSales * 100, 1) : 0;
    public double TaxPercent => TotalSales > 0
        ? Math.Round(TotalTax / TotalSales * 100, 1) : 0;

    // نسبة التغيير عن الفترة السابقة
    public double GrowthPercent { get; set; }
    public double Total { get; set; }
    /// <summary>
    /// These setters are internal, so only code in this assembly can fill them.
    /// </summary>
    public string PayMethod { get; internal set; }
    public string PayMethodAr { get; internal set; }
    public double CashPayed {  get; internal set; }
    public double MadaPayed {  get; internal set; }
    public int Type { get; internal set; }
}

/// <summary>
/// Inherits change notification from ViewModelBase, but these auto-properties raise no events when
/// set.
/// </summary>
public class SalesBillRowDto : ViewModelBase
{
    public long BillId { get; set; }
    public string BillNumber { get; set; }
    public DateTime BillDate { get; set; }
    public string TimeStr => BillDate.ToString("hh:mm tt");
    public string CashierName { get; set; }
    public string CustomerName { get; set; }
    public int ItemsCount { get; set; }
    public double Total { get; set; }
    public double Tax { get; set; }
    public double Discount { get; set; }
    public string PayMethod { get; set; }

    /// <summary>
    /// Known codes map to Arabic labels; any other value, including null, is returned as is.
    /// </summary>
    public string PayMethodAr => PayMethod switch
    {
        "Cash" => "نقدي",
        "Mada" => "شبكة",
        "CashMada" => "مختلط",
        "Installments" => "آجل",
        _ => PayMethod
    };

    public bool IsReturned { get; set; }
    public string StatusAr => IsReturned ? "مرتجعة" : "مكتملة";
}

public class TopItemDto
{
    public int Rank { get; set; }
    public string ItemName { get; set; }
    public string ItemCode { get; set; }
    public double TotalAmount { get; set; }
    public double TotalQty { get; set; }
    public string PackageName { get; set; }
}

public class CashierPerformanceDto
{
    public string CashierName { get; set; }
    public double TotalSales { get; set; }
    public int InvoiceCount { get; set; }
    public double MaxSales { get; set; } // لحساب النسبة المئوية
    /// <summary>
    /// Measured against the top cashier rather than the overall total: 4000 against MaxSales 5000
    /// gives 80, rounded to a whole number.
    /// </summary>
    public double SalesPercent => MaxSales > 0
        ? Math.Round(TotalSales / MaxSales * 100, 0) : 0;
}

public class CategorySalesDto
{
    public string CategoryName { get; set; }
    public double TotalAmount { get; set; }
    public double Percent { get; set; }
}

public class HourlySalesDto
{
    public int Hour { get; set; }
    /// <summary>
    /// Morning hours keep their number and afternoon hours subtract 12: 9 gives 9 ص, 15 gives 3 م,
    /// 12 gives 12 م, and 0 gives 0 ص.
    /// </summary>
    public string HourLabel => Hour switch
    {
        < 12 => $"{Hour} ص",
        > 12 => $"{Hour - 12} م",
        _ => "12 م"
    };
    public double Amount { get; set; }
}

public class SalesReportFilterDto
{
    public DateTime DateFrom { get; set; } = DateTime.Today;
    public DateTime DateTo { get; set; } = DateTime.Today;
    public long? BranchId { get; set; } // null = الكل
    public long? CashierId { get; set; }
    public string? PayMethod { get; set; }
    public string? SearchText { get; set; }
    public bool UseTime { get; set; }         // هل الفترة مع وقت
    public bool IsClosed { get; set; } // مغلقة فقط
    /// <summary>
    /// Paging starts at page 1 with 20 rows per page unless changed.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string PeriodType { get; set; } = "Today";
    // Today | Week | Month | Custom
}

public class SalesReportResultDto
{
    /// <summary>
    /// None of these are initialized, so they stay null until assigned.
    /// </summary>
    public SalesReportSummaryDto Summary { get; set; }
    public ObservableCollection<SalesBillRowDto> Bills { get; set; }
    public ObservableCollection<TopItemDto> TopItems { get; set; }
    public ObservableCollection<CashierPerformanceDto> Cashiers { get; set; }
    public ObservableCollection<CategorySalesDto> Categories { get; set; }
    public ObservableCollection<HourlySalesDto> HourlySales { get; set; }
    public int TotalBillsCount { get; set; }
    public int TotalPages { get; set; }
}
