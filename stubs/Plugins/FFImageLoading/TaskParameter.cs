/*
 * Stands in for FFImageLoading.Work.TaskParameter (package Xamarin.FFImageLoading): the description
 * of one image load, built fluently. As in FFImageLoading, Transform and DownSample change this
 * object and return it, so a caller may ignore the returned value. AsPNGStreamAsync does the work
 * with SkiaSharp: decode (turned upright by the EXIF orientation, as FFImageLoading does),
 * downsample keeping the aspect ratio, apply the transformations in order, encode PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace FFImageLoading.Work
{
    /// <summary>
    /// One image load: its source, downsampling and transformations.
    /// </summary>
    public class TaskParameter
    {
        readonly Func<CancellationToken, Task<Stream>> source;
        readonly List<ITransformation> transformations = new List<ITransformation>();
        int downSampleWidth;
        int downSampleHeight;

        internal TaskParameter(Func<CancellationToken, Task<Stream>> source)
        {
            this.source = source;
        }

        /// <summary>
        /// Adds a transformation, applied after downsampling in the order added.
        /// </summary>
        /// <param name="transformation">A transformation of FFImageLoading.Transformations.</param>
        /// <returns>This object.</returns>
        public TaskParameter Transform(ITransformation transformation)
        {
            if (transformation == null)
            {
                throw new ArgumentNullException(nameof(transformation));
            }
            if (!(transformation is IBitmapTransformation))
            {
                throw new NotSupportedException("The FFImageLoading stand-in cannot apply " + transformation.GetType().FullName + ".");
            }
            transformations.Add(transformation);
            return this;
        }

        /// <summary>
        /// Makes the decoded image at most this wide and high (in pixels), keeping its aspect ratio;
        /// 0 leaves that side free. A smaller image is not enlarged.
        /// </summary>
        /// <param name="width">Largest width in pixels, or 0.</param>
        /// <param name="height">Largest height in pixels, or 0.</param>
        /// <returns>This object.</returns>
        public TaskParameter DownSample(int width = 0, int height = 0)
        {
            downSampleWidth = Math.Max(0, width);
            downSampleHeight = Math.Max(0, height);
            return this;
        }

        /// <summary>
        /// Loads the image and returns it encoded as PNG, positioned at its start.
        /// </summary>
        /// <exception cref="InvalidDataException">The stream holds no image SkiaSharp can decode.</exception>
        public async Task<Stream> AsPNGStreamAsync()
        {
            Stream input = await source(CancellationToken.None).ConfigureAwait(false);
            if (input == null)
            {
                throw new InvalidDataException("The image stream is null.");
            }

            return await Task.Run(() =>
            {
                SKBitmap bitmap;
                using (input)
                {
                    bitmap = SkiaImageWork.Decode(input);
                }

                try
                {
                    bitmap = Replace(bitmap, SkiaImageWork.DownSample(bitmap, downSampleWidth, downSampleHeight));
                    foreach (ITransformation transformation in transformations)
                    {
                        bitmap = Replace(bitmap, ((IBitmapTransformation)transformation).Apply(bitmap));
                    }
                    return (Stream)SkiaImageWork.EncodePng(bitmap);
                }
                finally
                {
                    bitmap.Dispose();
                }
            }).ConfigureAwait(false);
        }

        static SKBitmap Replace(SKBitmap old, SKBitmap result)
        {
            if (!ReferenceEquals(old, result))
            {
                old.Dispose();
            }
            return result;
        }
    }
}
