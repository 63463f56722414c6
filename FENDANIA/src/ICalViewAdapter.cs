/*
 * Places a single localized import button backed by an ICalDataContext for the container item. The
 * view is not scrollable and takes a horizontal weight of 30, half the memo view's 60.
 */
using System.Collections.Generic;
using FENDANIA.DataModel;
using Xamarin.Forms;
using CorePCL;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
    public class ICalViewAdapter : ViewAdapter<ContainerItem, Button>
    {
        public ICalViewAdapter(FormPageAdapter pageAdapter, ContainerItem dataItem) : base(pageAdapter, dataItem)
        {
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new ICalDataContext(PageAdapter, DataItem);
        }

        public override bool IsScrollable => false;

        protected override Button CreateView()
        {
            // The button runs the context's ImportCommand and is enabled only while the context's
            // Text is non-empty, as judged by StringNonEmptyToBool.
            var button = FormFactory.CreateButton(Localization.GetText("ImportCalcButton"),
                new Dictionary<BindableProperty, BindingBase>()
                {
                    { Button.CommandProperty, new Binding("ImportCommand")},
                    { Button.IsEnabledProperty, new Binding("Text", converter: new StringNonEmptyToBool())}
                },
                null, FormFactory.ButtonStyle.Primary);
            // Fill lets the button stretch to the height it is given.
            button.VerticalOptions = LayoutOptions.Fill;
            return button;
        }

        public override int HorizontalWeight
        {
            get { return 30; }
        }
    }
}
