/*
 * Two one-way XAML converters map a bound flag to a Visibility or a FontWeight. Only a boxed true
 * counts as set, so null or any other value takes the default branch. Each converter exposes one
 * shared Instance for x:Static use, and ConvertBack returns Binding.DoNothing, so a two-way
 * binding never writes back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace InterviewPractice.Wpf.Views;

/// <summary>Collapsed when the bound flag is true: the opposite of BooleanToVisibilityConverter.</summary>
public sealed class InverseVisibility : IValueConverter
{
    public static InverseVisibility Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Bold for the selected rail entry.</summary>
public sealed class SelectionWeight : IValueConverter
{
    public static SelectionWeight Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? FontWeights.Bold : FontWeights.Normal;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
