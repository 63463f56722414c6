/*
 * A field bound to a ContainerItem whose BarcodeCommand scans through FormPageAdapter.ScanBarcode.
 * It converts a non-empty result with GS1BarcodeTool.ConvertGS1Barcode into Text and then raises
 * property changes.
 */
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
                    // a cancelled or empty scan keeps the field's value
                    var value = await FormPageAdapter.ScanBarcode(PageAdapter.Page);
                    if (!string.IsNullOrEmpty(value))
                        Text = GS1BarcodeTool.ConvertGS1Barcode(value);
                    // This is raised even when the scan produced nothing, so bindings refresh
                    // either way.
                    await RaiseDataPropertiesChanged();
                });
            }
        }
    }
}
