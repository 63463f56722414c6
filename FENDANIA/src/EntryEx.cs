/*
 * Declares a bindable TextAlignment property owned by Entry, defaulting to start alignment,
 * one-way.
 */
using Xamarin.Forms;

namespace FENDANIA
{
	public static class EntryEx
	{
		public static BindableProperty TextAlignment = BindableProperty.Create("TextAlignment", typeof(TextAlignment), typeof(Entry), Xamarin.Forms.TextAlignment.Start, BindingMode.OneWay);
	}
}
