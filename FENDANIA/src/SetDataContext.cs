/*
 * Shows an integer field as a set of check boxes, one per bit, and writes it back as the decimal
 * text of that integer. A SetValueConverter created for one bit reads that bit from Value and
 * turns a toggle into a Mask. The Value setter then sets or clears only that bit in the stored
 * number.
 */
using System;

namespace FENDANIA
{
    public class SetDataContext : FieldViewDataContext<DataModel.Edit>
    {
        public SetDataContext(FormPageAdapter pageAdapter, DataModel.Edit dataItem) : base(pageAdapter, dataItem) { }

        public override async System.Threading.Tasks.Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();

            RaisePropertyChanged("Value");
        }

        public Mask Value {
            get
            {
                // Null text counts as 0. Operation is false here because the getter only carries
                // the current bits for Convert to read.
                return new Mask(int.Parse(Text ?? "0"), default);
            }
            set
            {
                var current = int.Parse(Text ?? "0");
                // With Text "5" (binary 101), turning bit 1 on gives Mask(2, true), and 5 | 2 = 7
                // is stored as "7". Turning bit 0 off gives Mask(1, false), and 5 & ~1 = 4.
                if (value.Operation)
                    current |= value.Value;
                else
                    current &= ~value.Value;
                Text = current.ToString();
                RaisePropertyChanged("Value");
            }
        }

        public class Mask
        {
            public int Value { get; private set; }
            public bool Operation { get; private set; }

            public Mask(int value, bool operation)
            {
                Value = value;
                Operation = operation;
            }
        }

        public class SetValueConverter : Xamarin.Forms.IValueConverter
        {
            private int bit;

            public SetValueConverter(int bit)
            {
                this.bit = bit;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // For Text "5" and bit 2: 5 & 4 = 4, which is greater than 0, so the box shows
                // checked. For bit 1: 5 & 2 = 0, so it shows unchecked.
                return  (((Mask)value).Value & (1 << bit)) > 0;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return new Mask(1 << bit, (bool)value);
            }
        }
    }
}
