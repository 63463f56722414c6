/*
 * Builds a vertical list of labelled switches for an edit field, with the options taken from the
 * field definition. Each switch is bound two-way to the context's Value through
 * SetDataContext.SetValueConverter, which is built with that option's number. Each switch is
 * enabled or disabled by the context's Enabled.
 */
using System;
using Core.PCL;
using Xamarin.Forms;
using static CorePCL.FormFactory;

namespace FENDANIA
{
    public class SetViewAdapter : ViewAdapter<DataModel.Edit, StackLayout>
    {
        public override bool IsScrollable => false;

        public override int HorizontalWeight => 30;

        public SetViewAdapter(FormPageAdapter pageAdapter, DataModel.Edit dataItem)
            : base(pageAdapter, dataItem)
        {

        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new SetDataContext(PageAdapter, DataItem);
        }

        protected override StackLayout CreateView()
        {
            var layout = new StackLayout
            {
                Padding = new Thickness(10,0),
            };
            // Labels and values pair up by index. Values therefore needs at least as many
            // comma-separated entries as DisplayValues, and each entry must parse as an integer.
            // For example, "Red,Blue" with "1,2" gives two rows, and the Blue switch's converter
            // is built with 2.
            var labels = FieldDef.DisplayValues.Split(',');
            var values = FieldDef.Values.Split(',');

            for (var i=0; i<labels.Length; i++)
            {
                var lbl = CreateLabel();
                lbl.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                lbl.Text = labels[i];
                var switchControl = new Switch();
                switchControl.SetBinding(Switch.IsToggledProperty, new Binding("Value", BindingMode.TwoWay, new SetDataContext.SetValueConverter(int.Parse(values[i]))));
                switchControl.SetBinding(VisualElement.IsEnabledProperty, new Binding("Enabled"));
                layout.Children.Add(WrapToStackLayout(StackOrientation.Horizontal, lbl, switchControl));
            }
            return layout;
        }
    }
}
