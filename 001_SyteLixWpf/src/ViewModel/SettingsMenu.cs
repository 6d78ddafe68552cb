/*
 * Declares two enumerations: six settings menu sections and four voucher periods, All through
 * Month.
 */
using System.Windows;
using Ninject;

namespace SyteLix.Wpf.ViewModel
{
    public enum SettingsMenu
    {
        Branch,
        Employees,
        Customers,
        Categories,
        Suppliers,
        Labels
    }

    public enum VoucherPeriod
    {
        All,
        Today,
        Week,
        Month
    }
}
