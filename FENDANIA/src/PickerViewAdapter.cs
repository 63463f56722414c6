/*
 * Shows an Edit field's choices either as a row of tappable colored cells or as a platform Picker;
 * the constructor picks one by checking whether the item's type is PickerAsButton. Both forms take
 * their choices from PickerDataContext.Items and work through SelectedIndex. The picker binds
 * SelectedIndex two-way. Each cell instead sends its own index to SelectIndexCommand, and the
 * converters compare SelectedIndex with that index to color the chosen cell. CreateBindingContext
 * stores the context in pdc, so it must run before CreateView.
 */
using System;
using System.Collections.Generic;
using CorePCL;
using FENDANIA.BindingConverter;
using FENDANIA.DataModel;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;
using Grid = Xamarin.Forms.Grid;
using Label = Xamarin.Forms.Label;

namespace FENDANIA
{
    public class PickerViewAdapter : ViewAdapter<Edit, View>
    {
        public PickerViewAdapter(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {
            buttonStyle = DataItem.Type == ContainerItem.ControlTypeEnum.PickerAsButton;
        }

        /// <summary>
        /// Sets the background for a choice. When the bound SelectedIndex equals the cell's index
        /// parameter, the color is the context's TextColor, or Theme.Blue if that is Color.Default;
        /// every other cell is white. For example, SelectedIndex 2 colors only the cell built with
        /// parameter 2.
        /// </summary>
        public class PickerButtonBackgroundConverter : IValueConverter
        {
            PickerDataContext pdc;

            public PickerButtonBackgroundConverter(PickerDataContext pdc)
            {
                this.pdc = pdc;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Equals(value, parameter) ? (pdc.TextColor == Color.Default ? Theme.Blue : pdc.TextColor) : Color.White;
            }

            /// <summary>
            /// These bindings only carry values from the context to the view, so nothing converts
            /// back.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return null;
            }
        }
        /// <summary>
        /// Text of the selected choice is white and the other choices are dark grey; the stored
        /// context is not read.
        /// </summary>
        public class PickerButtonTextColorConverter : IValueConverter
        {
            PickerDataContext pdc;

            public PickerButtonTextColorConverter(PickerDataContext pdc)
            {
                this.pdc = pdc;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Equals(value, parameter) ? Theme.White : Theme.DarkGrey;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return null;
            }
        }

        /// <summary>
        /// The selected choice's border follows the same TextColor-or-blue rule as the background;
        /// other choices get a medium grey border.
        /// </summary>
        public class PickerButtonBorderColorConverter : IValueConverter
        {
            PickerDataContext pdc;

            public PickerButtonBorderColorConverter(PickerDataContext pdc)
            {
                this.pdc = pdc;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Equals(value, parameter) ?
                    pdc.TextColor == Color.Default ? Theme.Blue : pdc.TextColor :
                    Theme.MediumGrey;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return null;
            }
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return pdc = new PickerDataContext(PageAdapter, DataItem);
        }

        private Picker picker;
        private PickerDataContext pdc;
        /// <summary>
        /// True for PickerAsButton items. It is fixed at construction, so changing the item's type
        /// afterwards does not switch layouts.
        /// </summary>
        private bool buttonStyle;

        protected override View CreateView()
        {
            if (buttonStyle)
            {
                // Each choice adds an equal star column, so N choices split the width evenly; with
                // no choices the grid stays empty with spacing 5.
                Grid grid = new Grid();
                grid.ColumnSpacing = 5d;

                int i = 0;
                foreach (var key in pdc.Items)
                {
                    Button button = FormFactory.CreateButton(key, new Dictionary<BindableProperty, BindingBase>
                    {
						//border color
						{
                            Button.BorderColorProperty,
                            new Binding("SelectedIndex", BindingMode.Default, new PickerButtonBorderColorConverter(pdc), i)
                        },
						//text color
						{
                            Button.TextColorProperty,
                            new Binding("SelectedIndex", BindingMode.Default, new PickerButtonTextColorConverter(pdc), i)
                        },
						//button color
						{
                            Button.BackgroundColorProperty,
                            new Binding("SelectedIndex", BindingMode.Default, new PickerButtonBackgroundConverter(pdc), i)
                        },
						{
						Button.IsEnabledProperty,
						new Binding("Enabled")
						},
                        {
                            Button.CommandProperty,
                            new Binding("SelectIndexCommand")
                        }
                    },
                    null,
                    FormFactory.ButtonStyle.Primary);

                    // The visible cell is a label inside a padded ContentView whose text color and
                    // background follow the selected-index converters.
                    Label label = new Label();

                    label.SetBinding(Label.TextColorProperty, new Binding("SelectedIndex", BindingMode.Default, new PickerButtonTextColorConverter(pdc), i));

                    ContentView container = new ContentView()
                    {
                        Content = label,
                        Padding = new Thickness(1, 4)
                    };

                    container.SetBinding(ContentView.BackgroundColorProperty, new Binding("SelectedIndex", BindingMode.Default, new PickerButtonBackgroundConverter(pdc), i));

                    TapGestureRecognizer tgr = new TapGestureRecognizer();
                    tgr.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SelectIndexCommand"));
                    // The tap passes this cell's index to SelectIndexCommand; i is copied here as
                    // a value, so each cell keeps its own number.
                    tgr.CommandParameter = i;

                    label.Text = key;

                    label.HorizontalTextAlignment = TextAlignment.Center;

                    container.GestureRecognizers.Add(tgr);
                    button.CommandParameter = i;
                    button.BorderWidth = 1;
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.Children.Add(container, i, 0);

                    // Light grey behind the 1-unit padding and spacing shows through as thin
                    // borders between and around the cells.
                    grid.BackgroundColor = Theme.LightGrey;

                    grid.Padding = 1.0;

                    grid.ColumnSpacing = 1.0;

                    i++;
                }

                return grid;
            }
            else
            {
                picker = new Picker();

                // Windows gets no title; on other platforms the field label becomes the picker's
                // title.
                if (Device.OS != TargetPlatform.Windows)
                {
                    picker.Title = FieldDef.Label;
                }

                // The choices are copied into the picker once, so later changes to the context's
                // list do not show up.
                pdc.Items.ForEach((i) => { picker.Items.Add(i); });

                // The binding is two-way, so a user pick writes the index back to the context and
                // a context change moves the picker.
                picker.SetBinding(Picker.SelectedIndexProperty, new Binding("SelectedIndex", BindingMode.TwoWay));

                picker.SetBinding(Picker.TextColorProperty, new Binding("TextColor", BindingMode.OneWay));

                picker.SetBinding(Picker.IsEnabledProperty, new Binding("Enabled"));

                picker.WidthRequest = 120;

                // The background turns light red while IsFieldValid is false.
                picker.SetBinding(VisualElement.BackgroundColorProperty, new Binding("IsFieldValid", BindingMode.Default,
                    new GenericConverter<bool, Color>((arg) => arg ? Color.Default : Theme.LightRed)));

                return picker;
            }
        }

        public override bool IsScrollable => false;

        public override int HorizontalWeight
        {
            get
            {
                if (buttonStyle)
                    return 30;
                else
                    return 30;
            }
        }

    }
}
