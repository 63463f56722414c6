/*
 * Stands in for Syncfusion's SfImageEditor control (package Syncfusion.Xamarin.SfImageEditor,
 * commercial and not served here). The phone UI's ImageEditorPage shows one and ImageDataContext
 * gives it the image (Source) and takes the saved image from its ImageSaving event. Of the editing
 * this stand-in offers rotation only: it shows the image, a "Rotate" button that turns it a quarter
 * clockwise (through the SkiaSharp helpers of the FFImageLoading stand-in) and a "Save" button;
 * tapping Save reads the image bytes from the source (a stream or a file) and raises ImageSaving
 * with them. When no handler cancels, the real control would store the image in the phone's
 * gallery; this one keeps nothing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading;
using Xamarin.Forms;

namespace Syncfusion.SfImageEditor.XForms
{
    /// <summary>
    /// An image editor view: the image, a Rotate and a Save button.
    /// </summary>
    public class SfImageEditor : ContentView
    {
        /// <summary>
        /// Backing property of <see cref="Source"/>.
        /// </summary>
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(SfImageEditor), null,
                propertyChanged: (b, o, n) => ((SfImageEditor)b).image.Source = (ImageSource)n);

        readonly Image image;
        readonly Button saveButton;
        bool saving;

        /// <summary>
        /// Creates the editor with no image.
        /// </summary>
        public SfImageEditor()
        {
            image = new Image
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            saveButton = new Button
            {
                Text = "Save",
                HorizontalOptions = LayoutOptions.Center
            };
            saveButton.Clicked += OnSaveClicked;

            var rotateButton = new Button
            {
                Text = "Rotate",
                HorizontalOptions = LayoutOptions.Center
            };
            rotateButton.Clicked += OnRotateClicked;

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { image, rotateButton, saveButton }
            };
        }

        /// <summary>
        /// Raised when Save is tapped, with the image bytes. Setting
        /// <see cref="System.ComponentModel.CancelEventArgs.Cancel"/> stops the editor's own saving.
        /// </summary>
        public event EventHandler<ImageSavingEventArgs> ImageSaving;

        /// <summary>
        /// The image being edited: a stream or file image source.
        /// </summary>
        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        async void OnRotateClicked(object sender, EventArgs e)
        {
            byte[] bytes = await ReadSourceAsync(Source);
            if (bytes == null)
            {
                return;
            }
            using (var bitmap = SkiaImageWork.Decode(new MemoryStream(bytes, false)))
            using (var rotated = SkiaImageWork.Rotate(bitmap, 90))
            {
                byte[] png = SkiaImageWork.EncodePng(rotated).ToArray();
                Source = ImageSource.FromStream(() => new MemoryStream(png, false));
            }
        }

        async void OnSaveClicked(object sender, EventArgs e)
        {
            if (saving)
            {
                return;
            }

            saving = true;
            try
            {
                byte[] bytes = await ReadSourceAsync(Source);
                if (bytes == null)
                {
                    return;
                }
                ImageSaving?.Invoke(this, new ImageSavingEventArgs(new MemoryStream(bytes, false)));
            }
            finally
            {
                saving = false;
            }
        }

        /// <summary>
        /// Reads the bytes of a stream or file image source; null when there is no source.
        /// </summary>
        static async Task<byte[]> ReadSourceAsync(ImageSource source)
        {
            switch (source)
            {
                case null:
                    return null;
                case StreamImageSource streamSource:
                    if (streamSource.Stream == null)
                    {
                        return null;
                    }
                    using (Stream stream = await streamSource.Stream(CancellationToken.None))
                    {
                        if (stream == null)
                        {
                            return null;
                        }
                        var buffer = new MemoryStream();
                        await stream.CopyToAsync(buffer);
                        return buffer.ToArray();
                    }
                case FileImageSource fileSource:
                    if (string.IsNullOrEmpty(fileSource.File))
                    {
                        return null;
                    }
                    using (Stream stream = File.OpenRead(fileSource.File))
                    {
                        var buffer = new MemoryStream();
                        await stream.CopyToAsync(buffer);
                        return buffer.ToArray();
                    }
                default:
                    throw new NotSupportedException("The image editor stand-in reads only stream and file image sources, not " + source.GetType().Name + ".");
            }
        }
    }
}
