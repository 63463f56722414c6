/*
 * Adds previous and next toolbar buttons to a page when the RecordNavigationDataContext built for
 * the page adapter allows navigation, and binds them to its PrevCommand and NextCommand. The
 * context is created once in the constructor and also supplies AllowNavigation and
 * IsNavigationInvalid.
 */
using Xamarin.Forms;

namespace FENDANIA
{
	public class RecordNavigationAdapter
	{
		public FormPageAdapter PageAdapter { get; private set; }

		private RecordNavigationDataContext context;

		/// <summary>
		/// This is read when the adapter is constructed, so Application.Current must already be an
		/// App with a session, or the cast or property access throws.
		/// </summary>
		public LocalizationManager Localization = ((App)Application.Current).QISession.LocalizationManager;

		public RecordNavigationAdapter(FormPageAdapter pageAdapter)
		{
			PageAdapter = pageAdapter;
			context = new RecordNavigationDataContext(PageAdapter);
		}

		public bool AllowNavigation => context.AllowNavigation;

		public bool IsNavigationInvalid => context.IsNavigationInvalid;

		public void CreateToolbarItems(Page page)
		{
			if (context.AllowNavigation)
			{
				//Next
				ToolbarItem nextButton = new ToolbarItem();
				nextButton.Name = Localization.GetText("NextButton");
				nextButton.Icon = "Images/next.png";
				nextButton.SetBinding(MenuItem.CommandProperty, new Binding("NextCommand"));
				// OnPlatform takes iOS, Android and Windows Phone values in that order. Next
				// therefore gets priority 2 on iOS, -1 on Android and 0 on Windows Phone, which
				// keeps it after prev at 1 and -2.
				nextButton.Priority = Device.OnPlatform(2, -1, 0);
				// Each item's binding context is set to the navigation context so that its command
				// bindings resolve there.
				nextButton.BindingContext = context;

				//Prev
				ToolbarItem prevButton = new ToolbarItem();
				prevButton.Name = Localization.GetText("PrevButton");
				prevButton.Icon = "Images/prev.png";
				prevButton.SetBinding(MenuItem.CommandProperty, new Binding("PrevCommand"));
				prevButton.Priority = Device.OnPlatform(1, -2, 0);
				prevButton.BindingContext = context;

				page.ToolbarItems.Add(prevButton);
				page.ToolbarItems.Add(nextButton);
			}
		}
	}
}
