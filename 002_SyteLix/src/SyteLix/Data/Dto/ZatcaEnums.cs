namespace SyteLix.Data.Dto;

/// <summary>
/// جنس الفاتورة في ربط ZATCA (فاتورة المبيعات أو فاتورة المرتجع).
/// </summary>
public enum ZatcaBillKind
{
    /// <summary>
    /// Explicit values start at 1, so a default of 0 matches neither kind.
    /// </summary>
    Sale = 1,
    Return = 2
}

/// <summary>نوع الفاتورة للفلترة في ربط ZATCA.</summary>
public enum ZatcaInvoiceType
{
    /// <summary>
    /// All is a filter value only and names no real invoice type.
    /// </summary>
    All,
    Simplified,        // مبيعات مبسطة
    Standard,          // مبيعات عادية
    SimplifiedReturn,  // مرتجع مبيعات مبسطة
    StandardReturn     // مرتجع مبيعات عادية
}

/// <summary>حالة الإرسال للفلترة في ربط ZATCA.</summary>
public enum ZatcaStatus
{
    /// <summary>
    /// The ordinal values in the comments are the implicit enum values; reordering members would
    /// change them.
    /// </summary>
    All,      // الكل (0)
    Pending,  // معلّقة (1)
    Failed,   // مرفوضة (2)
    Sent,     // تم الإرسال (3)
    NotSent   // لم يتم الإرسال (4)
}
