/*
 * Turns an Edit item into one primary print button whose command and enabled state bind to
 * PrintFileCommand and Enabled on the PrintFileDataContext built from the page adapter and the
 * item. The button fills its cell vertically, does not scroll and takes horizontal weight 30.
 */
using System.Collections.Generic;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
	public class PrintFileViewAdapter : ViewAdapter<Edit, View>
	{
		public PrintFileViewAdapter(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
		{
		}

		public override bool IsScrollable => false;

		public override int HorizontalWeight => 30;

		protected override IViewDataContext CreateBindingContext()
		{
			return new PrintFileDataContext(PageAdapter, DataItem);
		}

		protected override View CreateView()
		{
			Button printFileButton = FormFactory.CreateButton(
				Localization.GetText("PrintFileActionButton"),
				new Dictionary<BindableProperty, BindingBase>()
				{
					{
						Button.CommandProperty,
						new Binding("PrintFileCommand")
					},
					{
						Button.IsEnabledProperty,
						new Binding("Enabled")
					}
				},
				null,
				FormFactory.ButtonStyle.Primary);

			printFileButton.VerticalOptions = LayoutOptions.Fill;
			return printFileButton;
		}
	}
}
