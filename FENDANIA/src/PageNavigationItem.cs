/*
 * Menu entry that shows a tab adapter in a new form page. A modal entry replaces the detail page
 * with a fresh navigation page, dropping the previous stack, while a non-modal entry is pushed
 * onto the current stack. The same adapter is reused each time the entry runs.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FENDANIA
{
    public class PageNavigationItem : FormNavigationItem
    {
        private TabAdapter tabAdapter;
        private bool modal;

        public PageNavigationItem(TabAdapter tabAdapter, bool modal)
        {
            this.tabAdapter = tabAdapter;
            this.modal = modal;
        }

        public override async Task Execute(MainNavigationPage page)
        {
            var formPage = new FormPage();

            formPage.BindingContext = tabAdapter;
            if (modal)
            {
                page.Detail = new QINavigationPage(formPage);
            }
            else
                await page.PushAsync(formPage);
        }
    }
}
