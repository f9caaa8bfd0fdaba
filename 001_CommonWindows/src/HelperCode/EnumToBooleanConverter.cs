using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Binds an enum property to a radio button: true when the value is the enum member given as
    /// ConverterParameter; checking the button sets that member, unchecking leaves the value alone.
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
                return DependencyProperty.UnsetValue;

            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool isChecked) || !isChecked || parameter == null)
                return Binding.DoNothing;

            return parameter;
        }
    }
}
