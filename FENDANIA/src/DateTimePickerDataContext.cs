/*
 * Keeps one stored text value behind two pickers, one for the date and one for the time. Both read
 * through Value and write through SetValue, so changing one picker keeps the other half.
 * RaiseDataPropertiesChanged refreshes every property the pickers bind to after the base class has
 * updated.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using FENDANIA.DataModel;

namespace FENDANIA
{
    /// <summary>
    /// Binds a date picker and a time picker to one date and time field stored as
    /// "yyyy-MM-ddTHH:mm:ss". An empty value shows the localized null text.
    /// </summary>
    public class DateTimePickerDataContext : FieldViewDataContext<Edit>
    {
        public DateTimePickerDataContext(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();
            RaisePropertyChanged(nameof(SelectedDate));
            RaisePropertyChanged(nameof(SelectedTime));
            RaisePropertyChanged(nameof(DateFormat));
            RaisePropertyChanged(nameof(TimeFormat));
            RaisePropertyChanged(nameof(IsFieldValid));
        }

        /// <summary>
        /// An empty field reads as today at midnight, so its time half shows as 00:00.
        /// </summary>
        DateTime Value => string.IsNullOrEmpty(Text) ? DateTime.Today : DateTime.Parse(Text, CultureInfo.CurrentCulture);

        void SetValue(DateTime value)
        {
            // Any write fills the text, so both formats switch from the null text to their
            // patterns, and the pickers are told.
            Text = value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            RaisePropertyChanged(nameof(DateFormat));
            RaisePropertyChanged(nameof(TimeFormat));
        }

        public string DateFormat => string.IsNullOrEmpty(Text) ? Localization.GetText("NullValue") : "d";

        public string TimeFormat => string.IsNullOrEmpty(Text) ? Localization.GetText("NullValue") : @"HH\:mm";

        public DateTime SelectedDate
        {
            get => Value.Date;
            // Keeps the stored time: with 14:30 stored, choosing another day stores that day at
            // 14:30, and SelectedTime does the same for the date.
            set => SetValue(value.Date + Value.TimeOfDay);
        }

        public TimeSpan SelectedTime
        {
            get => Value.TimeOfDay;
            set => SetValue(Value.Date + value);
        }
    }
}
