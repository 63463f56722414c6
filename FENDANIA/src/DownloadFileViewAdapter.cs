/*
 * Presents a download action as a single localized button. Its command and enabled state bind to
 * DownloadFileCommand and Enabled on the DownloadFileDataContext returned by CreateBindingContext.
 * The adapter reports itself as not scrollable, with a horizontal weight of 30.
 */
using FENDANIA.DataModel;
using Xamarin.Forms;
using System.Collections.Generic;
using CorePCL;
using Button = Xamarin.Forms.Button;

namespace FENDANIA
{
    public class DownloadFileViewAdapter: ViewAdapter<Edit, View>
    {
        public DownloadFileViewAdapter(FormPageAdapter pageAdapter, Edit dataItem) : base(pageAdapter, dataItem)
        {

        }

        public override bool IsScrollable => false;

        public override int HorizontalWeight => 30;

        protected override IViewDataContext CreateBindingContext()
        {
            return new DownloadFileDataContext(PageAdapter, DataItem);
        }

        protected override View CreateView()
        { 
            View button = FormFactory.CreateButton(
                Localization.GetText("DownloadFileActionButton"),
                new Dictionary<BindableProperty, BindingBase>()
                {
                    { Button.CommandProperty, new Binding("DownloadFileCommand", BindingMode.OneWay) },
                    { VisualElement.IsEnabledProperty, new Binding("Enabled", BindingMode.OneWay) }
                },
                null
            );

            // Fill stretches the button over the row's height instead of keeping its natural
            // height.
            button.VerticalOptions = LayoutOptions.Fill;
            return button;
        }
    }
}
