/*
 * Binds a time picker to a field that stores a TimeSpan as text. A null value shows the localized
 * null text and the picker defaults to midnight.
 */
using System;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class TimePickerDataContext : FieldViewDataContext<DataModel.ContainerItem>
    {
        public TimePickerDataContext(FormPageAdapter pageAdapter, DataModel.ContainerItem dataItem) : base(pageAdapter, dataItem) { }

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();

            RaisePropertyChanged("SelectedTime");
            RaisePropertyChanged("Format");
        }

        /// <summary>
        /// Format switches from the null text to hours and minutes once a time is set. That is why
        /// the SelectedTime setter raises Format.
        /// </summary>
        public string Format =>
            Text == null ? Localization.GetText("NullValue") : @"HH\:mm";

        public TimeSpan? SelectedTime
        {
            get
            {
                // A null value gives TimeSpan.Zero, so the picker always has a time to show.
                return Text == null ? TimeSpan.Zero : TimeSpan.Parse(Text, System.Globalization.CultureInfo.CurrentCulture);
            }
            set
            {
                // TimeSpan.ToString writes the constant format, so 8:30 is stored as "08:30:00",
                // which the getter can parse back.
                Text = value.Value.ToString();
                RaisePropertyChanged("Format");
            }
        }
    }
}
