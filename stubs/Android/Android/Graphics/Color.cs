/*
 * Stands in for Android.Graphics.Color and PorterDuff of Mono.Android: the Android head's palette
 * (AndroidTheme) builds colours from RGB values, and its renderers set text, background and tint
 * colours (the tint with PorterDuff.Mode.SrcAtop). A colour is a 32-bit ARGB value.
 */
using System.Globalization;

namespace Android.Graphics
{
    /// <summary>
    /// A colour as a 32-bit ARGB value.
    /// </summary>
    public struct Color
    {
        readonly int argb;

        /// <summary>
        /// A colour from its ARGB value.
        /// </summary>
        /// <param name="argb">Alpha in the top byte, then red, green and blue.</param>
        public Color(int argb)
        {
            this.argb = argb;
        }

        /// <summary>Opaque white.</summary>
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));

        /// <summary>Opaque black.</summary>
        public static Color Black => new Color(unchecked((int)0xFF000000));

        /// <summary>Alpha, 0 to 255.</summary>
        public byte A => (byte)((argb >> 24) & 0xFF);

        /// <summary>Red, 0 to 255.</summary>
        public byte R => (byte)((argb >> 16) & 0xFF);

        /// <summary>Green, 0 to 255.</summary>
        public byte G => (byte)((argb >> 8) & 0xFF);

        /// <summary>Blue, 0 to 255.</summary>
        public byte B => (byte)(argb & 0xFF);

        /// <summary>
        /// The ARGB value of an opaque colour.
        /// </summary>
        /// <param name="red">Red, 0 to 255.</param>
        /// <param name="green">Green, 0 to 255.</param>
        /// <param name="blue">Blue, 0 to 255.</param>
        public static int Rgb(int red, int green, int blue)
        {
            return unchecked((int)0xFF000000) | ((red & 0xFF) << 16) | ((green & 0xFF) << 8) | (blue & 0xFF);
        }

        /// <summary>
        /// The ARGB value.
        /// </summary>
        public int ToArgb()
        {
            return argb;
        }

        /// <summary>
        /// The colour as "#AARRGGBB".
        /// </summary>
        public override string ToString()
        {
            return "#" + unchecked((uint)argb).ToString("X8", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Ways to combine a colour with what is drawn.
    /// </summary>
    public class PorterDuff : Java.Lang.Object
    {
        PorterDuff()
        {
        }

        /// <summary>
        /// A way to combine source and destination pixels.
        /// </summary>
        public enum Mode
        {
            /// <summary>Nothing is drawn.</summary>
            Clear,

            /// <summary>Only the source.</summary>
            Src,

            /// <summary>The source over the destination.</summary>
            SrcOver,

            /// <summary>The source where the destination is.</summary>
            SrcIn,

            /// <summary>The source over the destination, only where the destination is.</summary>
            SrcAtop,

            /// <summary>Source times destination.</summary>
            Multiply,
        }
    }
}
