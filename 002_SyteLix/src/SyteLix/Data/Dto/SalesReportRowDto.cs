/*
 * Flat row types for the sales, purchase and inventory reports. They hold values only, with no
 * notification and no logic.
 */
using System;

namespace SyteLix.Data.Dto
{
    public class SalesReportRowDto
    {
        public long BillNumber { get; set; }
        public DateTime BillDate { get; set; }
        public string CustomerName { get; set; }
        public string EmpName { get; set; }
        public double TotalBeforTax { get; set; }
        public double Tax { get; set; }
        public double Total { get; set; }
    }

    /// <summary>
    /// Same shape as the sales row, with SupplierName in place of CustomerName.
    /// </summary>
    public class PurchaseReportRowDto
    {
        public long BillNumber { get; set; }
        public DateTime BillDate { get; set; }
        public string SupplierName { get; set; }
        public string EmpName { get; set; }
        public double TotalBeforTax { get; set; }
        public double Tax { get; set; }
        public double Total { get; set; }
    }

    /// <summary>
    /// One item per row, carrying its display prices and current quantity.
    /// </summary>
    public class InventoryReportRowDto
    {
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public double DisplayBuyPrice { get; set; }
        public double DisplaySellPrice { get; set; }
        public double CurrentQuantity { get; set; }
    }
}
