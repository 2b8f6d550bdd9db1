/*
 * Negates a bound bool in both directions. Only a boxed false yields true, so null or a non-bool
 * value yields false.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace WireView2.Converters;

public class InvertBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is false;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is false;
}
