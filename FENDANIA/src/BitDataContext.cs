/*
 * A checkbox-style field for an Edit item whose Text stores a bit as the string "1" or "0".
 * BitValueConverter maps between that string and a bool for bindings.
 */
using System;
using System.Globalization;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class BitDataContext : FieldViewDataContext<Edit>
    {
        public BitDataContext(FormPageAdapter pageAdapter, Edit dataItem)
            : base(pageAdapter, dataItem)
        {
        }

        public class BitValueConverter : IValueConverter
        {
            public BitValueConverter()
            {
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only the exact string "1" yields true; null, "0" and any other value yield
                // false.
                return object.Equals(value, "1");
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return ((bool)value) ? "1" : "0";
            }
        }
    }
}
