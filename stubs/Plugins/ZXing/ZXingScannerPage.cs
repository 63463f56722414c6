/*
 * Stands in for ZXing.Net.Mobile.Forms' ZXingScannerPage (package ZXing.Net.Mobile.Forms, not
 * served here; only plain ZXing.Net is). The phone UI's FormPageAdapter.ScanBarcode pushes one with
 * its own overlay (torch button and scan line), toggles the torch, asks for autofocus and waits for
 * OnScanResult. There is no camera: when the page appears it asks the phone (Stubs.Phone, kind
 * "scan") for a code, and the answered text is raised as a QR code result. Leaving the page
 * withdraws a question not yet answered. Torch and focus only change what the real camera would do.
 */
using System;
using System.Threading.Tasks;
using Stubs;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    /// <summary>
    /// A page that scans one barcode with the phone's camera.
    /// </summary>
    public class ZXingScannerPage : ContentPage
    {
        /// <summary>
        /// Handler of <see cref="OnScanResult"/>.
        /// </summary>
        /// <param name="result">The code read.</param>
        public delegate void ScanResultDelegate(Result result);

        Task<string> request;
        bool torchOn;

        /// <summary>
        /// Creates the scanner page.
        /// </summary>
        /// <param name="options">Scanning options; the stand-in takes none, so pass null.</param>
        /// <param name="customOverlay">A view shown over the camera picture.</param>
        public ZXingScannerPage(object options = null, View customOverlay = null)
        {
            Content = customOverlay;
        }

        /// <summary>
        /// Raised with each code read while the page is shown.
        /// </summary>
        public event ScanResultDelegate OnScanResult;

        /// <summary>
        /// Switches the camera's torch on or off.
        /// </summary>
        public void ToggleTorch()
        {
            torchOn = !torchOn;
        }

        /// <summary>
        /// Asks the camera to focus again (nothing to do without a camera).
        /// </summary>
        public void AutoFocus()
        {
        }

        /// <inheritdoc />
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (request == null)
            {
                AskForCode();
            }
        }

        /// <inheritdoc />
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Task<string> asked = request;
            request = null;
            if (asked != null)
            {
                Phone.Withdraw(asked);
            }
        }

        async void AskForCode()
        {
            Task<string> asked = Phone.Ask("scan", string.IsNullOrEmpty(Title) ? "Scan a barcode" : Title);
            request = asked;
            string text = await asked;
            if (request != asked)
            {
                // The page was left meanwhile.
                return;
            }
            request = null;
            if (text != null)
            {
                OnScanResult?.Invoke(new Result(text, null, null, BarcodeFormat.QR_CODE));
            }
        }
    }
}
