/*
 * Menu entry that opens the form named by the session's main menu id, with no master id. It is
 * only added to the menu when logged in, so the session configuration is expected to be loaded.
 */
using System;
using Xamarin.Forms;

namespace FENDANIA
{
    public class MainMenuNavigationItem : NavigationItem
    {
        public MainMenuNavigationItem()
        {
            Name = Localization.GetText("MainMenuNavigationItem");
            Subtitle = Localization.GetText("MainMenuNavigationItemSubtitle");
        }

        public override async System.Threading.Tasks.Task Execute(MainNavigationPage page)
        {
            await page.ShowFormPage(null, ((App)Application.Current).QISession.Configuration.SessionConfiguration.MainMenuID, null);
        }
    }
}
