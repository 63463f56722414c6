/*
 * Adapter for an edit item that supplies only a CurrentLocalTimeDataContext: it returns no content
 * view and no header and is not scrollable, so in ContainerAdapter's row packing it adds just a
 * column of weight 1 with no content.
 */
using Xamarin.Forms;

namespace FENDANIA
{
    public class CurrentLocalTimeViewAdapter : ViewAdapter<FENDANIA.DataModel.Edit, View>
    {       

        public CurrentLocalTimeViewAdapter(FormPageAdapter pageAdapter, FENDANIA.DataModel.Edit dataItem) : base(pageAdapter, dataItem)
        {
           
        }

        public override bool IsScrollable
        {
            get { return false; }
        }

        public override int HorizontalWeight
        {
            get { return 1; }
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new CurrentLocalTimeDataContext(this.PageAdapter, this.DataItem);
        }

        protected override View CreateView()
        {
            return null;
        }

        protected override View CreateHeader()
        {
            return null;
        }

    }
}
