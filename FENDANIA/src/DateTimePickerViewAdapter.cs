/*
 * Shows one editable date-and-time value as a date picker and a time picker side by side in a
 * single grid row. CreateBindingContext supplies a DateTimePickerDataContext. CreateView binds
 * both pickers to it: SelectedDate and SelectedTime two-way, Enabled and the two format strings
 * one-way, and IsFieldValid one-way to the background color. Windows gets a different column
 * specification, no fixed picker widths and double the horizontal weight.
 */
using FENDANIA.DataModel;
using Xamarin.Forms;
using FENDANIA.BindingConverter;
using CorePCL;
using Grid = Xamarin.Forms.Grid;

namespace FENDANIA
{
    public class DateTimePickerViewAdapter : ViewAdapter<Edit, Grid>
    {
        private DatePicker datePicker;

        public DateTimePickerViewAdapter(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new DateTimePickerDataContext(PageAdapter, DataItem);
        }

        protected override Grid CreateView()
        {
            Grid grid;
            // Windows uses its own column specification and leaves the pickers unsized, while
            // other platforms give each picker a fixed width request of 120 further down.
            if (Device.OS == TargetPlatform.Windows)
            {
                grid = LayoutHelper.CreateGrid(new[] { -1, -1 }, new[] { -1 });
                grid.ColumnSpacing = 4;
            }
            else
            {
                grid = LayoutHelper.CreateGrid(new[] { 1, 1 }, new[] { -1 });
                grid.ColumnSpacing = 4;
            }

            datePicker = new DatePicker();
            // Two-way, so a date picked here is written back to SelectedDate; the time picker does
            // the same with SelectedTime.
            datePicker.SetBinding(DatePicker.DateProperty, new Binding("SelectedDate", BindingMode.TwoWay));
            datePicker.SetBinding(VisualElement.IsEnabledProperty, new Binding("Enabled", BindingMode.OneWay));
            datePicker.SetBinding(DatePicker.FormatProperty, new Binding("DateFormat", BindingMode.OneWay));
            if (Device.OS != TargetPlatform.Windows)
                datePicker.WidthRequest = 120;

            var timePicker = new TimePicker();
            timePicker.SetBinding(TimePicker.TimeProperty, new Binding("SelectedTime", BindingMode.TwoWay));
            timePicker.SetBinding(TimePicker.IsEnabledProperty, new Binding("Enabled", BindingMode.OneWay));
            timePicker.SetBinding(TimePicker.FormatProperty, new Binding("TimeFormat", BindingMode.OneWay));
            if (Device.OS != TargetPlatform.Windows)
                timePicker.WidthRequest = 120;

            // A null FontColor keeps the platform's default text color; otherwise the same hex
            // color is applied to both pickers.
            if (DataItem.FontColor != null)
            {
                datePicker.TextColor = Color.FromHex(DataItem.FontColor);
                timePicker.TextColor = Color.FromHex(DataItem.FontColor);
            }
            // The converter maps IsFieldValid true to Color.Default and false to Theme.LightRed,
            // so both pickers turn red together when the value is invalid.
            datePicker.SetBinding(VisualElement.BackgroundColorProperty, "IsFieldValid", BindingMode.OneWay, new GenericConverter<bool, Color>((arg) => { return arg ? Color.Default : Theme.LightRed; }));
            timePicker.SetBinding(VisualElement.BackgroundColorProperty, "IsFieldValid", BindingMode.OneWay, new GenericConverter<bool, Color>((arg) => { return arg ? Color.Default : Theme.LightRed; }));
            // Date goes in column 0 and time in column 1 of the single row.
            grid.Children.Add(datePicker, 0, 0);
            grid.Children.Add(timePicker, 1, 0);
            return grid;
        }

        public override bool IsScrollable
        {
            get
            {
                return false;
            }
        }

        public override int HorizontalWeight
        {
            get
            {
                // Windows reports 60 and every other platform 30.
                return Device.OS == TargetPlatform.Windows ? 60 : 30;
            }
        }
    }
}
