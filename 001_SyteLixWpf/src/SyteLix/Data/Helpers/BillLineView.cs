/*
 * Holds one bill line joined with its item and stock data as settable properties. Only the two
 * stock figures get logic: ExpectedText and ActualText format them through a shared helper.
 */
namespace SyteLix.Data.Helpers;

/// <summary>سطر واحد من بنود الفاتورة مدمج مع معلومات الصنف + بيانات المخزون.</summary>
public class BillLineView
{
    public int Index { get; set; }
    public long ItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Unit { get; set; } = "";
    public bool IsStockRequired { get; set; } = true;

    public double Quantity { get; set; }
    public double FreeQuantity { get; set; }
    public double UnitPrice { get; set; }
    public double Discount { get; set; }
    public double Tax { get; set; }
    public double Total { get; set; }

    /// <summary>تأثير هذه الفاتورة على المخزون لهذا الصنف: موجب = إضافة، سالب = خصم.</summary>
    public double ExpectedStock { get; set; }

    public double ActualStock { get; set; }

    public double CurrentQuantity { get; set; }

    public bool ItemMissing { get; set; }
    public AuditLevel Status { get; set; }
    public string StatusText { get; set; } = "";

    public string ExpectedText => Fmt(ExpectedStock);
    public string ActualText => Fmt(ActualStock);
    /// <summary>
    /// Only values above zero get a leading "+", and "0.##" keeps at most two decimals: 3 gives
    /// "+3", 1.234 gives "+1.23", -2.5 gives "-2.5" and 0 gives "0".
    /// </summary>
    private static string Fmt(double v) => v > 0 ? "+" + v.ToString("0.##") : v.ToString("0.##");
}
