/*
 * Builds a horizontal row holding a message label and a primary read button, both bound by
 * property name to the MBWBlueDataContext that CreateBindingContext returns for the container
 * item. The button's command and enabled state come from ReadCommand and Enabled, and the label
 * text comes from FulfilledMessage. The row does not scroll and takes horizontal weight 30.
 */
using System.Collections.Generic;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;
using Label = Xamarin.Forms.Label;

namespace FENDANIA
{
	public class MBWBlueViewAdapter : ViewAdapter<ContainerItem, View>
	{
		public MBWBlueViewAdapter(FormPageAdapter pageAdapter, ContainerItem dataItem) : base(pageAdapter, dataItem)
		{
		}

		protected override IViewDataContext CreateBindingContext()
		{
			return new MBWBlueDataContext(PageAdapter, DataItem);
		}

		public override bool IsScrollable => false;

		protected override View CreateView()
		{
			var readButton = FormFactory.CreateButton(
				Localization.GetText("MBWBlueReadActionButton"),
				new Dictionary<BindableProperty, BindingBase>()
				{
					{
						Button.CommandProperty,
						new Binding("ReadCommand")
					},
					{
						Button.IsEnabledProperty,
						new Binding("Enabled")
					}
				},
				null,
				FormFactory.ButtonStyle.Primary);

			// Fill stretches the button to the full height the horizontal row gives it.
			readButton.VerticalOptions = LayoutOptions.Fill;

			var fulfilledLabel = FormFactory.CreateLabel(null, new Dictionary<BindableProperty, BindingBase>()
				{
					{
						Label.TextProperty,
						new Binding("FulfilledMessage")
					}
				});

			return FormFactory.WrapToStackLayout(StackOrientation.Horizontal, fulfilledLabel, readButton);
		}

		public override int HorizontalWeight => 30;

	}
}
