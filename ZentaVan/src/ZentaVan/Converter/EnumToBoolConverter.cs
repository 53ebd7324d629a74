/*
 * Binds an enum property to a boolean control such as a radio button. Convert returns true when
 * the value's name equals the converter parameter. ConvertBack parses the parameter into the
 * target enum only when the control is checked; on uncheck it returns Binding.DoNothing, so the
 * source keeps its value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZentaVan
{
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return value?.ToString() == parameter?.ToString();
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            if( !(bool)value )
                return Binding.DoNothing;

            return Enum.Parse( targetType, parameter.ToString() );
        }
    }
}
