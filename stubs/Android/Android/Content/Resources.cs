/*
 * Stands in for Android.Content.Res.Resources of Mono.Android: 003 reads colours (its palette
 * AndroidTheme and the text colours of its renderers) and a drawable by resource id. There are no
 * resource files: every colour is black except the framework's secondary text colour (grey), and a
 * drawable only knows its id.
 */
using System;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resources.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        internal Resources()
        {
        }

        /// <summary>
        /// The colour with a resource id: grey for the framework's secondary light text colour,
        /// black for any other id (the framework's primary light text and dark background colours
        /// are black too).
        /// </summary>
        /// <param name="id">The colour's resource id.</param>
        [Obsolete("deprecated")]
        public Color GetColor(int id)
        {
            if (id == Android.Resource.Color.SecondaryTextLight)
            {
                return new Color(Color.Rgb(0x80, 0x80, 0x80));
            }
            return new Color(Color.Rgb(0, 0, 0));
        }

        /// <summary>
        /// The drawable with a resource id.
        /// </summary>
        /// <param name="id">The drawable's resource id.</param>
        [Obsolete("deprecated")]
        public Drawable GetDrawable(int id)
        {
            return new Drawable(id);
        }
    }
}
