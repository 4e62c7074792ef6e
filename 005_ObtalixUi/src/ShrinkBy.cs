using System.Globalization;
using System.Windows.Data;

namespace Obtalix.Ui;

/// <summary>A width bound to another's, less a fixed amount and never below zero.</summary>
public sealed class ShrinkBy(double amount) : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double width ? Math.Max(0, width - amount) : 0d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
