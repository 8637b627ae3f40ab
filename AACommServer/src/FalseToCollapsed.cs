/*
 * Maps a bound boolean to Visible when true and Collapsed when false; converting back is
 * unsupported and throws NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace AACommServer
{

// Boolean to Visibility converter
public class FalseToCollapsed : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => (bool)value ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
}
