/*
 * Android's part in rendering: as the platform does for the page it shows, the host asks
 * Xamarin.Forms' Registrar for the renderer registered (with ExportRenderer, which Forms.Init reads)
 * for each element of the shown page, hidden ones included, by the element's type or a base type.
 * It creates each once, with the activity as its context where it has a (Context) constructor,
 * keeps it while the element lives and gives it the element (SetElement), so the renderer's own
 * code runs against the stand-in native views and sees the element's later property changes.
 * Elements with no registered renderer get none. What a renderer set on its native views is read
 * back for the screen and the tree command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace AndroidHost
{
    /// <summary>
    /// The renderers of the elements shown.
    /// </summary>
    internal static class Renderers
    {
        /// <summary>Each element asked for and its renderer (null when it has none).</summary>
        static readonly ConditionalWeakTable<Element, IVisualElementRenderer> renderers = new ConditionalWeakTable<Element, IVisualElementRenderer>();

        /// <summary>
        /// Creates the renderers of a page's elements that were not asked for yet (on the UI
        /// thread).
        /// </summary>
        /// <param name="element">The page shown, or null.</param>
        /// <param name="context">The activity.</param>
        /// <param name="crashed">Told of an exception a renderer threw.</param>
        public static void Create(Element element, Context context, Action<Exception> crashed)
        {
            if (element == null)
            {
                return;
            }
            if (element is VisualElement visual && !renderers.TryGetValue(element, out _))
            {
                IVisualElementRenderer renderer = null;
                try
                {
                    renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context);
                    renderers.Add(element, renderer);
                    renderer?.SetElement(visual);
                }
                catch (Exception e)
                {
                    renderers.AddOrUpdate(element, renderer);
                    crashed(e);
                }
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                if (!(child is Page))
                {
                    Create(child, context, crashed);
                }
            }
        }

        /// <summary>
        /// The bitmap an element's renderer shows in an image view, or null.
        /// </summary>
        public static Bitmap BitmapOf(Element element)
        {
            return renderers.TryGetValue(element, out var renderer) && renderer != null
                ? Views(renderer.View).OfType<ImageView>().Select(v => v.Bitmap).FirstOrDefault(b => b != null)
                : null;
        }

        /// <summary>
        /// An element's renderer and what it set on its native views
        /// (" => CustomEntryRenderer > FormsEditText gravity End, input NumberFlagSigned"), or an
        /// empty string when it has none.
        /// </summary>
        public static string Describe(Element element)
        {
            return renderers.TryGetValue(element, out var renderer) && renderer != null ? " => " + Describe(renderer.View) : string.Empty;
        }

        static string Describe(AView view)
        {
            var state = new List<string>();
            if (view.BackgroundColor.ToArgb() != 0)
            {
                state.Add("background " + view.BackgroundColor);
            }
            if (!view.Enabled)
            {
                state.Add("disabled");
            }
            if (view.Visibility != global::Android.Views.ViewStates.Visible)
            {
                state.Add(view.Visibility.ToString().ToLowerInvariant());
            }
            if (view.IsFocused)
            {
                state.Add("focused");
            }
            if (view.TouchListener != null)
            {
                state.Add("touch listener");
            }
            switch (view)
            {
                case ImageView image:
                    if (image.Bitmap != null)
                    {
                        state.Add(string.Format(CultureInfo.InvariantCulture, "bitmap {0}x{1}", image.Bitmap.Width, image.Bitmap.Height));
                    }
                    if (image.Drawable != null)
                    {
                        state.Add("drawable 0x" + image.Drawable.ResourceId.ToString("x", CultureInfo.InvariantCulture));
                    }
                    if (image.ColorFilter != null)
                    {
                        state.Add("tint " + image.ColorFilter.Value + " " + image.ColorFilterMode);
                    }
                    break;
                case TextView text:
                    if (text.Gravity != 0)
                    {
                        state.Add("gravity " + text.Gravity);
                    }
                    if (text.InputType != 0)
                    {
                        state.Add("input " + text.InputType);
                    }
                    if (text.TextColor.ToArgb() != 0)
                    {
                        state.Add("text " + text.TextColor);
                    }
                    break;
            }

            string described = view.GetType().Name + (state.Count > 0 ? " " + string.Join(", ", state) : string.Empty);
            if (view is AViewGroup group)
            {
                foreach (var child in group.Children)
                {
                    described += " > " + Describe(child);
                }
            }
            return described;
        }

        /// <summary>
        /// A native view and the views under it.
        /// </summary>
        static IEnumerable<AView> Views(AView view)
        {
            yield return view;
            if (view is AViewGroup group)
            {
                foreach (var child in group.Children.SelectMany(Views))
                {
                    yield return child;
                }
            }
        }
    }
}
