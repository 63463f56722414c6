/*
 * Import button for a container item, wired to VCardDataContext's ImportCommand. Its enabled state
 * follows the context's Text through StringNonEmptyToBool.
 */
using Core.PCL;
using CorePCL;
using Xamarin.Forms;
using static CorePCL.FormFactory;

namespace FENDANIA
{
    public class VCardViewAdapter : ViewAdapter<DataModel.ContainerItem, Button>
    {
        public override bool IsScrollable => false;

        public override int HorizontalWeight => 30;

        public VCardViewAdapter(FormPageAdapter pageAdapter, DataModel.ContainerItem dataItem)
            : base(pageAdapter, dataItem)
        {

        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new VCardDataContext(PageAdapter, DataItem);
        }

        protected override Button CreateView()
        {
            // The returned view is the button itself, with no wrapping layout around it.
            return CreateButton(Localization.GetText("ImportButton"), properties: new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
            {
                { Button.CommandProperty, new Binding("ImportCommand") },
                { VisualElement.IsEnabledProperty, new Binding("Text", converter:new StringNonEmptyToBool()) },
            }, style: FormFactory.ButtonStyle.Primary);
        }
    }
}
