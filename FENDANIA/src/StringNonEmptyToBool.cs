/*
 * Binding converter that yields true for a non-null, non-empty string; converting back is
 * unsupported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace FENDANIA
{
	public class StringNonEmptyToBool : IValueConverter
    {
        public StringNonEmptyToBool()
        {
        }

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // The cast throws InvalidCastException if the bound value is not a string.
            return !String.IsNullOrEmpty((string)value);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
