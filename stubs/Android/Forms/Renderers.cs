/*
 * Stands in for the renderer bases of Xamarin.Forms.Platform.Android that the Android head's
 * renderers derive from (VisualElementRenderer, ViewRenderer, ImageRenderer, BoxRenderer,
 * EditorRenderer, EntryRenderer, SearchBarRenderer), their native control FormsEditText,
 * ElementChangedEventArgs, ColorExtensions.ToAndroid and ResourceManager.GetDrawableByName, and
 * IVisualElementRenderer, as which the platform creates renderers. A renderer is a native view
 * group that follows one Xamarin.Forms element (SetElement). Forms.Init registers the Android
 * head's renderers with Xamarin.Forms' Registrar; the phone host creates the registered renderer of
 * each element of the page it shows and still prints the Xamarin.Forms page tree itself. The bases
 * create their native control and leave it as it is: they do not copy the element's own properties
 * to it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Widget;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The old and new element of a renderer.
    /// </summary>
    /// <typeparam name="TElement">The element type.</typeparam>
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        /// <summary>
        /// The change from one element to another.
        /// </summary>
        /// <param name="oldElement">The element before, or null.</param>
        /// <param name="newElement">The element after, or null.</param>
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        /// <summary>The element before, or null.</summary>
        public TElement OldElement { get; }

        /// <summary>The element after, or null.</summary>
        public TElement NewElement { get; }
    }

    /// <summary>
    /// A renderer as the platform creates it (through the Registrar) and gives it its element.
    /// </summary>
    public interface IVisualElementRenderer : IRegisterable
    {
        /// <summary>The element shown, or null.</summary>
        VisualElement Element { get; }

        /// <summary>The native view (the renderer itself).</summary>
        AView View { get; }

        /// <summary>
        /// Shows an element.
        /// </summary>
        /// <param name="element">The element.</param>
        void SetElement(VisualElement element);
    }

    /// <summary>
    /// A native view group that shows a Xamarin.Forms element.
    /// </summary>
    /// <typeparam name="TElement">The element type.</typeparam>
    public class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        /// <summary>
        /// A renderer in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// A renderer in the activity of <see cref="Forms.Context"/>.
        /// </summary>
        [Obsolete("This constructor is obsolete as of version 2.5. Please use VisualElementRenderer(Context) instead.")]
        protected VisualElementRenderer() : this(Forms.Context)
        {
        }

        /// <summary>
        /// The element shown, or null.
        /// </summary>
        public TElement Element { get; private set; }

        /// <inheritdoc />
        VisualElement IVisualElementRenderer.Element => Element;

        /// <inheritdoc />
        AView IVisualElementRenderer.View => this;

        /// <summary>
        /// Shows an element: calls <see cref="OnElementChanged"/>, then passes the element's
        /// property changes to <see cref="OnElementPropertyChanged"/>.
        /// </summary>
        /// <param name="element">The element.</param>
        public void SetElement(TElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }

            Element = element;
            if (element != null)
            {
                element.PropertyChanged += OnElementPropertyChanged;
            }

            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
        }

        /// <inheritdoc />
        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            SetElement((TElement)element);
        }

        /// <summary>
        /// Called when the element shown changes.
        /// </summary>
        /// <param name="e">The old and new element.</param>
        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        /// <summary>
        /// Called when a property of the element changes.
        /// </summary>
        /// <param name="sender">The element.</param>
        /// <param name="e">The property.</param>
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    /// <summary>
    /// A renderer that shows a view through one native control.
    /// </summary>
    /// <typeparam name="TView">The Xamarin.Forms view type.</typeparam>
    /// <typeparam name="TNativeView">The native control type.</typeparam>
    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        /// <summary>
        /// A renderer in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        protected ViewRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// A renderer in the activity of <see cref="Forms.Context"/>.
        /// </summary>
        [Obsolete("This constructor is obsolete as of version 2.5. Please use ViewRenderer(Context) instead.")]
        protected ViewRenderer() : this(Forms.Context)
        {
        }

        /// <summary>
        /// The native control, or null before <see cref="SetNativeControl"/>.
        /// </summary>
        public TNativeView Control { get; private set; }

        /// <summary>
        /// Sets the native control and adds it to the renderer.
        /// </summary>
        /// <param name="control">The control.</param>
        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    /// <summary>
    /// Shows an Image in an ImageView.
    /// </summary>
    public class ImageRenderer : ViewRenderer<Image, ImageView>
    {
        /// <summary>
        /// A renderer in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        public ImageRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// A renderer in the activity of <see cref="Forms.Context"/>.
        /// </summary>
        [Obsolete("This constructor is obsolete as of version 2.5. Please use ImageRenderer(Context) instead.")]
        public ImageRenderer() : this(Forms.Context)
        {
        }

        /// <inheritdoc />
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new ImageView(Context));
            }
        }
    }

    /// <summary>
    /// Shows a BoxView as a coloured view group.
    /// </summary>
    public class BoxRenderer : VisualElementRenderer<BoxView>
    {
        /// <summary>
        /// A renderer in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        public BoxRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// A renderer in the activity of <see cref="Forms.Context"/>.
        /// </summary>
        [Obsolete("This constructor is obsolete as of version 2.5. Please use BoxRenderer(Context) instead.")]
        public BoxRenderer() : this(Forms.Context)
        {
        }
    }

    /// <summary>
    /// The edit field of the Entry and Editor renderers.
    /// </summary>
    public class FormsEditText : EditText
    {
        /// <summary>
        /// An empty edit field.
        /// </summary>
        /// <param name="context">The activity.</param>
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    /// <summary>
    /// Shows an Editor in a FormsEditText.
    /// </summary>
    public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        /// <summary>
        /// A renderer in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        public EditorRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// A renderer in the activity of <see cref="Forms.Context"/>.
        /// </summary>
        [Obsolete("This constructor is obsolete as of version 2.5. Please use EditorRenderer(Context) instead.")]
        public EditorRenderer() : this(Forms.Context)
        {
        }

        /// <inheritdoc />
        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new FormsEditText(Context));
            }
        }
    }

    /// <summary>
    /// Shows an Entry in a FormsEditText.
    /// </summary>
    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        /// <summary>
        /// A renderer in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        public EntryRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// A renderer in the activity of <see cref="Forms.Context"/>.
        /// </summary>
        [Obsolete("This constructor is obsolete as of version 2.5. Please use EntryRenderer(Context) instead.")]
        public EntryRenderer() : this(Forms.Context)
        {
        }

        /// <inheritdoc />
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new FormsEditText(Context));
            }
        }
    }

    /// <summary>
    /// Shows a SearchBar in a SearchView.
    /// </summary>
    public class SearchBarRenderer : ViewRenderer<SearchBar, SearchView>
    {
        /// <summary>
        /// A renderer in a context.
        /// </summary>
        /// <param name="context">The activity.</param>
        public SearchBarRenderer(Context context) : base(context)
        {
        }

        /// <inheritdoc />
        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new SearchView(Context));
            }
        }
    }

    /// <summary>
    /// Converts Xamarin.Forms colours to Android colours.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// The Android colour of a Xamarin.Forms colour (Color.Default gives transparent black).
        /// </summary>
        /// <param name="self">The colour.</param>
        public static AColor ToAndroid(this Color self)
        {
            int Channel(double value)
            {
                return (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
            }

            return new AColor((Channel(self.A) << 24) | (Channel(self.R) << 16) | (Channel(self.G) << 8) | Channel(self.B));
        }
    }

    /// <summary>
    /// Finds the app's resources by name.
    /// </summary>
    public static class ResourceManager
    {
        /// <summary>
        /// The id of the drawable with a file name (its extension left out), read from the app's
        /// generated Resource.Drawable class; 0 when there is none.
        /// </summary>
        /// <param name="name">The drawable's file name, e.g. "icon.png".</param>
        [Obsolete("GetDrawableByName(string) is obsolete as of version 4.8. Please use GetDrawableByName(string, Context) instead.")]
        public static int GetDrawableByName(string name)
        {
            var context = Forms.Context;
            if (string.IsNullOrEmpty(name) || context == null)
            {
                return 0;
            }

            var field = System.IO.Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
            var drawables = context.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == "Drawable" && t.DeclaringType?.Name == "Resource");
            var value = drawables?.GetField(field, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            return value is int id ? id : 0;
        }
    }
}
