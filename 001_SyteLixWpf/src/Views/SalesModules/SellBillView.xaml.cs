using System.Windows;
using System.Windows.Controls;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules;

/// <summary>
/// Interaction logic for SellBillView.xaml
/// </summary>
public partial class SellBillView : UserControl
{
    /// <summary>
    /// All behaviour lives in the XAML bindings.
    /// </summary>
    public SellBillView()
    {
        InitializeComponent();
    }
}
