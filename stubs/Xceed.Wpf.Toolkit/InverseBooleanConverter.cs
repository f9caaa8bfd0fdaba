// Helper of the Extended WPF Toolkit stand-in (the package is not served): true becomes false and back.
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
