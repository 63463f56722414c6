/*
 * Stands in for Syncfusion's ImageSavingEventArgs (package Syncfusion.Xamarin.SfImageEditor, not
 * served here): what SfImageEditor.ImageSaving hands its handlers. The phone UI's ImageDataContext
 * sets Cancel and reads Stream.
 */
using System.ComponentModel;
using System.IO;

namespace Syncfusion.SfImageEditor.XForms
{
    /// <summary>
    /// The image about to be saved; set <see cref="CancelEventArgs.Cancel"/> to save it yourself.
    /// </summary>
    public class ImageSavingEventArgs : CancelEventArgs
    {
        internal ImageSavingEventArgs(Stream stream)
        {
            Stream = stream;
        }

        /// <summary>
        /// The image bytes, positioned at their start.
        /// </summary>
        public Stream Stream { get; }
    }
}
