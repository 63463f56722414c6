/*
 * Builds the attachment upload tab as a scrollable vertical stack bound to a new
 * UploadAttachmentsDataContext. The stack holds an intro label, status text, a progress bar, an
 * activity indicator, an upload button and a log label. The context's Uploading value controls
 * visibility: the progress bar and activity indicator show while it is true, and the button's
 * visibility is bound to it through BoolInvertConverter.
 */
using Core.PCL;
using CorePCL;
using Xamarin.Forms;

namespace FENDANIA
{
    public class UploadAttachmentsTabAdapter : TabAdapter
    {
        public override View CreateTabContent(ContentPage page)
        {
            var statusLabel = FormFactory.CreateLabel(properties: new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
            {
                { Label.TextProperty, new Binding("AttachmentsStatus") },
            }, style: FormFactory.LabelStyle.Subtle);
            statusLabel.HorizontalTextAlignment = TextAlignment.Center;
            // Padding follows Device.OnPlatform's iOS, Android and Windows Phone order, giving 10,
            // 10 and 30.
            var content = FormFactory.WrapToStackLayout(StackOrientation.Vertical,
                new Thickness(Device.OnPlatform(10, 10, 30)),
                null,
                FormFactory.CreateLabel(Localization.GetText("UploadAttachmentText")),
                statusLabel,
                FormFactory.CreateProgressBar(new System.Collections.Generic.Dictionary<BindableProperty, BindingBase> {
                    {
                        ProgressBar.ProgressProperty, new Binding("Progress")
                    },
                    {
                        Label.IsVisibleProperty, new Binding("Uploading")
                    },
                }),
                FormFactory.CreateActivityIndicator(true, new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
                {
                    {
                        ActivityIndicator.IsVisibleProperty, new Binding("Uploading")
                    },
                }),
                FormFactory.CreateButton(Localization.GetText("UploadAction"), properties: new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
                {
                    { Button.CommandProperty, new Binding("UploadCommand") },
                    { Button .IsVisibleProperty, new Binding("Uploading", converter: new CorePCL.BoolInvertConverter(true)) },
                }, style: FormFactory.ButtonStyle.Primary),
                FormFactory.CreateLabel(properties: new System.Collections.Generic.Dictionary<BindableProperty, BindingBase>
                {
                    { Label.TextProperty, new Binding("UploadLog") },
                }, style: FormFactory.LabelStyle.Subtle)
            );
            content.Spacing = 24;
            // A new context is created on every call, so rebuilding the tab does not share state
            // with an earlier instance.
            content.BindingContext = new UploadAttachmentsDataContext();
            page.Title = Localization.GetText("UploadAttachments");
            // The scroll view lets the stack, including a growing UploadLog, scroll when it is
            // taller than the page.
            return new ScrollView
            {
                Content = content,
            };
        }
    }
}
