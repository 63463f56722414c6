/*
 * Registered for every BoxView, this renderer keeps the default drawing. Only boxes whose StyleId
 * is "SeparatorStyleId" get the theme's separator background colour.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(BoxView), typeof(FENDANIA.Android.CustomBoxViewRenderer))]

namespace FENDANIA.Android
{
	public class CustomBoxViewRenderer : BoxRenderer
    {
		protected override void OnElementChanged(ElementChangedEventArgs<BoxView> e)
        {
            base.OnElementChanged(e);

            if (Element != null && Element.StyleId == "SeparatorStyleId")
            {
                this.SetBackgroundColor(AndroidTheme.SeparatorColor);
            }
        }
    }
}
