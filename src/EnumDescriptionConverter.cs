/*
 * Converts enum values to display text for WPF bindings. It uses the value's Description attribute
 * when one is present and falls back to the member name otherwise, so the conversion only works in
 * one direction.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace SimHubSPID
{
    /// <summary>
    /// Shows the Description attribute of an enum value in combo boxes.
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not enums, including null, are passed through unchanged.
            if (!(value is Enum e)) return value;

            // GetField returns null when the value has no named member, for example a combined or
            // out-of-range number, and that case falls through to ToString.
            FieldInfo field = e.GetType().GetField(e.ToString());
            var description = field == null
                ? null
                : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));

            return description?.Description ?? e.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
