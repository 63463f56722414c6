/*
 * Supplies a tab whose content is an empty ContentView with no bindings.
 */
using CorePCL;
using Xamarin.Forms;

namespace FENDANIA
{
    public class LoadingTabAdapter : TabAdapter
    {
        public LoadingTabAdapter()
        {
        }

        public override View CreateTabContent(ContentPage page)
        {
            return new ContentView();
        }
    }
}
