using System;
using System.Globalization;
using System.Threading.Tasks;
using FENDANIA.DataModel;

namespace FENDANIA
{
    /// <summary>
    /// Binds a date picker to a date field stored as "yyyy-MM-dd". An empty value shows the
    /// localized null text and the picker starts on today.
    /// </summary>
    public class DatePickerDataContext : FieldViewDataContext<Edit>
    {
        public DatePickerDataContext(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();
            RaisePropertyChanged(nameof(SelectedDate));
            RaisePropertyChanged(nameof(Format));
            RaisePropertyChanged(nameof(IsFieldValid));
        }

        public string Format => string.IsNullOrEmpty(Text) ? Localization.GetText("NullValue") : "d";

        public DateTime SelectedDate
        {
            get => string.IsNullOrEmpty(Text) ? DateTime.Today : DateTime.Parse(Text, CultureInfo.CurrentCulture).Date;
            set
            {
                Text = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                RaisePropertyChanged(nameof(Format));
            }
        }
    }
}
