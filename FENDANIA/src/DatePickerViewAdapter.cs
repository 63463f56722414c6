/*
 * Builds a date picker for an edit item. Its date is two-way bound to SelectedDate on a
 * DatePickerDataContext, and its enabled state and display format are bound as well. The
 * background turns light red while IsFieldValid is false.
 */
using Xamarin.Forms;
using FENDANIA.BindingConverter;

namespace FENDANIA
{
    public class DatePickerViewAdapter : ViewAdapter<FENDANIA.DataModel.Edit, DatePicker>
    {
        private DatePicker dp;

        public DatePickerViewAdapter(FormPageAdapter pageAdapter, FENDANIA.DataModel.Edit dataItem) : base(pageAdapter, dataItem)
        {

        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new DatePickerDataContext(this.PageAdapter, this.DataItem);
        }

        protected override DatePicker CreateView()
        {
            dp = new DatePicker();
            dp.SetBinding(DatePicker.DateProperty, new Binding("SelectedDate", BindingMode.TwoWay));
            dp.SetBinding(DatePicker.IsEnabledProperty, new Binding("Enabled"));
            dp.SetBinding(DatePicker.FormatProperty, new Binding("Format"));
            // FontColor is an optional hex string; when it is null, the picker keeps its default
            // text colour.
            if (this.DataItem.FontColor != null)
            {
                this.dp.TextColor = Color.FromHex(this.DataItem.FontColor);
            }				

			// On Windows the picker sizes to its content at the start of its column and claims a
			// weight of 60, a full tablet row. Elsewhere it is fixed at 120 wide with a weight of
			// 30.
			if (Device.OS == TargetPlatform.Windows)
			{
                dp.HorizontalOptions = LayoutOptions.Start;
			}
			else
			{
				dp.WidthRequest = 120;
			}

			
			
				dp.SetBinding(DatePicker.BackgroundColorProperty,
							  new Binding("IsFieldValid", BindingMode.Default,
				                          new GenericConverter<bool, Color>(arg => arg ? Color.Default : Theme.LightRed)));
			

            return dp;
        }

        public override bool IsScrollable
        {
            get { return false; }
        }

        public override int HorizontalWeight
        {
            get {
				return Device.OS == TargetPlatform.Windows ? 60 : 30;
            }
        }
    }
}
