/*
 * Shows a Syncfusion image editor filling the page, with editor strings loaded from the app's
 * resources and a localized Cancel toolbar item that closes the modal page.
 */
using Syncfusion.SfImageEditor.XForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;

namespace FENDANIA
{
    public class ImageEditorPage : ContentPage
    {

        public SfImageEditor Editor { get; private set; } = new SfImageEditor();

        /// <summary>
        /// Field initializers run before the constructor, so this is already set when the Cancel
        /// text is looked up.
        /// </summary>
        public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;

        public ImageEditorPage(string title)
        {
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            this.Title = title;
            // The manager is static and is set again on each construction, so it applies to every
            // editor, not only this one.
            ImageEditorResourceManager.Manager = new System.Resources.ResourceManager("FENDANIA.Resources.Syncfusion.SfImageEditor.XForms", GetType().Assembly);
            this.Content = Editor;

            ToolbarItems.Add(new ToolbarItem()
            {
                Text = Localization.GetText("CancelButton"),
                IconImageSource = "Images/close.png",
                Command = new Command(() =>
                {
                    // The pop is started but not awaited.
                    this.Navigation.PopModalAsync();
                })
            });
        }
    }
}
