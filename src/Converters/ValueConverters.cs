/*
 * WPF value converters that turn bound values into an avatar image, a Visibility, status text, a
 * boolean or a pixel width. Each class is self-contained and reads only the bound value, plus the
 * converter parameter in the width case. Only the two boolean-to-Visibility converters can convert
 * back. The others throw from ConvertBack, so they suit one-way bindings only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EBD_Ixvito.Converters;

/// <summary>
/// Hands the bound value to AvatarCache.Get as a string. A value that is not a string reaches Get
/// as null.
/// </summary>
public class ProfilePhotoConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => Services.AvatarCache.Get(value as string);
    /// <summary>
    /// Throws, so a TwoWay or OneWayToSource binding that pushes a value back fails at run time.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Visible. False, null or any non-bool value collapses the element.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only Visibility.Visible maps back to true. Hidden, Collapsed and non-Visibility values all
    /// give false.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => value is Visibility v && v == Visibility.Visible;
}

public class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Mirror of BoolToVisibilityConverter: only a boxed true collapses the element, while null or
    /// a non-bool shows it.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Any value other than Visible, including Hidden, converts back to true.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => !(value is Visibility v && v == Visibility.Visible);
}

public class NotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The `as string` cast makes every non-string value count as empty, so a bound int 5 gives
    /// Collapsed just as null or "" does.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => !string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class BoolToAtivoTextConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is bool b && b ? "Ativo" : "Inativo";
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class NotNullToBoolConverter : IValueConverter
{
    /// <summary>
    /// Goes through ToString, so any non-null object counts unless its text is empty. For example,
    /// 0 gives true and "" gives false.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value != null && !string.IsNullOrEmpty(value.ToString());
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class PercentToWidthConverter : IValueConverter
{
    /// <summary>
    /// Scales a percentage to a width: the bound value is the percent and the ConverterParameter is
    /// the full width as a string. For example, value 45.0 with parameter "200" gives (45 / 100) *
    /// 200 = 90. The percent is not clamped, so 150 gives 300.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // The value must be a boxed double, so an int percent falls to 0. The parameter is parsed
        // with the current thread culture, not the c argument.
        if (value is double d && p is string maxStr && double.TryParse(maxStr, out var max))
            return (d / 100.0) * max;
        // A double, as the width it binds to, so width bindings get 0 whenever the value or
        // parameter is missing or invalid.
        return 0.0;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}
