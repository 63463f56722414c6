/*
 * Shows an attachment field as a read-only entry above a button. Both bind by name to an
 * AttachmentDataContext built from the page adapter and the edit item: the entry to Text, the
 * button to AttachmentCommand and Enabled.
 */
using System.Collections.Generic;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
	public class AttachmentViewAdapter : ViewAdapter<Edit, View>
	{
		public AttachmentViewAdapter(FormPageAdapter pageAdapter,  Edit dataItem)
			: base(pageAdapter, dataItem)
		{
		}

		public override bool IsScrollable
		{
			get
			{
				return false;
			}
		}

		public override int HorizontalWeight
		{
			get
			{
				return 30;
			}
		}

		protected override IViewDataContext CreateBindingContext()
		{
			return new AttachmentDataContext(PageAdapter, DataItem);
		}

		protected override View CreateView()
		{
			var entry = FormFactory.CreateEntry(null, new Dictionary<BindableProperty, BindingBase>() { { Entry.TextProperty, new Binding("Text") } }, false, null, null);
			// Disabled, so the file text is only shown and changes only through the bound Text.
			entry.IsEnabled = false;
			entry.HorizontalOptions = LayoutOptions.FillAndExpand;
			entry.VerticalOptions = LayoutOptions.Center;

			// CreateButton applies bindings after its style, so the Enabled binding alone decides
			// whether the button can be tapped.
			var attachButton = FormFactory.CreateButton(Localization.GetText("AttachmentButton"), new Dictionary<BindableProperty, BindingBase>()
			{
				{ Button.CommandProperty, new Binding("AttachmentCommand")},
				{ VisualElement.IsEnabledProperty, new Binding("Enabled")}
			}, null, FormFactory.ButtonStyle.Primary);
			attachButton.HorizontalOptions = LayoutOptions.FillAndExpand;

			// No padding or spacing is given, so the layout keeps its defaults.
			var formView = FormFactory.WrapToStackLayout(StackOrientation.Vertical, entry, attachButton);

			return formView;
		}
	}
}
