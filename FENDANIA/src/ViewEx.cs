/*
 * Declares a boolean bindable IsFocusedNoKeyboard property owned by View, default false, one-way.
 */
using Xamarin.Forms;

namespace FENDANIA
{
	public static class ViewEx
	{
		public static BindableProperty IsFocusedNoKeyboard = BindableProperty.Create("IsFocusedNoKeyboard", typeof(bool), typeof(View), false, BindingMode.OneWay);
	}
}
