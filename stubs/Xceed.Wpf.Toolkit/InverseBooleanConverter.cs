// Part of the stand-in for the Extended WPF Toolkit (the package is not served): BusyIndicator disables its content through it while busy.
using System;
using System.Globalization;
using System.Windows.Data;

namespace Xceed.Wpf.Toolkit
{
    internal class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
