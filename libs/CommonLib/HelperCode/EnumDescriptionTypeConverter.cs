using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Shows an enum member as the text of its [Description], or its name where it has none.
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                var field = value.GetType().GetField(value.ToString() ?? string.Empty);
                var description = field?.GetCustomAttribute<DescriptionAttribute>();
                if (!string.IsNullOrEmpty(description?.Description))
                    return description.Description;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
