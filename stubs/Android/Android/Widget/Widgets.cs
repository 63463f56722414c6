/*
 * Stands in for the Android.Widget views of Mono.Android that the Android head's renderers create
 * or adjust: ImageView (barcode, tint, floating button), FrameLayout (the floating button's box),
 * TextView and EditText (the entry and editor), SearchView (the search bar). They keep what they
 * are told; none is drawn.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    /// <summary>
    /// A view that shows an image.
    /// </summary>
    public class ImageView : View
    {
        /// <summary>
        /// An empty image view.
        /// </summary>
        /// <param name="context">The activity it is shown in.</param>
        public ImageView(Context context) : base(context)
        {
        }

        /// <summary>The bitmap shown, or null.</summary>
        internal Bitmap Bitmap { get; private set; }

        /// <summary>The drawable shown, or null.</summary>
        internal Drawable Drawable { get; private set; }

        /// <summary>The tint, or null.</summary>
        internal Color? ColorFilter { get; private set; }

        /// <summary>How the tint is combined with the image.</summary>
        internal PorterDuff.Mode ColorFilterMode { get; private set; }

        /// <summary>
        /// Sets how the image fits the view.
        /// </summary>
        /// <param name="scaleType">How it fits.</param>
        public void SetScaleType(ScaleType scaleType)
        {
        }

        /// <summary>
        /// Shows a bitmap.
        /// </summary>
        /// <param name="bm">The bitmap, or null for none.</param>
        public void SetImageBitmap(Bitmap bm)
        {
            Bitmap = bm;
            Drawable = null;
        }

        /// <summary>
        /// Shows a drawable.
        /// </summary>
        /// <param name="drawable">The drawable, or null for none.</param>
        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
            Bitmap = null;
        }

        /// <summary>
        /// Tints the image.
        /// </summary>
        /// <param name="color">The tint.</param>
        /// <param name="mode">How it is combined with the image.</param>
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = color;
            ColorFilterMode = mode;
        }

        /// <summary>
        /// How an image fits its view.
        /// </summary>
        public enum ScaleType
        {
            /// <summary>Scaled to fill, ignoring the aspect ratio.</summary>
            FitXy,

            /// <summary>Scaled to fit, at the start.</summary>
            FitStart,

            /// <summary>Scaled to fit, centred.</summary>
            FitCenter,

            /// <summary>Scaled to fit, at the end.</summary>
            FitEnd,

            /// <summary>Not scaled, centred.</summary>
            Center,

            /// <summary>Scaled to fill, centred, cropped.</summary>
            CenterCrop,
        }
    }

    /// <summary>
    /// A group that stacks its children.
    /// </summary>
    public class FrameLayout : ViewGroup
    {
        /// <summary>
        /// An empty frame.
        /// </summary>
        /// <param name="context">The activity it is shown in.</param>
        public FrameLayout(Context context) : base(context)
        {
        }

        /// <summary>
        /// How a frame lays out a child.
        /// </summary>
        public new class LayoutParams : MarginLayoutParams
        {
            /// <summary>
            /// Parameters of a size.
            /// </summary>
            /// <param name="width">The width, -1 to fill or -2 to wrap.</param>
            /// <param name="height">The height, -1 to fill or -2 to wrap.</param>
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    /// <summary>
    /// A view that shows text.
    /// </summary>
    public class TextView : View
    {
        /// <summary>
        /// An empty text view.
        /// </summary>
        /// <param name="context">The activity it is shown in.</param>
        public TextView(Context context) : base(context)
        {
        }

        /// <summary>Where the text sits.</summary>
        public GravityFlags Gravity { get; set; }

        /// <summary>The kind of text it takes.</summary>
        public InputTypes InputType { get; set; }

        /// <summary>The text colour.</summary>
        internal Color TextColor { get; private set; }

        /// <summary>
        /// Sets the text colour.
        /// </summary>
        /// <param name="color">The colour.</param>
        public void SetTextColor(Color color)
        {
            TextColor = color;
        }
    }

    /// <summary>
    /// A text view the user edits.
    /// </summary>
    public class EditText : TextView
    {
        /// <summary>
        /// An empty edit field.
        /// </summary>
        /// <param name="context">The activity it is shown in.</param>
        public EditText(Context context) : base(context)
        {
        }
    }

    /// <summary>
    /// A search field.
    /// </summary>
    public class SearchView : ViewGroup
    {
        /// <summary>
        /// An empty search field.
        /// </summary>
        /// <param name="context">The activity it is shown in.</param>
        public SearchView(Context context) : base(context)
        {
        }
    }
}
