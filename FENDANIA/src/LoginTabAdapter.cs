/*
 * Builds the login tab: a logo banner, a connection picker, user name and password entries, and
 * login and scan-login buttons, all inside a scroll view. The scroll view's binding context is a
 * LoginPageDataContext created at the end of CreateTabContent. Every input and button, and the
 * caption labels, is disabled while PageIsBusy is true, through BoolInvertConverter. The picker is
 * filled with the session's connection names, and its selection is two-way bound to the context.
 */
using System.Linq;
using CorePCL;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FENDANIA
{
    public class LoginTabAdapter : TabAdapter
    {
        /// <summary>
        /// Assigned near the end of CreateTabContent. The button command lambdas read this field
        /// when they run, not when they are created, so they see the assigned context.
        /// </summary>
        private LoginPageDataContext loginPageDataContext;
        private Picker picker;

        public LoginTabAdapter() : base()
        {

        }

        

        /// <summary>
        /// The localized title set here can later be replaced by the Title binding in
        /// CreateTabContent.
        /// </summary>
        private Picker CreatePicker()
        {
            return new Picker
            {
                Title = Localization.GetText("ConnectionsList")
            };
        }

        public override View CreateTabContent(ContentPage page)
        {
            Entry userNameEntry, passwordEntry;
            // The lambda captures the field rather than its current value, which is null at this
            // point.
            var loginButton = FormFactory.CreateButton(Localization.GetText("LoginAction"), null, new Command(async parameter => await loginPageDataContext.DoLogin()), FormFactory.ButtonStyle.Primary);
            // Runs the context's BarcodeCommand with a null parameter.
            var loginByScanButton = FormFactory.CreateButton(Localization.GetText("ScanAndLoginAction"), null, new Command(async parameter => loginPageDataContext.BarcodeCommand.Execute(null)), FormFactory.ButtonStyle.Primary);
            picker = CreatePicker();

            var container = new ScrollView()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            var layout = new StackLayout() { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Start };
            // Logo banner at the top of the page: a fixed-width image on a grey background with
            // vertical padding.
            layout.Children.Add(new ContentView()
            {
                Content = new Image()
                 {
                     Source = "Images/qi_logo_color.png",
                     WidthRequest = 140,
                 },
                BackgroundColor = Color.FromHex("E3E3E3"),
                Padding = new Thickness(0, 30, 0, 30),
            });

            // Form column with a fixed width of 320, centred, so the inputs do not stretch across
            // wide screens.
            layout.Children.Add(new StackLayout
            {
                Padding = new Thickness(20),
                WidthRequest = 320,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    //connection picker
                    FormFactory.CreateLabel(Localization.GetText("ConnectionPickerTitle"),
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Label.IsEnabledProperty,  new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true))},
                    },
                    FormFactory.LabelStyle.Caption),

                    picker,
                    new BoxView{ HeightRequest = 5},

                    //user
                    FormFactory.CreateLabel(Localization.GetText("UserName"),
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Label.IsEnabledProperty,  new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true))},
                    },
                    FormFactory.LabelStyle.Caption),

                    (userNameEntry = FormFactory.CreateEntry(null, new Dictionary<BindableProperty, BindingBase>
                    {
                        { Entry.TextProperty,  new Binding("UserName", BindingMode.TwoWay)},
                    },
                
                    false, "LoginEntryStyleId")),

                    //password
                    FormFactory.CreateLabel(Localization.GetText("Password"),
                    new Dictionary<BindableProperty, BindingBase>
                    {
                        { Label.IsEnabledProperty,  new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true))},
                    },
                    FormFactory.LabelStyle.Caption),

                    (passwordEntry = FormFactory.CreateEntry(null, new Dictionary<BindableProperty, BindingBase>
                    {
                        { Entry.TextProperty,  new Binding("Password", BindingMode.TwoWay)},
                    },
                
                    true, "EntryStyleId")),

                    new BoxView{ HeightRequest = 10},
                    loginButton,
                    loginByScanButton,

                }
            });
            container.Content = layout;

            loginButton.HorizontalOptions = LayoutOptions.FillAndExpand;
            loginByScanButton.HorizontalOptions = LayoutOptions.FillAndExpand;

            //entry controls
            userNameEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true)));
            // Email keyboard for the user name field.
            userNameEntry.Keyboard = Keyboard.Email;
            passwordEntry.SetBinding(VisualElement.IsEnabledProperty, new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true)));

            //button controls
            loginButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true)));
            loginByScanButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true)));

            // Set on the scroll view so that every control inside inherits this context for its
            // bindings.
            container.BindingContext = loginPageDataContext = new LoginPageDataContext(this, page);

            // Device.OnPlatform takes values for iOS, Android and Windows Phone in that order, so
            // only iOS gets a tab icon.
            page.Icon = Device.OnPlatform("Images/tab_login.png", null, null);
            page.Title = Localization.GetText("LoginPage");

            //fill RG choose list bind RG list
            ((App)Application.Current).QISession.Configuration.Connections.ToList().ForEach(i =>
            {
                // Items are added in the order of the configured connections, so a picker index
                // equals that connection's position in the list.
                picker.Items.Add(i.Name);
            });

            // Bound after the items are filled, so the bound index refers to a populated list.
            picker.SetBinding(Picker.SelectedIndexProperty, new Binding("CurrentConnetionIndex", BindingMode.TwoWay));
            picker.SetBinding(VisualElement.IsEnabledProperty, new Binding("PageIsBusy", BindingMode.OneWay, new BoolInvertConverter(true)));
            // Title is bound to Name on the data context and takes over from the localized title
            // set in CreatePicker.
            picker.SetBinding(Picker.TitleProperty, new Binding("Name"));

            return container;
        }
    }
}
