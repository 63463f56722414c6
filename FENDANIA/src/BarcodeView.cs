/*
 * Declares a bindable barcode control and the set of barcode formats it accepts; the view carries
 * only the barcode value and its format, and nothing here draws it.
 */
using System;
using Xamarin.Forms;

namespace FENDANIA
{
    public class BarcodeView : View
    {
        public BarcodeView()
        {

        }

        public string Barcode
        {
            get => (string)GetValue(BarcodeProperty);
            set => SetValue(BarcodeProperty, value);
        }

        /// <summary>
        /// Starts as null until a binding or setter supplies text.
        /// </summary>
        public static readonly BindableProperty BarcodeProperty = BindableProperty.Create(
            propertyName: "Barcode",
            returnType: typeof(string),
            declaringType: typeof(BarcodeView),
            defaultValue: null);

        public BarcodeType BarcodeType
        {
            get => (BarcodeType)GetValue(BarcodeTypeProperty);
            set => SetValue(BarcodeTypeProperty, value);
        }

        /// <summary>
        /// A newly created view uses CODE_128 unless a format is set.
        /// </summary>
        public static readonly BindableProperty BarcodeTypeProperty = BindableProperty.Create(
            propertyName: "BarcodeType",
            returnType: typeof(BarcodeType),
            declaringType: typeof(BarcodeView),
            defaultValue: BarcodeType.CODE_128);
    }

    /// <summary>
    /// Each format owns one bit, from 1 for AZTEC up to 262144 (1 &lt;&lt; 18) for PLESSEY, so
    /// formats combine with bitwise OR; for example CODE_128 | QR_CODE is 16 | 2048 = 2064.
    /// </summary>
    [Flags]
    public enum BarcodeType
    {
        /** Aztec 2D barcode format. */
        AZTEC = 1 << 0,

        /** CODABAR 1D format. */
        CODABAR = 1 << 1,

        /** Code 39 1D format. */
        CODE_39 = 1 << 2,

        /** Code 93 1D format. */
        CODE_93 = 1 << 3,

        /** Code 128 1D format. */
        CODE_128 = 1 << 4,

        /** Data Matrix 2D barcode format. */
        DATA_MATRIX = 1 << 5,

        /** EAN-8 1D format. */
        EAN_8 = 1 << 6,

        /** EAN-13 1D format. */
        EAN_13 = 1 << 7,

        /** ITF (Interleaved Two of Five) 1D format. */
        ITF = 1 << 8,

        /** MAXICODE 2D barcode format. */
        MAXICODE = 1 << 9,

        /** PDF417 format. */
        PDF_417 = 1 << 10,

        /** QR Code 2D barcode format. */
        QR_CODE = 1 << 11,

        /** RSS 14 */
        RSS_14 = 1 << 12,

        /** RSS EXPANDED */
        RSS_EXPANDED = 1 << 13,

        /** UPC-A 1D format. */
        UPC_A = 1 << 14,

        /** UPC-E 1D format. */
        UPC_E = 1 << 15,

        /** UPC/EAN extension format. Not a stand-alone format. */
        UPC_EAN_EXTENSION = 1 << 16,

        /** MSI */
        MSI = 1 << 17,

        /** Plessey */
        PLESSEY = 1 << 18,

        /// <summary>
        /// Groups the eleven one-dimensional formats listed here into one mask, so a single value
        /// can stand for all of them.
        /// </summary>
        All_1D = CODABAR | CODE_39 | CODE_93 | CODE_128 | EAN_8 | EAN_13 | ITF | RSS_14 | RSS_EXPANDED | UPC_A | UPC_E,
    }
}
