using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SyteLix.Wpf.Helpers;

/// <summary>True → Collapsed, false → Visible (App.xaml: InverseBoolToVisControl).</summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v != Visibility.Visible;
}

/// <summary>
/// A row's number counted from 1 (App.xaml: ZeroBasedIndex): takes the DataGridRow itself, or a
/// zero-based index.
/// </summary>
public class ZeroBasedIndexConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        DataGridRow row => row.GetIndex() + 1,
        int index => index + 1,
        _ => ""
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>
/// A radio button per enum value (App.xaml: EnumBoolConverter): checked when the bound value equals
/// the parameter; checking it sets the value to the parameter.
/// </summary>
public class EnumBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value != null && value.Equals(parameter);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? parameter : Binding.DoNothing;
}
