/*
 * Turns a bound value into a boolean that is true only for a non-empty string, while null and
 * non-string values give false.
 */
using Avalonia.Controls;
using System;
using System.Globalization;
using Avalonia.Platform.Storage;
using Avalonia.Data.Converters;

namespace PelreZo.DatabaseTool.Views;

public class StringConverters : IValueConverter
{
    /// <summary>
    /// One shared instance is enough because the converter holds no state.
    /// </summary>
    public static readonly StringConverters Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string str)
        { 
            return !String.IsNullOrEmpty(str);
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}
