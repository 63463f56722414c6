/*
 * Adapts a pair of lambdas to the Xamarin.Forms IValueConverter contract used by bindings.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace FENDANIA.BindingConverter
{
    /// <summary>
    /// A simple converter that accepts a lambda for doing a simple conversion.
    /// </summary>
    public class GenericConverter<S, D> : IValueConverter
    {
        private Func<S, D> convert;
        private Func<D, S> convertBack;

        public GenericConverter(Func<S, D> convert, Func<D, S> convertBack = null)
        {
            this.convert = convert;
            this.convertBack = convertBack;
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is cast straight to S, so a null value throws when S is a value type.
            return convert((S)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Without a back lambda, values flow back to the source unchanged and unconverted.
            if (convertBack == null)
                return value;

            return convertBack((D)value);
        }
    }
}
