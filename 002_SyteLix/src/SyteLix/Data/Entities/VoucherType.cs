namespace SyteLix.Data.Entities;

/// <summary>
/// أنواع السندات.
/// </summary>
public enum VoucherType
{
    /// <summary>
    /// Values start at 1 and are used to number vouchers per type, as in GetNextVoucherNumberAsync.
    /// </summary>
    Receipt = 1,  // سند قبض
    Payment = 2,  // سند دفع
    Expense = 3   // سند مصروف
}
