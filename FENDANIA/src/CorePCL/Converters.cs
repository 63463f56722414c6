/*
 * Small binding converters shared by the views: one that inverts a bool (for IsEnabled or
 * IsVisible bound to a "busy" flag) and one that turns "is there a value" into a bool.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CorePCL
{
    /// <summary>
    /// Converts a bool to its negation when <c>invert</c> is true and passes it through unchanged
    /// otherwise. A value that is not a bool counts as false. ConvertBack does the same, so a
    /// two-way binding round-trips.
    /// </summary>
    public class BoolInvertConverter : IValueConverter
    {
        readonly bool invert;

        public BoolInvertConverter(bool invert)
        {
            this.invert = invert;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Apply(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Apply(value);
        }

        object Apply(object value)
        {
            var isTrue = value is bool b && b;
            return invert ? !isTrue : isTrue;
        }
    }

    /// <summary>
    /// Converts a value to <c>nonNullValue</c> when it is present and to its negation when it is
    /// null (an empty string counts as null): <c>new NullToBoolConverter(true)</c> makes a view
    /// visible only while there is a value, <c>new NullToBoolConverter(false)</c> only while there
    /// is none. One-way only.
    /// </summary>
    public class NullToBoolConverter : IValueConverter
    {
        readonly bool nonNullValue;

        public NullToBoolConverter(bool nonNullValue)
        {
            this.nonNullValue = nonNullValue;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var isNull = value == null || (value is string text && text.Length == 0);
            return isNull ? !nonNullValue : nonNullValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("NullToBoolConverter converts one way only.");
        }
    }
}
