/*
 * Renders TintImage elements as normal images with a colour filter applied. The image is
 * recoloured when the element is attached and whenever its TintColor property changes.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using CorePCL;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CorePCL.TintImage), typeof(Core.Android.TintImageRenderer))]

namespace Core.Android
{
    public class TintImageRenderer : ImageRenderer
    {
        public TintImageRenderer()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Image> e)
        {
            base.OnElementChanged(e);
            UpdateTintColor();
        }

        private void UpdateTintColor()
        {
            if (Element != null)
            {
                // SrcAtop draws the tint only over the image's non-transparent pixels, so the
                // shape keeps its alpha while taking on the tint colour.
                Control.SetColorFilter(((TintImage)Element).TintColor.ToAndroid(), PorterDuff.Mode.SrcAtop);
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == TintImage.TintColorProperty.PropertyName)
            {
                UpdateTintColor();
            }
        }
    }
}
