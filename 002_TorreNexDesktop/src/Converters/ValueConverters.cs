/*
 * One-way WPF value converters for bindings. Three of them map a value to Visibility and only ever
 * return Visible or Collapsed, never Hidden. The fourth divides a long by 100 into a decimal and
 * multiplies by 100 on the way back. The Visibility converters return Binding.DoNothing from
 * ConvertBack, so those bindings never write to their source.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorreNex.Desktop.Converters;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed false gives Visible; true, null and values of other types all collapse.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is false ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class NullOrEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value or one that is only whitespace counts as empty.
        var empty = string.IsNullOrWhiteSpace(value?.ToString());
        var visible = !empty;

        // parameter="Inverse" ⇒ visible only when the string is empty (e.g. show placeholder).
        if (parameter?.ToString() == "Inverse" || parameter?.ToString() == "Inverted")
            visible = empty;

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Visible when the bound value is non-null; with parameter "0", a numeric zero also counts as empty.
/// Parameter "Inverted" reverses: visible when null.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var empty = value is null;
        // With parameter "0", an int 0 converts to 0.0 and counts as empty, giving Collapsed. A
        // value that cannot become a double throws, is caught, and keeps the null-based result.
        if (value is IConvertible conv)
        {
            try
            {
                var dbl = conv.ToDouble(culture);
                if (parameter?.ToString() == "0" && Math.Abs(dbl) < 0.000001)
                    empty = true;
            }
            catch
            {
                // leave false
            }
        }

        var visible = !empty;
        // The converter takes a single parameter string, so "0" and "Inverted" cannot be combined.
        if (parameter?.ToString() == "Inverted")
            visible = empty;

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}


public sealed class PaisaToBdtConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed long is converted, for example 12550 gives 125.50; an int or any other type
        // gives 0m.
        if (value is long paisa)
        {
            return (decimal)paisa / 100m;
        }
        return 0m;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is decimal bdt)
        {
            // The cast truncates toward zero, so 12.345 becomes 1234.5 and then 1234.
            return (long)(bdt * 100m);
        }
        return 0L;
    }
}
