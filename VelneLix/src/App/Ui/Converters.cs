/*
 * Three WPF binding converters that turn bound values into Visibility or bool for XAML.
 * BoolVisConverter and NullVisConverter return Binding.DoNothing from ConvertBack, so they never
 * write to the source; EqualsConverter writes back only when a radio button becomes checked.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VelneLix.App.Ui;

/// <summary>bool → Visibility (Collapsed/Visible). Set <see cref="Invert"/> for the reverse.</summary>
public sealed class BoolVisConverter : IValueConverter
{
    public bool Invert { get; set; }

    /// <summary>
    /// The XOR with Invert flips the result. A null or non-bool value counts as false, so it
    /// collapses when Invert is false and shows when Invert is true.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        ((value is true) ^ Invert) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>null/empty → Visibility.Collapsed; otherwise Visible. Pass parameter "invert" to flip.</summary>
public sealed class NullVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only null and the empty string hide. A whitespace string, 0 or false still count as
        // visible.
        var visible = value is not null and not string { Length: 0 };
        // The parameter match is case-sensitive and exact, so "Invert" or "invert " does not flip
        // the result.
        if (parameter is string s && s == "invert") visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Equality → bool for RadioButton groups: compares value to the string parameter.</summary>
public sealed class EqualsConverter : IValueConverter
{
    /// <summary>
    /// The text forms are compared ignoring case, so an enum value Fast matches the parameter
    /// "fast". Null on both sides compares equal and yields true.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unchecking returns DoNothing, so only the newly checked button in a group writes its
    /// parameter back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? parameter! : Binding.DoNothing;
}
