namespace SyteLix.Data.Enums;

/// <summary>
/// The kind stored in a bill's BillType column.
/// </summary>
public enum BillType
{
    Sales = 1,
    Returns = 2
}
