/*
 * Builds the About tab as a vertical stack of the about text, the app version and a Send Log
 * button. The button's command is bound by name to an AboutPageDataContext, which shares the
 * application log.
 */
using System.Collections.Generic;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
	public class AboutTabAdapter : TabAdapter
	{
		public AboutTabAdapter() : base()
		{

		}

		public override View CreateTabContent(ContentPage page)
		{
			var aboutLabel = FormFactory.CreateLabel(Localization.GetText("AboutText"), null, FormFactory.LabelStyle.Default);
			var versionLabel = FormFactory.CreateLabel(ServiceLocator.Instance.GetService<ISystemInfoService>().Version, null, FormFactory.LabelStyle.Subtle);

			// Padding is 10 on iOS and Android and 30 on Windows Phone. Spacing is passed as null
			// here and set to 10 below.
			var content = FormFactory.WrapToStackLayout(StackOrientation.Vertical, new Thickness(Device.OnPlatform(10, 10, 30)), null,
				aboutLabel,
				versionLabel,
				FormFactory.CreateButton(Localization.GetText("SendLog"), new Dictionary<BindableProperty, BindingBase>() { {Button.CommandProperty, new Binding("SendLog")}}, null, FormFactory.ButtonStyle.Primary));

			content.Spacing = 10;

			aboutLabel.IsEnabled = false;
			versionLabel.HorizontalOptions = LayoutOptions.Center;

			page.Title = Localization.GetText("AboutPage");
			// Only iOS gets a tab icon; the other platforms get null.
			page.Icon = Device.OnPlatform<string>("Images/tab_about.png", null, null);

			// Set on the stack so the children inherit it, which lets the button's "SendLog"
			// binding resolve against this context.
			content.BindingContext = new AboutPageDataContext();
			return content;
		}

	}
}
