/*
 * Stands in for Android.Views.View, ViewGroup and IViewParent of Mono.Android: the native views The
 * Android head's renderers build and adjust (enable, focus, colour, visibility, layout parameters,
 * touch listener, click). Nothing draws or lays them out: they keep what they are told (the phone
 * host reads it back to show what the renderers did) and a group keeps its children.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    /// <summary>
    /// A native view.
    /// </summary>
    public class View : Java.Lang.Object
    {
        /// <summary>
        /// A view in a context.
        /// </summary>
        /// <param name="context">The activity it is shown in.</param>
        public View(Context context)
        {
            Context = context;
        }

        /// <summary>The activity it is shown in.</summary>
        public Context Context { get; }

        /// <summary>The group it is in, or null.</summary>
        public IViewParent Parent { get; internal set; }

        /// <summary>Whether it takes input.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Whether a touch may focus it.</summary>
        public bool FocusableInTouchMode { get; set; }

        /// <summary>Whether it has the focus.</summary>
        public bool IsFocused { get; private set; }

        /// <summary>Whether it is shown.</summary>
        public ViewStates Visibility { get; set; }

        /// <summary>How its group lays it out.</summary>
        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        /// <summary>Its background colour.</summary>
        internal Color BackgroundColor { get; private set; }

        /// <summary>Who sees its touch events first, or null.</summary>
        internal IOnTouchListener TouchListener { get; private set; }

        /// <summary>
        /// Raised when the user taps it (never on the stand-in phone, where no one touches a
        /// native view).
        /// </summary>
#pragma warning disable CS0067
        public event EventHandler Click;
#pragma warning restore CS0067

        /// <summary>
        /// Gives it the focus; returns whether it took it.
        /// </summary>
        public bool RequestFocus()
        {
            IsFocused = true;
            return true;
        }

        /// <summary>
        /// Takes the focus away.
        /// </summary>
        public void ClearFocus()
        {
            IsFocused = false;
        }

        /// <summary>
        /// Asks for it to be drawn again.
        /// </summary>
        public void Invalidate()
        {
        }

        /// <summary>
        /// Sets its background colour.
        /// </summary>
        /// <param name="color">The colour.</param>
        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        /// <summary>
        /// Sets who sees its touch events first.
        /// </summary>
        /// <param name="l">The listener, or null.</param>
        public void SetOnTouchListener(IOnTouchListener l)
        {
            TouchListener = l;
        }

        /// <summary>
        /// Sees a view's touch events before the view does.
        /// </summary>
        public interface IOnTouchListener
        {
            /// <summary>
            /// Called with a touch event; returns whether it was consumed.
            /// </summary>
            /// <param name="v">The view touched.</param>
            /// <param name="e">The event.</param>
            bool OnTouch(View v, MotionEvent e);
        }
    }

    /// <summary>
    /// What holds a view.
    /// </summary>
    public interface IViewParent
    {
        /// <summary>
        /// Asks the parents not to take over touch events (e.g. to scroll).
        /// </summary>
        /// <param name="disallowIntercept">True to ask, false to allow again.</param>
        void RequestDisallowInterceptTouchEvent(bool disallowIntercept);

        /// <summary>
        /// Asks for a new layout.
        /// </summary>
        void RequestLayout();
    }

    /// <summary>
    /// A view that holds other views.
    /// </summary>
    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        /// <summary>
        /// A group in a context.
        /// </summary>
        /// <param name="context">The activity it is shown in.</param>
        public ViewGroup(Context context) : base(context)
        {
        }

        /// <summary>Whether children may draw outside it.</summary>
        public bool ClipChildren { get; set; } = true;

        /// <summary>Its children.</summary>
        internal IReadOnlyList<View> Children => children;

        /// <summary>
        /// Adds a child.
        /// </summary>
        /// <param name="child">The child.</param>
        public void AddView(View child)
        {
            children.Add(child);
            child.Parent = this;
        }

        /// <inheritdoc />
        public void RequestDisallowInterceptTouchEvent(bool disallowIntercept)
        {
        }

        /// <inheritdoc />
        public void RequestLayout()
        {
        }

        /// <summary>
        /// How a group lays out a child: its width and height in pixels, or -1 (fill the group)
        /// or -2 (wrap the content).
        /// </summary>
        public class LayoutParams : Java.Lang.Object
        {
            /// <summary>
            /// Parameters of a size.
            /// </summary>
            /// <param name="width">The width.</param>
            /// <param name="height">The height.</param>
            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            /// <summary>The width.</summary>
            public int Width { get; set; }

            /// <summary>The height.</summary>
            public int Height { get; set; }
        }

        /// <summary>
        /// Layout parameters with margins.
        /// </summary>
        public class MarginLayoutParams : LayoutParams
        {
            /// <summary>
            /// Parameters of a size, no margins.
            /// </summary>
            /// <param name="width">The width.</param>
            /// <param name="height">The height.</param>
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            /// <summary>The left margin.</summary>
            public int LeftMargin { get; set; }

            /// <summary>The top margin.</summary>
            public int TopMargin { get; set; }

            /// <summary>The right margin.</summary>
            public int RightMargin { get; set; }

            /// <summary>The bottom margin.</summary>
            public int BottomMargin { get; set; }

            /// <summary>
            /// Sets the margins in pixels.
            /// </summary>
            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    /// <summary>
    /// Whether a view is shown.
    /// </summary>
    public enum ViewStates
    {
        /// <summary>Shown.</summary>
        Visible = 0,

        /// <summary>Hidden, keeping its space.</summary>
        Invisible = 4,

        /// <summary>Hidden, without space.</summary>
        Gone = 8,
    }

    /// <summary>
    /// Where content sits in a view.
    /// </summary>
    [Flags]
    public enum GravityFlags
    {
        /// <summary>Centred both ways.</summary>
        Center = 0x11,

        /// <summary>At the start of the line.</summary>
        Start = 0x800003,

        /// <summary>At the end of the line.</summary>
        End = 0x800005,
    }
}
