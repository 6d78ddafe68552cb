/*
 * Two enums naming the entries of the reports menu and the accounting menu, in their declared
 * order.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.Helpers;
using SyteLix.WPF.Services;
using SyteLix.WPF.Helpers;
using System.Data.Common;

namespace SyteLix.Wpf.ViewModel
{
    public enum ReportsMenu { Sales, Purchases, Inventory }
    public enum AccountingMenu { ReceiptVoucher, PaymentVoucher, CustomerStatement, SupplierStatement, Expenses }
}
