/*
 * Stands in for Android.Content.Res.Resources of Mono.Android: the Android head reads colours (its
 * palette AndroidTheme and the text colours of its renderers) and a drawable by resource id. The
 * app's colours are those its Resources/values/colors.xml gives (copied beside the app by its
 * build) to the names of its resource ids (the class its ResourceDesigner attribute names); of the
 * framework's colours, the secondary text colour is grey and the others are black. A drawable only
 * knows its id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resources.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        readonly Lazy<Dictionary<int, Color>> appColors = new Lazy<Dictionary<int, Color>>(AppColors);

        internal Resources()
        {
        }

        /// <summary>
        /// The colour with a resource id: the app's colour of that id, grey for the framework's
        /// secondary light text colour, black for any other id (the framework's primary light text
        /// and dark background colours are black too).
        /// </summary>
        /// <param name="id">The colour's resource id.</param>
        [Obsolete("deprecated")]
        public Color GetColor(int id)
        {
            if (appColors.Value.TryGetValue(id, out var color))
            {
                return color;
            }
            if (id == Android.Resource.Color.SecondaryTextLight)
            {
                return new Color(Color.Rgb(0x80, 0x80, 0x80));
            }
            return new Color(Color.Rgb(0, 0, 0));
        }

        /// <summary>
        /// The app's colours by id: each id of its Resource.Color with the "#RRGGBB" or "#AARRGGBB"
        /// value that colors.xml gives its name.
        /// </summary>
        static Dictionary<int, Color> AppColors()
        {
            var designer = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => (Assembly: a, Attribute: a.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>()))
                .FirstOrDefault(d => d.Attribute?.IsApplication == true);
            var ids = designer.Assembly?.GetType(designer.Attribute.FullName + "+Color");
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", "values", "colors.xml");
            if (ids == null || !File.Exists(file))
            {
                return new Dictionary<int, Color>();
            }
            var values = XDocument.Load(file).Root.Elements("color").ToDictionary(e => (string)e.Attribute("name"), e => e.Value.Trim().TrimStart('#'));
            return ids.GetFields().Where(f => f.IsLiteral && values.ContainsKey(f.Name)).ToDictionary(
                f => (int)f.GetRawConstantValue(),
                f => new Color(unchecked((int)((values[f.Name].Length == 6 ? 0xFF000000 : 0) | uint.Parse(values[f.Name], NumberStyles.HexNumber)))));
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
