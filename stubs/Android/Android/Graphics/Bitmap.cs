/*
 * Stands in for Android.Graphics.Bitmap and Android.Graphics.Drawables.Drawable of Mono.Android:
 * The Android head shows a barcode bitmap (drawn by ZXing.Mobile's BarcodeWriter) and a drawable
 * resource in image views. A bitmap keeps its size and its pixels (32-bit BGRA, row by row); a
 * drawable only knows its resource id.
 */
namespace Android.Graphics
{
    /// <summary>
    /// An image in memory.
    /// </summary>
    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        /// <summary>The width in pixels.</summary>
        public int Width { get; }

        /// <summary>The height in pixels.</summary>
        public int Height { get; }

        /// <summary>The pixels, 4 bytes each (blue, green, red, alpha), row by row.</summary>
        public byte[] Pixels { get; }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>
    /// Something that can be drawn, from the app's resources.
    /// </summary>
    public class Drawable : Java.Lang.Object
    {
        internal Drawable(int resourceId)
        {
            ResourceId = resourceId;
        }

        /// <summary>The resource id it was loaded from.</summary>
        public int ResourceId { get; }
    }
}
