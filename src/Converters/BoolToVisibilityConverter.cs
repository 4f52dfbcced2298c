/*
 * Maps a bool to Visibility for XAML bindings and back: true becomes Visible, and anything else
 * becomes Collapsed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace DC100WinUI3.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only the exact string "Invert" as the converter parameter flips the mapping, in both
        // directions. Any other parameter is ignored.
        bool invert = (parameter as string) == "Invert";
        // A non-bool or null value counts as false, so with "Invert" it shows as Visible.
        bool result = value is bool b && b;
        if (invert) result = !result;
        return result ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        bool invert = (parameter as string) == "Invert";
        bool visible = value is Visibility v && v == Visibility.Visible;
        return invert ? !visible : visible;
    }
}
