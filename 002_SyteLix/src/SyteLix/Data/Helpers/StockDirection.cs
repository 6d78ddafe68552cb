namespace SyteLix.Data.Helpers;

/// <summary>
/// The values are signed, so a line quantity multiplied by the direction gives the change in stock.
/// </summary>
public enum StockDirection
{
    /// <summary>وارد إلى المخزون (فاتورة شراء، مرتجع مبيع)</summary>
    In = 1,

    /// <summary>منصرف من المخزون (فاتورة بيع، مرتجع شراء)</summary>
    Out = -1
}
