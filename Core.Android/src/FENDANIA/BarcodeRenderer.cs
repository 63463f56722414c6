/*
 * Renders a BarcodeView as an ImageView showing a bitmap that ZXing generates from the element's
 * text and type. The bitmap is redrawn when the element is first attached, when its size changes
 * and when its barcode or type property changes. Empty text, a size that is not yet positive or an
 * encoding error leaves the image blank.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using FENDANIA;
using Xamarin.Forms.Platform.Android;
using ZXing.Mobile;

[assembly: Xamarin.Forms.ExportRenderer(typeof(FENDANIA.BarcodeView), typeof(FENDANIA.BarcodeRenderer))]

namespace FENDANIA
{
    public class BarcodeRenderer : ViewRenderer<BarcodeView, ImageView>
    {
        public BarcodeRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<BarcodeView> e)
        {
            // The native ImageView is created once and reused when the renderer receives a new
            // element.
            if (Control == null)
            {
                SetNativeControl(new ImageView(Context));
                Control.SetScaleType(ImageView.ScaleType.FitCenter);
            }
            base.OnElementChanged(e);

            if(e.OldElement == null)
            {
                UpdateBarcode();
            }

            // The size handler moves from the old element to the new one, so a replaced element
            // stops triggering redraws.
            if (e.OldElement != null)
            {
                e.OldElement.SizeChanged -= OnElementSizeChanged;
            }
            if (e.NewElement != null)
            {
                e.NewElement.SizeChanged += OnElementSizeChanged;
            }
        }

        private void OnElementSizeChanged(object sender, EventArgs x)
        {
            UpdateBarcode();
        }

        private void UpdateBarcode()
        {
            // Cleared first, so an old barcode does not remain when the new one cannot be drawn.
            Control.SetImageBitmap(null);
            if(!String.IsNullOrEmpty(Element.Barcode))
            {
                try
                {
                    BarcodeWriter writer = new BarcodeWriter();
                    // Casts the element's type straight to ZXing's format, so the numeric values
                    // of the two enums must line up.
                    writer.Format = (ZXing.BarcodeFormat)Element.BarcodeType;

                    if(Element.Width > 0 && Element.Height > 0)
                    {
                        // Renders at twice the element size, so a 150 by 50 element gives a 300 by
                        // 100 bitmap. The check above skips the -1 size an element has before
                        // layout.
                        writer.Options.Width = (int)Element.Width * 2;
                        writer.Options.Height = (int)Element.Height * 2;
                        writer.Options.Hints.Add(ZXing.EncodeHintType.CHARACTER_SET, "utf-8");
                        Control.SetImageBitmap(writer.Write(Element.Barcode));
                    }
                }
                catch(System.Exception)
                {
                }
            }               
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if(e.PropertyName == BarcodeView.BarcodeProperty.PropertyName ||
               e.PropertyName == BarcodeView.BarcodeTypeProperty.PropertyName)
            {
                UpdateBarcode();
            }
        }
    }
}
