/*
 * Turns a memo item into one primary payment button whose command and enabled state bind to
 * PaymentCommand and Enabled on the NexoPaymentDataContext built from the page adapter and the
 * item. The button fills its cell vertically, does not scroll and takes horizontal weight 30.
 */
using System.Collections.Generic;
using CorePCL;
using FENDANIA.DataModel;
using Xamarin.Forms;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
	public class NexoPaymentViewAdapter : ViewAdapter<Memo, View>
	{
		public NexoPaymentViewAdapter(FormPageAdapter pageAdapter, Memo dataItem) : base(pageAdapter, dataItem)
		{
		}

		public override bool IsScrollable => false;

		public override int HorizontalWeight => 30;

		protected override IViewDataContext CreateBindingContext()
		{
			return new NexoPaymentDataContext(PageAdapter, DataItem);
		}

		protected override View CreateView()
		{
			Button paymentButton = FormFactory.CreateButton(
				Localization.GetText("PaymentActionButton"),
				new Dictionary<BindableProperty, BindingBase>()
				{
					{
						Button.CommandProperty,
						new Binding("PaymentCommand")
					},
					{
						Button.IsEnabledProperty,
						new Binding("Enabled")
					}
				},
				null,
				FormFactory.ButtonStyle.Primary);

			paymentButton.VerticalOptions = LayoutOptions.Fill;
			return paymentButton;
		}
	}
}
