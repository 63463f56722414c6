/*
 * Stands in for FFImageLoading's ImageService (package Xamarin.FFImageLoading), which no registry
 * serves here. The phone UI uses it only to load a picked or captured photo from a stream, rotate
 * and downsample it and get it back as PNG (ImageDataContext, AttachmentDataContext); the work is
 * done with SkiaSharp in TaskParameter.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Work;

namespace FFImageLoading
{
    /// <summary>
    /// Entry point for loading images.
    /// </summary>
    public class ImageService
    {
        ImageService()
        {
        }

        /// <summary>
        /// The shared image service.
        /// </summary>
        public static ImageService Instance { get; } = new ImageService();

        /// <summary>
        /// Starts describing the loading of an image read from a stream. Nothing is read until the
        /// result is asked for (<see cref="TaskParameter.AsPNGStreamAsync"/>).
        /// </summary>
        /// <param name="stream">Opens the image stream; it is disposed after decoding.</param>
        public TaskParameter LoadStream(Func<CancellationToken, Task<Stream>> stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            return new TaskParameter(stream);
        }
    }
}
