using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Binds an enum property to a radio button: true when the value is the member named by the
    /// ConverterParameter; checking the button sets that member, unchecking leaves the value alone.
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(parameter is string name) || !value.GetType().IsEnum)
                return DependencyProperty.UnsetValue;

            return Enum.IsDefined(value.GetType(), name) && value.Equals(Enum.Parse(value.GetType(), name));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (!(value is bool isChecked) || !isChecked || !(parameter is string name) || !enumType.IsEnum)
                return Binding.DoNothing;

            return Enum.Parse(enumType, name);
        }
    }
}
