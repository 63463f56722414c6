/*
 * A form page bound to a LoadingTabAdapter that shows progress with the localized loading text
 * while visible.
 */
using Xamarin.Forms;

namespace FENDANIA
{
    public class LoadingPage : FormPage
    {
        public LoadingPage()
        {
            BindingContext = new LoadingTabAdapter();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.Begin();
            this.SetMessage(Localization.GetText("LoadingText"));
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Progress ends whenever the page is hidden.
            this.End();
        }
    }
}
