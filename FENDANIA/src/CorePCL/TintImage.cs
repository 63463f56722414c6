/*
 * An image whose opaque pixels are painted in one colour (the icons on buttons and tiles). The
 * platform renderer (Core.Android.TintImageRenderer) reads TintColor and applies it; elsewhere
 * the image shows as a plain image.
 */
using Xamarin.Forms;

namespace CorePCL
{
    public class TintImage : Xamarin.Forms.Image
    {
        /// <summary>
        /// The bindable property behind TintColor. Its default, transparent, leaves the image
        /// untinted.
        /// </summary>
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(TintImage), Color.Transparent);

        /// <summary>
        /// The colour the image's opaque pixels are painted in.
        /// </summary>
        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }
    }
}
