/*
 * Builds the cell for a location field: a label showing the bound location text, beside an
 * optional image button that runs the bound location command. CreateView styles the label from the
 * Edit item's font color and font style bits. It then places label and button in a one-row grid,
 * where the label's column stretches and the button's column sizes to its content. The button is
 * added only for the two location action names checked in CreateView.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using FENDANIA.DataModel;
using Xamarin.Essentials;

using CorePCL;
using Label = Xamarin.Forms.Label;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
    public class GetCurrentLocationViewAdapter : ViewAdapter<Edit, View>
    {
        Label label;

        public override bool IsScrollable
        {
            get { return false; }
        }

        public override int HorizontalWeight
        {
            get { return 60; }
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new GetCurrentLocationDataContext(PageAdapter, DataItem);
        }

        public GetCurrentLocationViewAdapter(FormPageAdapter pageAdapter, Edit dataItem)
            : base(pageAdapter, dataItem)
        {
        }

        protected override View CreateView()
        {
            // LocationText and Enabled are property paths looked up on the view's binding context,
            // and the label is enabled only while Enabled is true.
            label = FormFactory.CreateLabel(null,
                new Dictionary<BindableProperty, BindingBase>
                {
                    { Label.TextProperty,
                        new Binding("LocationText",
                            BindingMode.Default, null, null, null, null) },
                    { Label.IsEnabledProperty,
                        new Binding("Enabled",
                            BindingMode.Default, null, null, null, null) },
                },
                FormFactory.LabelStyle.Default);

            if (DataItem.FontColor != null)
            {
                // For ENUM fields the color follows the current value. The converter picks the
                // entry of the comma-separated FontColor list at the same position as the value in
                // FieldDef.Values, falling back to Color.Default. It reads the CurrentRecord path
                // with the field name as parameter.
                if (FieldDef.Type == FieldDefType.ENUM)
                {
                    label.SetBinding(Label.TextColorProperty,
                        new Binding("CurrentRecord",
                            BindingMode.OneWay, new GridColumnAdapter.RecordTextToTextColorValueConvertor(FieldDef, DataItem.FontColor), FieldDef.Name, null, null));
                }
                else
                {
                    label.TextColor = Color.FromHex(DataItem.FontColor);
                }
            }

            // Resetting to None first lets the two independent flag tests combine, so a FontStyle
            // with both bits set gives bold italic text.
            label.FontAttributes = FontAttributes.None;
            if ((DataItem.FontStyle & (int)FontStyleEnum.Bold) > 0)
            {
                label.FontAttributes = label.FontAttributes | FontAttributes.Bold;
            }
            if ((DataItem.FontStyle & (int)FontStyleEnum.Italic) > 0)
            {
                label.FontAttributes = label.FontAttributes | FontAttributes.Italic;
            }

            label.HorizontalOptions = LayoutOptions.FillAndExpand;
            label.VerticalOptions = LayoutOptions.Center;

            // Column 0 (Star) takes all remaining width for the label; column 1 (Auto) is only as
            // wide as the button placed in it.
            var grid = new Xamarin.Forms.Grid()
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) },
                },
            };

            grid.Children.Add(label, 0, 0);
            // Without a matching action the Auto column stays empty and the label's Star column
            // takes the whole width.
            if (DataItem.Action == "QIMobile.GetCurrentLocation" || DataItem.Action == "QIMobile.GetCurrentGeolocation")
            {
                // Label.IsEnabledProperty is the IsEnabled property inherited from VisualElement,
                // so this binding also enables and disables the button.
                var button = FormFactory.CreateImageButton("Images/location.png", null,
                new Dictionary<BindableProperty, BindingBase>
                {
                    { Button.CommandProperty,
                        new Binding("LocationCommand") },
                    { Label.IsEnabledProperty,
                        new Binding("Enabled",
                            BindingMode.Default, null, null, null, null) },
                },
                null);


                grid.Children.Add(button, 1, 0);
            }

            return grid;
        }

        protected override View CreateAction()
        {
            return base.CreateAction();
        }


    }
}
