/*
 * Inverts a bool for XAML bindings in both directions; any non-bool value, including null, yields
 * false.
 */
using Microsoft.UI.Xaml.Data;

namespace DC100WinUI3.Converters;

public sealed class BoolNegationConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is bool b && !b;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => value is bool b && !b;
}
