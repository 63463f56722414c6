/*
 * Edit-field time picker bound two-way to SelectedTime. Its enabled state, format and validity
 * colour are driven by TimePickerDataContext.
 */
using FENDANIA.BindingConverter;
using Xamarin.Forms;
using static FENDANIA.FormPageAdapter;

namespace FENDANIA
{
    public class TimePickerViewAdapter : ViewAdapter<DataModel.Edit, TimePicker>
    {
        TimePicker tp;
        public TimePickerViewAdapter(FormPageAdapter pageAdapter, DataModel.Edit dataItem)
            : base(pageAdapter, dataItem)
        {

        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new TimePickerDataContext(PageAdapter, DataItem);
        }

        protected override TimePicker CreateView()
        {
            tp = new TimePicker();
            tp.SetBinding(TimePicker.TimeProperty, new Binding("SelectedTime", BindingMode.TwoWay));
            tp.SetBinding(TimePicker.IsEnabledProperty, new Binding("Enabled"));
            tp.SetBinding(TimePicker.FormatProperty, new Binding("Format"));
            // When FontColor is present, it must be a hex colour string that Color.FromHex
            // accepts.
            if (DataItem.FontColor != null)
            {
                tp.TextColor = Color.FromHex(DataItem.FontColor);
            }
            // On Windows the picker is left-aligned at its natural width; every other platform
            // gets a fixed width of 120 units.
            if (Device.OS == TargetPlatform.Windows)
                tp.HorizontalOptions = LayoutOptions.Start;
            else
                tp.WidthRequest = 120;
            // Invalid fields show Theme.LightRed behind the time, while valid ones fall back to
            // the default background.
            tp.SetBinding(TimePicker.BackgroundColorProperty, new Binding("IsFieldValid", converter: new GenericConverter<bool, Color>(arg => arg ? Color.Default : Theme.LightRed)));
            return tp;
        }

        public override bool IsScrollable => false;

        public override int HorizontalWeight => 30;
    }


}
