/*
 * A white content page whose appearing and disappearing overrides only call the base
 * implementations.
 */
using Xamarin.Forms;

namespace FENDANIA
{
    public class InlineEditPage : ContentPage
    {
        public InlineEditPage()
        {
            BackgroundColor = Color.White;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
