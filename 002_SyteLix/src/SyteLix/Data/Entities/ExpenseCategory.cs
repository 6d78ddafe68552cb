namespace SyteLix.Data.Entities;

/// <summary>
/// تصنيفات المصروفات.
/// </summary>
public enum ExpenseCategory
{
    /// <summary>
    /// No explicit values are set, so the numbers stored depend on declaration order.
    /// </summary>
    Transportation,
    Rent,
    Maintenance,
    Utilities,
    Salaries,
    Other
}
