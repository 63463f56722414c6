/*
 * Builds the settings tab: a debug-mode switch, a clear-cache button, an add-connection button and
 * a list of connections. All of these bind to one SettingsPageDataContext created for the page and
 * set on the outer layout, so every nested binding resolves against it. The same context is kept
 * in a field so the list's tap handler can open the detail view. The page title and, on iOS, the
 * tab icon are set before the content is returned.
 */
using Xamarin.Forms;
using FENDANIA.BindingConverter;
using Core.PCL;
using Xamarin.Essentials;
using CorePCL;

namespace FENDANIA
{
    public class SettingsTabAdapter : TabAdapter
    {
        /// <summary>
        /// Both fields are reassigned on each call to CreateTabContent, so a second call replaces
        /// the list and context from the first.
        /// </summary>
        ListView connectionsListView;
        SettingsPageDataContext settingsPageDataContext;
        public SettingsTabAdapter()
        {

        }

        public override View CreateTabContent(ContentPage page)
        {
            connectionsListView = new ListView
            {
                ItemTemplate = new DataTemplate(() => new TextCell { TextColor = Color.Black }),
                VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
            };
            connectionsListView.SetBinding(ListView.ItemsSourceProperty, new Binding("ConnectionItemsSource"));
            connectionsListView.SetBinding(ListView.SelectedItemProperty, new Binding("SelectedItem", BindingMode.TwoWay));
            // Taps arrive only after CreateTabContent has returned, by which time
            // settingsPageDataContext has been assigned in the layout initializer below.
            connectionsListView.ItemTapped += (s, a) =>
                {
                    settingsPageDataContext.ShowDetail();
                };
            // Bindings set on the template are applied to every TextCell it creates, so each row
            // shows an item's Name with its Url as the detail line.
            connectionsListView.ItemTemplate.SetBinding(TextCell.TextProperty, new Binding("Name"));
            connectionsListView.ItemTemplate.SetBinding(TextCell.DetailProperty, new Binding("Url"));

            var debugLabel = FormFactory.CreateLabel(Localization.GetText("DebugMode"));
            debugLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
            var connectionsListLabel = FormFactory.CreateLabel(Localization.GetText("ConnectionsList"));
            connectionsListLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
            var addConnectionButton = FormFactory.CreateButton(Localization.GetText("AddConnectionButton"), properties: new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
            {
                 {Button.CommandProperty, new Binding("AddConnectionCommand") },
            }, style: FormFactory.ButtonStyle.Primary);
            addConnectionButton.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;

            var content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                Padding = new Thickness(Device.OnPlatform<int>(0, 0, 15)),
                Children = {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Padding = new  Thickness(10, 10, 10, 0),
                        Children = {
                            FormFactory.WrapToStackLayout
                            (
                                StackOrientation.Horizontal,
                                debugLabel,
                                FormFactory.CreateSwitch(properties: new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
                                {
                                    { Switch.IsToggledProperty, new Binding("DebugMode",BindingMode.TwoWay) },
                                })
                            ),
                            FormFactory.CreateButton(Localization.GetText("ClearCache"), style: FormFactory.ButtonStyle.Primary, properties: new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
                            {
                                { Button.CommandProperty, new Binding("ClearCacheCommand") },
                            }),
                            FormFactory.WrapToStackLayout(
                                StackOrientation.Horizontal,
                                connectionsListLabel,
                                addConnectionButton
                            ),

                        }
                    },
                    connectionsListView
                },
                BindingContext = (settingsPageDataContext = new SettingsPageDataContext(page)),

            };
            page.Title = Localization.GetText("SettingsPage");
            // Only iOS gets the tab icon; Android and Windows Phone get null.
            page.Icon = Device.OnPlatform<string>("Images/tab_debug.png", null, null);
            return content;
        }
    }
}
