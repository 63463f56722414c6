/*
 * Stands in for FFImageLoading.Work.ITransformation (package Xamarin.FFImageLoading): the type of
 * what TaskParameter.Transform takes. The phone UI calls no member of it; the stand-in's
 * transformations do their work through the internal IBitmapTransformation.
 */
using SkiaSharp;

namespace FFImageLoading.Work
{
    /// <summary>
    /// An image transformation that <see cref="TaskParameter.Transform"/> applies.
    /// </summary>
    public interface ITransformation
    {
    }

    /// <summary>
    /// What the stand-in's transformations do: turn one bitmap into another.
    /// </summary>
    internal interface IBitmapTransformation
    {
        /// <summary>
        /// Returns the transformed bitmap, or <paramref name="source"/> itself when nothing changes.
        /// The caller disposes <paramref name="source"/> when a new bitmap is returned.
        /// </summary>
        SKBitmap Apply(SKBitmap source);
    }
}
