/*
 * Shows a memo as HTML: the web view's source is bound to HTMLSource on an HTMLTextDataContext
 * built for the memo, and the view reports itself as scrollable with a horizontal weight of 60.
 */
using FENDANIA.DataModel;
using Xamarin.Forms;

namespace FENDANIA
{
    public class HTMLMemoViewAdapter : ViewAdapter<Memo, WebView>
    {
        public HTMLMemoViewAdapter(FormPageAdapter formPage, Memo dataItem) : base(formPage, dataItem)
        {
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new HTMLTextDataContext(PageAdapter, DataItem);
        }

        protected override WebView CreateView()
        {
            WebView output = new WebView();
            output.SetBinding(WebView.SourceProperty, new Binding("HTMLSource"));
            return output;
        }

        public override bool IsScrollable
        {
            get
            {
                return true;
            }
        }

        public override int HorizontalWeight
        {
            get { return 60; }
        }
    }
}
