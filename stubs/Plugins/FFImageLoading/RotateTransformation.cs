/*
 * Stands in for FFImageLoading.Transformations.RotateTransformation (package
 * Xamarin.FFImageLoading.Transformations). The phone UI rotates iOS photos by 90 degrees with it.
 * Positive degrees turn clockwise. Quarter turns give the exact turned image (width and height
 * swap); other angles turn the picture about its centre inside the same size, as the original does
 * without resizing.
 */
using FFImageLoading.Work;
using SkiaSharp;

namespace FFImageLoading.Transformations
{
    /// <summary>
    /// Rotates an image by a number of degrees.
    /// </summary>
    public class RotateTransformation : ITransformation, IBitmapTransformation
    {
        readonly double degrees;

        /// <summary>
        /// Creates a rotation.
        /// </summary>
        /// <param name="degrees">Clockwise angle in degrees.</param>
        public RotateTransformation(double degrees)
        {
            this.degrees = degrees;
        }

        SKBitmap IBitmapTransformation.Apply(SKBitmap source)
        {
            return SkiaImageWork.Rotate(source, degrees);
        }
    }
}
