/*
 * Draws a CustomImageButton as a Material floating action button wrapped in a FrameLayout that
 * becomes the native control. The button is built when an element is attached. A click runs the
 * element's Command. The image comes from a drawable resource looked up by file name, and
 * visibility follows IsEnabled. Later changes to the image or to IsEnabled run the same two update
 * methods again.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Widget;
using Google.Android.Material.FloatingActionButton;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Android.Views;
using CorePCL;
using Android.OS;
using Android.Content;

[assembly: ExportRenderer(typeof(FENDANIA.CustomImageButton), typeof(FENDANIA.Android.CustomImageButtonRenderer))]

namespace FENDANIA.Android
{
    public class CustomImageButtonRenderer : ViewRenderer<CustomImageButton, global::Android.Widget.FrameLayout>
    {
        #region Properties

        /// <summary>
        /// Kept apart from Control, which is the wrapping FrameLayout; both update methods work on
        /// this button.
        /// </summary>
        private FloatingActionButton ActionButton { get; set; }
        #endregion

        #region Methods

        protected override void OnElementChanged(ElementChangedEventArgs<CustomImageButton> e)
        {
            base.OnElementChanged(e);

            if (Element != null)
            {
                ActionButton = new FloatingActionButton(Context);

                FrameLayout boxLayout = new FrameLayout(Context);

                // -2 means wrap content for width and height; on Lollipop and later a margin of 24
                // pixels is added on every side.
                FrameLayout.LayoutParams lay = new FrameLayout.LayoutParams(-2, -2);

                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    lay.SetMargins(24, 24, 24, 24);
                }
                ActionButton.LayoutParameters = lay;
                boxLayout.AddView(ActionButton);

                // Clipping is turned off on both the box and the renderer so the button may draw
                // beyond their bounds.
                boxLayout.ClipChildren = false;

                this.ClipChildren = false;

                base.SetNativeControl(boxLayout);



                // Each attach builds a new button and layout, and this handler reads Element when
                // the click happens, not when it is attached.
                ActionButton.Click += (object sender, System.EventArgs args) =>
                {
                    // The command runs only when it is set, the element is enabled and CanExecute
                    // accepts the current CommandParameter.
                    if (Element.Command != null && Element.IsEnabled && Element.Command.CanExecute(Element.CommandParameter))
                    {
                        Element.Command.Execute(Element.CommandParameter);
                    }
                };

                // Both updates run after SetNativeControl and work on the ActionButton field
                // directly.
                this.UpdateBitmap();

                this.UpdateEnabled();
            }            
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Xamarin.Forms.Button.ImageProperty.PropertyName)
            {
                UpdateBitmap();
            }
            else if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
            {
                UpdateEnabled();
            }
        }

        /// <summary>
        /// Visibility Action Button master visibility logo
        /// </summary>
        private void UpdateEnabled()
        {
            if (Element.IsEnabled)
            {
                ActionButton.Visibility = ViewStates.Visible;
            }
            else
            {
                // Invisible hides the button but keeps its space in the layout.
                ActionButton.Visibility = ViewStates.Invisible;
            }

            if (Parent != null)
            {
                Parent.RequestLayout();
            }
        }

        /// <summary>
        /// Settaggio Drawable area Image Action Button
        /// </summary>
        private void UpdateBitmap()
        {
            // A null image or an empty file name leaves the current drawable on the button
            // unchanged.
            if (Element.Image != null && !string.IsNullOrEmpty(Element.Image.File))
            {
                // The file name is turned into a drawable resource id by
                // ResourceManager.GetDrawableByName.
                Drawable drawableLogo = Context.Resources.GetDrawable(ResourceManager.GetDrawableByName(Element.Image.File));
                ActionButton.SetImageDrawable(drawableLogo);
                if (drawableLogo != null)
                {
                    drawableLogo.Dispose();
                }
            }
        }

        #endregion
    }
}
