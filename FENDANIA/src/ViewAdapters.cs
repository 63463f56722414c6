/*
 * Form view adapters for two field kinds: a barcode action button bound to a barcode data
 * context's command, and a labeled on/off switch for a bit field. Each adapter builds its own
 * binding context and control, reports itself as not scrollable and asks for a horizontal weight
 * of 30.
 */
using System.Collections.Generic;
using FENDANIA.DataModel;
using Xamarin.Forms;
using CorePCL;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
	public class BarcodeButtonViewAdapter : ViewAdapter<FENDANIA.DataModel.ContainerItem, Button>
	{
                protected override IViewDataContext CreateBindingContext()
		{
                	// The button's "BarcodeCommand" and "Enabled" bindings resolve against this
                	// context.
                	return new BarcodeDataContext(this.PageAdapter, DataItem);
		}

		public override bool IsScrollable
		{
			get { return false; }
		}

		public BarcodeButtonViewAdapter(FormPageAdapter pageAdapter, ContainerItem dataItem) : base(pageAdapter, dataItem)
               	{
		}
		
		protected override Button CreateView()
		{
			var button = FormFactory.CreateButton(Localization.GetText("BarcodeActionButton"), new Dictionary<BindableProperty, BindingBase>()
			{
				{ Button.CommandProperty, new Binding("BarcodeCommand")},
				{ VisualElement.IsEnabledProperty, new Binding("Enabled")}
			}, null, FormFactory.ButtonStyle.Primary);
			// Fill lets the button stretch to the row height next to neighbouring fields.
			button.VerticalOptions = LayoutOptions.Fill;

			return button;
		}

		public override int HorizontalWeight
		{
			get { return 30; }
		}
	}

	public class BitViewAdapter : ViewAdapter<Edit, View>
	{
		public BitViewAdapter(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {
        }

		protected override IViewDataContext CreateBindingContext()
		{
			return new BitDataContext(PageAdapter, DataItem);
		}

		/// <summary>
		/// No separate header is returned because the field label is placed beside the switch
		/// inside the view itself.
		/// </summary>
		protected override View CreateHeader()
		{
			return null;
		}

		protected override View CreateView()
		{
			var label = FormFactory.CreateLabel(null, null, FormFactory.LabelStyle.Default);
            label.HorizontalOptions = LayoutOptions.FillAndExpand;
            label.Text = FieldDef.Label;

			var toggle = new Switch();
			// Two-way, so toggling writes back to the field's Text through BitValueConverter, and
			// text changes move the switch.
			toggle.SetBinding(Switch.IsToggledProperty, new Binding("Text", BindingMode.TwoWay, new BitDataContext.BitValueConverter()));
			toggle.SetBinding(VisualElement.IsEnabledProperty, new Binding("Enabled"));

			// Horizontal row: the label expands to take the free width and pushes the switch to
			// the end.
			var formView = FormFactory.WrapToStackLayout(StackOrientation.Horizontal, label, toggle);

			return formView;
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
	}
}
