using CorePCL;
using Xamarin.Forms;

namespace FENDANIA
{
    /// <summary>
    /// Backs the About page: sends the application log through the platform's share sheet.
    /// </summary>
    public class AboutPageDataContext : Core.PCL.DataContext
    {
        public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;

        public Command SendLog => new Command(() =>
            ServiceLocator.Instance.GetService<IShareService>()?.ShareText(Localization.GetText("SendLog"), Log.Instance.Text));
    }
}
