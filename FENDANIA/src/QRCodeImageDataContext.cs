/*
 * Plain field context for a QR code image; adds no behaviour.
 */
namespace FENDANIA
{
    public class QRCodeImageDataContext : FieldViewDataContext<DataModel.ContainerItem>
    {
        public QRCodeImageDataContext(FormPageAdapter pageAdapter, DataModel.ContainerItem dataItem) : base(pageAdapter, dataItem) { }
    }
}
