/*
 * Stands in for Syncfusion's ImageEditorResourceManager (package Syncfusion.Xamarin.SfImageEditor,
 * not served here), through which an app hands the editor its localized texts. The phone UI's
 * ImageEditorPage sets Manager; the stand-in editor shows no text that it would look up, so the
 * value is only kept.
 */
using System.Resources;

namespace Syncfusion.SfImageEditor.XForms
{
    /// <summary>
    /// Holds the resource manager the image editor takes its texts from.
    /// </summary>
    public static class ImageEditorResourceManager
    {
        /// <summary>
        /// The app's resource manager for the editor's texts, or null for the built-in ones.
        /// </summary>
        public static ResourceManager Manager { get; set; }
    }
}
