/*
 * A FormPage whose content comes from a DebugTabAdapter wrapping the given form.
 */
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class DebugPage : FormPage
    {
		public DebugPage(Form form)
		{
			BindingContext = new DebugTabAdapter(form);
		}
    }
}
