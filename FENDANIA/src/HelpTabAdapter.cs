/*
 * Help tab that shows a fixed description as a label inside a padded scroll view and titles the
 * page with the localized HelpTabTitle text.
 */
using Xamarin.Forms;

namespace FENDANIA
{
    public class HelpTabAdapter : TabAdapter
    {
        private string description = null;

        public HelpTabAdapter(string desc)
        {
            description = desc;
        }

        public override View CreateTabContent(ContentPage page)
        {
            page.Title = Localization.GetText("HelpTabTitle");
            // OnPlatform's arguments are iOS, Android and Windows Phone, so only iOS gets an icon.
            page.Icon = Device.OnPlatform<string>("Images/tab_help.png", null, null);

            return CreateContentView();
        }

        private View CreateContentView()
        {
            var label = CorePCL.FormFactory.CreateLabel(description, null, CorePCL.FormFactory.LabelStyle.Default);
            label.VerticalOptions = LayoutOptions.Start;

            var layout = new ScrollView() { Content = label };
            layout.Padding = new Thickness(15);
            return layout;
        }
    }
}
