/*
 * Holds one summary row for the bills list: header fields, totals, sync and suspension flags, and
 * a stock status that is set from outside. Two read-only properties turn raw values into display
 * text.
 */
using System;

namespace SyteLix.Data.Helpers;

/// <summary>لقطة سطر واحدة في نافذة الفواتير - توفر إجمالي + حالة المخزون + المصدر.</summary>
public class BillListRow
{
    public BillKind Kind { get; set; }
    public long Id { get; set; }
    public long BillNumber { get; set; }
    public DateTime? BillDate { get; set; }
    public string PartyName { get; set; } = "";
    public string EmpName { get; set; } = "";
    public string PayMethod { get; set; } = "";

    public int ItemsCount { get; set; }
    public double TotalQuantity { get; set; }
    public double TotalBeforTax { get; set; }
    public double Tax { get; set; }
    public double Discount { get; set; }
    public double Total { get; set; }

    public bool IsSync { get; set; }
    public bool IsSuspended { get; set; }

    /// <summary>الحالة بعد تحليل الفاتورة: Ok/Warning/Error/Info.</summary>
    public AuditLevel StockStatus { get; set; }
    public string StockStatusText { get; set; } = "";

    /// <summary>
    /// A null, empty or whitespace-only party name shows as a dash, so the column never appears
    /// blank.
    /// </summary>
    public string PartyDisplay => string.IsNullOrWhiteSpace(PartyName) ? "—" : PartyName;
    /// <summary>
    /// Maps the sync flag to one of two fixed Arabic labels.
    /// </summary>
    public string SyncText => IsSync ? "مرحّلة" : "غير مرحّلة";
}
