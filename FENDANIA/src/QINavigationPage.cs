/*
 * Navigation page with themed bar colors outside UWP. It checks popped pages for unsaved form
 * edits.
 */
using Xamarin.Forms;

namespace FENDANIA
{
	public class QINavigationPage : NavigationPage
	{
		public LocalizationManager Localization = ((App)App.Current).QISession.LocalizationManager;

		public QINavigationPage(Page root) : base(root)
		{
			this.Popped += OnPopped;
	
		    if (Device.RuntimePlatform != "UWP")
		    {
				this.BarBackgroundColor = Theme.Blue;
				this.BarTextColor = Color.White;
			}

		}

        private async void OnPopped(object sender, NavigationEventArgs e)
        {
        	var adapter = e.Page as IFormAdapter;
        	if (adapter != null && adapter.PageAdapter != null && adapter.PageAdapter.EditMode && DataModel.FormHelper.IsChanged(adapter.PageAdapter.Form))
        	{
        		// DisplayAlert returns true for its accept button, here the "UnsavedBack" text.
        		// That choice pushes the popped page back, so the user stays on the edited form.
        		if (await DisplayAlert(Localization.GetText("AppName"), Localization.GetText("UnsavedFormQuestion"), Localization.GetText("UnsavedBack"), Localization.GetText("UnsavedDiscard")))
        		{
		        	await this.PushAsync(e.Page);          		
        		}
        	}
		}
	}
}
