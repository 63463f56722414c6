/*
 * Shows one connection as a form bound to a ConnectionDetailDataContext, with entries for name,
 * URL and order, a remember-credentials switch, barcode, accept and cancel buttons, and a delete
 * toolbar item. All state and actions pass through bindings by property name. The data context
 * must therefore expose Name, Url, Order, RememberCredentials, IsEditable, IsDeleteable and the
 * four commands. A renamed property leaves its control unbound without any error.
 */
using Xamarin.Forms;
using static FENDANIA.QISession;
using CorePCL;

namespace FENDANIA
{
    public class ConnectionDetailPage : ContentPage
	{
		private ConnectionDetailDataContext connectionDetailDataContext;
		public LocalizationManager Localization;

		public ConnectionDetailPage(Connection itemSelected)
		{
			// Assumes the running Application is App; the cast throws if it is not.
			Localization = ((App)Application.Current).QISession.LocalizationManager;

			this.BackgroundColor = Color.White;

			this.Title = Localization.GetText("ConnectionDetailPage");

			// The data context receives this page as well as the selected connection. It is stored
			// and set as BindingContext before any control is built, so the bindings below resolve
			// against it.
			BindingContext = connectionDetailDataContext = new ConnectionDetailDataContext(this, itemSelected);

			Button barcodeButton = FormFactory.CreateButton(Localization.GetText("BarcodeActionButton"), null, null, FormFactory.ButtonStyle.Primary);
			barcodeButton.SetBinding(Button.CommandProperty, new Binding("BarcodeCommand"));
			// The barcode and accept buttons disappear when IsEditable is false. The cancel button
			// has no visibility binding, so there is always a way to leave the page.
			barcodeButton.SetBinding(Button.IsVisibleProperty, new Binding("IsEditable"));

			Button acceptButton = FormFactory.CreateButton(Localization.GetText("AcceptButton"), null, null, FormFactory.ButtonStyle.Primary);
			acceptButton.SetBinding(Button.CommandProperty, new Binding("AcceptCommand"));
			acceptButton.SetBinding(Button.IsVisibleProperty, new Binding("IsEditable"));

			Button cancelButton = FormFactory.CreateButton(Localization.GetText("CancelButton"), null, null, FormFactory.ButtonStyle.Primary);
			cancelButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));

			Label label = FormFactory.CreateLabel(Localization.GetText("RememberCredentials"), null, FormFactory.LabelStyle.Default);
			label.HorizontalOptions = LayoutOptions.FillAndExpand;

			// The page is a padded vertical stack of caption-and-input groups. Every input binds
			// IsEnabled to IsEditable, so a read-only connection still shows its values but cannot
			// be changed. The Order entry uses a numeric keyboard and binds two-way to Order.
			this.Content = FormFactory.WrapToStackLayout(StackOrientation.Vertical,
				new Thickness(10), 4,
				FormFactory.WrapToStackLayout(StackOrientation.Vertical,
							FormFactory.CreateLabel(Localization.GetText("ConnectionName"), null, FormFactory.LabelStyle.Caption),
							FormFactory.CreateEntry(null, new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>()
							{
								{ Entry.TextProperty, new Binding("Name", BindingMode.TwoWay) },
								{ Entry.IsEnabledProperty, new Binding("IsEditable") }
							})),
				FormFactory.WrapToStackLayout(StackOrientation.Vertical,
							FormFactory.CreateLabel(Localization.GetText("ConnectionUrl"), null, FormFactory.LabelStyle.Caption),
							FormFactory.CreateEntry(null, new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>()
							{
								{ Entry.TextProperty, new Binding("Url", BindingMode.TwoWay) },
								{ Entry.IsEnabledProperty, new Binding("IsEditable") }
							})),
				FormFactory.WrapToStackLayout(StackOrientation.Vertical,
							FormFactory.CreateLabel(Localization.GetText("Order"), null, FormFactory.LabelStyle.Caption),
							FormFactory.CreateEntry(null, new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>()
							{
								{ Entry.TextProperty, new Binding("Order", BindingMode.TwoWay) },
								{ Entry.IsEnabledProperty, new Binding("IsEditable") }
							}, false, "EntryStyleId", Keyboard.Numeric)),
				FormFactory.WrapToStackLayout(StackOrientation.Horizontal,
							label,
							FormFactory.CreateSwitch(false, new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>()
							{
								{ Switch.IsToggledProperty, new Binding("RememberCredentials", BindingMode.TwoWay) },
								{ Entry.IsEnabledProperty, new Binding("IsEditable") }
							})),
				FormFactory.WrapToStackLayout(StackOrientation.Vertical, null, 8,
					barcodeButton,
					acceptButton,
					cancelButton));

			ToolbarItem deleteButton = new ToolbarItem();
			deleteButton.IconImageSource = "Images/delete.png";
			deleteButton.SetBinding(MenuItem.CommandProperty, new Binding("DeleteCommand"));
			// Delete is disabled through IsDeleteable rather than hidden.
			deleteButton.SetBinding(MenuItem.IsEnabledProperty, new Binding("IsDeleteable"));
			ToolbarItems.Add(deleteButton);
		}
	}
}
