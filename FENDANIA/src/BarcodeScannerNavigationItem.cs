/*
 * Menu entry that scans a barcode over the current detail page and passes any non-empty result to
 * the app's URI handling. A cancelled or empty scan is ignored.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{
    public class BarcodeScannerNavigationItem : NavigationItem
    {
        public BarcodeScannerNavigationItem()
        {
            Name = Localization.GetText("BarcodeScannerNavigationItem");
            Subtitle = Localization.GetText("BarcodeScannerNavigationItemSubtitle");
        }

        public override async Task Execute(MainNavigationPage page)
        {
            var value = await FormPageAdapter.ScanBarcode(page.Detail);
            if (!string.IsNullOrEmpty(value))
                AppUriHelper.ProcessUri((App)Xamarin.Forms.Application.Current, value);
        }
    }
}
