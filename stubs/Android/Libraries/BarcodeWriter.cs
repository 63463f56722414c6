/*
 * Stands in for ZXing.Mobile.BarcodeWriter of ZXing.Net.Mobile on Android: the Android head's
 * BarcodeRenderer draws a barcode or QR code into an Android Bitmap with it. It hands the work to
 * ZXing.Net's BarcodeWriterPixelData and keeps the pixels in the Bitmap.
 */
using ZXing.Common;

namespace ZXing.Mobile
{
    /// <summary>
    /// Draws barcodes into Android bitmaps.
    /// </summary>
    public class BarcodeWriter
    {
        /// <summary>
        /// The barcode format.
        /// </summary>
        public BarcodeFormat Format { get; set; }

        /// <summary>
        /// The size, margin and hints of the drawing.
        /// </summary>
        public EncodingOptions Options { get; set; } = new EncodingOptions();

        /// <summary>
        /// Draws a text as a barcode.
        /// </summary>
        /// <param name="contents">The text.</param>
        public global::Android.Graphics.Bitmap Write(string contents)
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = Format,
                Options = Options,
            };
            var data = writer.Write(contents);
            return new global::Android.Graphics.Bitmap(data.Width, data.Height, data.Pixels);
        }
    }
}
