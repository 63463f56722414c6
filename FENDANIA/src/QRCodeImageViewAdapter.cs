/*
 * Renders the bound Text of a container item as a QR code in a BarcodeView fixed at 300 by 300.
 * CreateBindingContext returns a QRCodeImageDataContext for that item. The view does not scroll
 * and takes horizontal weight 30.
 */
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class QRCodeImageViewAdapter : ViewAdapter<ContainerItem, View>
    {
        public QRCodeImageViewAdapter(FormPageAdapter pageAdapter, ContainerItem dataItem) : base(pageAdapter, dataItem)
        {
        }

        public override bool IsScrollable => false;

        public override int HorizontalWeight => 30;

        protected override IViewDataContext CreateBindingContext()
        {
            return new QRCodeImageDataContext(PageAdapter, DataItem);
        }

        protected override View CreateView()
        {

            var barcode = new BarcodeView
            {
                BarcodeType = BarcodeType.QR_CODE
            };

			barcode.SetBinding(BarcodeView.BarcodeProperty, "Text", BindingMode.Default);

            barcode.WidthRequest = 300;

			barcode.HeightRequest = 300;

            return barcode;
        }
    }
}
