/*
 * Holds one item's row for the inventory window: identity, prices, current quantity, and purchase
 * and sales statistics, all filled from outside.
 */
using System;

namespace SyteLix.Data.Helpers;

/// <summary>صف المخزن في نافذة المخزن - الأرصدة + إحصائيات الفواتير لكل صنف.</summary>
public class InventoryRow
{
    public long Id { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Unit { get; set; } = "";

    public double DisplayBuyPrice { get; set; }
    public double DisplaySellPrice { get; set; }
    public double LastBuyPrice { get; set; }
    public double MidBuyPrice { get; set; }

    public double CurrentQuantity { get; set; }
    public bool IsStockRequired { get; set; }

    public int PurchaseBills { get; set; }
    public double PurchasedQty { get; set; }
    public DateTime? LastPurchaseDate { get; set; }

    public int SalesBills { get; set; }
    public double SoldQty { get; set; }
    public DateTime? LastSaleDate { get; set; }

    /// <summary>
    /// A row counts as having purchases or sales only when its bill count is above zero. Quantities
    /// and dates are not checked.
    /// </summary>
    public bool HasPurchases => PurchaseBills > 0;
    public bool HasSales => SalesBills > 0;
}
