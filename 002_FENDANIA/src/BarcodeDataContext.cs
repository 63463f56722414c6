using System;
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class BarcodeDataContext : FieldViewDataContext<ContainerItem>
    {
        public BarcodeDataContext(FormPageAdapter pageAdapter, ContainerItem dataItem)
            : base(pageAdapter, dataItem)
        {
        }

        public Command BarcodeCommand
        {
            get
            {
                return new Command(async a =>
                {
                    Text = GS1BarcodeTool.ConvertGS1Barcode(await FormPageAdapter.ScanBarcode(PageAdapter.Page));
                    await RaiseDataPropertiesChanged();
                });
            }
        }
    }
}
