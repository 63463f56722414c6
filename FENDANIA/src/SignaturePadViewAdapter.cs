/*
 * Shows a read-only signature for a memo field, together with a button bound to the context's
 * SignatureCommand. The signature is stored as Base64 text in SignaturePadDataContext and is
 * decoded into the pad's strokes. That decoding is rerun when the context's Text changes, when the
 * pad's size changes and once when the context is created, because it depends on the pad's current
 * width and height. On UWP neither the header nor the view is built.
 */
using System.Collections.Generic;
using Core.PCL;
using CorePCL;
using SignaturePad.Forms;
using Xamarin.Forms;
using static FENDANIA.FormPageAdapter;

namespace FENDANIA
{
    public class SignaturePadViewAdapter : ViewAdapter<DataModel.Memo, View>
    {
        public override bool IsScrollable => false;

        public override int HorizontalWeight => 30;

        SquareHolderView signatureHolder;
        SignaturePadView signaturePad;
        SignaturePadDataContext dataContext;

        public SignaturePadViewAdapter(FormPageAdapter pageAdapter, DataModel.Memo dataItem)
            : base(pageAdapter, dataItem)
        {

        }

        protected override IViewDataContext CreateBindingContext()
        {
            dataContext = new SignaturePadDataContext(PageAdapter, DataItem);
            dataContext.PropertyChanged += (s, e) =>
           {
               if (e.PropertyName == "Text")
               {
                   UpdateStrokes();
               }
           };
            UpdateStrokes();
            return dataContext;
        }

        /// <summary>
        /// Does nothing until both the pad and the context exist, so the first call from
        /// CreateBindingContext has no effect if the view is not built yet; the SizeChanged hook
        /// covers that case. Empty text, or text that decodes to null, leaves the pad with an empty
        /// stroke list and hides the holder.
        /// </summary>
        void UpdateStrokes()
        {
            if (signaturePad != null)
            {
                if (dataContext != null)
                {
                    var strokes = string.IsNullOrEmpty(dataContext.Text) ? null : SignatureData.SignaturePadDataFromBase64String(dataContext.Text, signaturePad.Width, signaturePad.Height);
                    signaturePad.Strokes = strokes ?? new System.Collections.Generic.List<List<Point>>();
                    signatureHolder.IsVisible = strokes != null;
                }
            }
        }
        protected override View CreateHeader()
        {
            if (Device.RuntimePlatform == "UWP")
                return null;
            return base.CreateHeader();
        }
        protected override View CreateView()
        {
            if (Device.RuntimePlatform == "UWP")
                return null;
            signaturePad = new SignaturePadView();
            // The pad is disabled so it only displays strokes and cannot be drawn on directly.
            signaturePad.IsEnabled = false;
            signaturePad.CaptionText = null;
            signaturePad.ClearText = null;
            signaturePad.ClearTextColor = Theme.Red;
            signaturePad.SizeChanged += (s, e) => UpdateStrokes();
            var button = CorePCL.FormFactory.CreateButton(Localization.GetText("SignatureActionButton"), properties: new Dictionary<BindableProperty, BindingBase>
            {
                { Button.CommandProperty, new Binding("SignatureCommand") },
                { VisualElement.IsVisibleProperty, new Binding("Enabled") },
            }, style: FormFactory.ButtonStyle.Primary);
            button.VerticalOptions = LayoutOptions.Fill;
            signatureHolder = new SquareHolderView(signaturePad, 1);
            signatureHolder.HorizontalOptions = LayoutOptions.FillAndExpand;
            var layout = FormFactory.WrapToStackLayout(StackOrientation.Vertical, signatureHolder, button);
            layout.HorizontalOptions = LayoutOptions.FillAndExpand;
            return layout;
        }
    }


}
