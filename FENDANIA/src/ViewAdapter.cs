/*
 * Binds one form item to an on-screen control. CreateAdapter picks a concrete adapter first from
 * the item's Action string, then from its exact model type and, for Edit items, from the type of
 * the matching field definition. Each adapter's constructor does three things in order: it
 * registers the adapter with the page adapter, resolves the field definition and builds the data
 * context. The page later asks for the caption and the content. Each is built once, cached, and
 * has its visibility bound to the data context's IsVisible.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using FENDANIA.DataModel;
using FENDANIA.DataContext.FormViewDataContexts;
using CorePCL;

namespace FENDANIA
{
    /// <summary>
    /// T is the model item type and U the control type that CreateView returns.
    /// </summary>
    public abstract class ViewAdapter<T,U> : IViewAdapter
        where T : ContainerItem
        where U : View
    {
        public FormPageAdapter PageAdapter { get; set; }
        public T DataItem { get; set; }

        public FENDANIA.DataModel.FieldDef FieldDef { get; private set; }
        public IViewDataContext DataContext { get; private set; }

        /// <summary>
        /// Both field initializers read the running App, so an adapter can only be built once
        /// Application.Current is an App with a session; they run before the constructor body.
        /// </summary>
        public QISession QISession = (Application.Current as App).QISession;
        public LocalizationManager Localization = (Application.Current as App).QISession.LocalizationManager;

        public ViewAdapter(FormPageAdapter pageAdapter, T dataItem)
        {
            // Order matters here. GetFieldDef reads PageAdapter.Form and DataItem, and
            // CreateBindingContext runs with FieldDef already set. Because CreateBindingContext is
            // called from this base constructor, it runs before any subclass constructor body.
            PageAdapter = pageAdapter;
            PageAdapter.ViewAdapters.Add(this);
            DataItem = dataItem;
            FieldDef = GetFieldDef();
            DataContext = CreateBindingContext();
        }

        /// <summary>
        /// Returns null when the form has no data module or the item names no dataset. Otherwise it
        /// finds the dataset whose DSPFID matches the item's, then the header field definition with
        /// the item's FieldName, which is null when no name matches.
        /// </summary>
        protected FieldDef GetFieldDef()
        {
            if (PageAdapter.Form.DataModule == null || string.IsNullOrEmpty(DataItem.DSPFID))
                return null;
            
            return PageAdapter.Form.DataModule.Datasets
                .Find(i => i.DSPFID == DataItem.DSPFID)
                .Header.FieldDefs
                .Find(fd => fd.Name == DataItem.FieldName);
        }

        /// <summary>
        /// Action strings are tested first and win over the model type, so an Edit with Action
        /// QIMobile.BarcodeButton gets a barcode adapter rather than a field-typed one. Items
        /// matching no branch get null, which callers must handle.
        /// </summary>
        public static IViewAdapter CreateAdapter(FormPageAdapter pageAdapter, ContainerItem dataItem)
        {

            if (dataItem.Action == "QIMobile.vCard")
            {
                return new VCardViewAdapter(pageAdapter, dataItem);
            }

            else if (dataItem.Action == "QIMobile.iCalendar")
            {
                return new ICalViewAdapter(pageAdapter, dataItem);
            }

            else if (dataItem.Action == "QIMobile.BarCodeButton")
            {
                return new BarcodeButtonViewAdapter(pageAdapter, dataItem);
            }
            
            else if (dataItem.Action == "QIMobile.mbwblueqiconnector")
            {
                return new MBWBlueViewAdapter(pageAdapter, dataItem);
            }

            else if (dataItem.Action == "QIMobile.SignaturePad")
            {
                // SignaturePad items are cast to Memo, and the DownloadFile, PrintFile and
                // CurrentLocalTime items below are cast to Edit; an item of another model type
                // throws InvalidCastException at these casts.
                return new SignaturePadViewAdapter(pageAdapter, (Memo)dataItem);
            }

            else if (dataItem.Action == "QIMobile.DownloadFile")
            {
                return new DownloadFileViewAdapter(pageAdapter, (Edit)dataItem);
            }

            else if (dataItem.Action == "QIMobile.PrintFile")
            {
                return new PrintFileViewAdapter(pageAdapter, (Edit)dataItem);
            }

            else if (dataItem.Action == "QIMobile.QRCodeImage")
            {
                return new QRCodeImageViewAdapter(pageAdapter, dataItem);
            }

            else if (dataItem.Action == "QIMobile.CurrentLocalTime")
            {
                return new CurrentLocalTimeViewAdapter(pageAdapter, (Edit)dataItem);
            }

            else if (dataItem.GetType() == typeof(Edit))
            {
                // The GetType() comparisons match the exact class only, so a subclass of Edit,
                // Label, Button, Grid, Image or Memo falls through to null. For Edit items the
                // field definition is looked up directly, the same way GetFieldDef does.
                var fieldDef = pageAdapter.Form.DataModule?.Datasets
                    .Find(d => d.DSPFID == dataItem.DSPFID)
                    ?.Header.FieldDefs
                    .Find(fd => fd.Name == dataItem.FieldName);

                // An Edit without a data module or dataset, or whose field name is absent from the
                // dataset header, gets no adapter.
                if (fieldDef == null)
                    return null;

                // The field type picks the Bit, picker, set and date/time adapters. Any other type
                // falls to the default branch, where the Action string chooses between attachment,
                // location and plain edit adapters.
                switch (fieldDef.Type)
                {
                    case FieldType.Bit:
                        return new BitViewAdapter(pageAdapter, (Edit)dataItem);

                    case FieldType.Picker:
                        return new PickerViewAdapter(pageAdapter, (Edit)dataItem);

                    case FieldType.Set:
                        return new SetViewAdapter(pageAdapter, (Edit)dataItem);

                    case FieldType.TimeStamp:
                        return new DateTimePickerViewAdapter(pageAdapter, (Edit)dataItem);

                    case FieldType.Date:
                        return new DatePickerViewAdapter(pageAdapter, (Edit)dataItem);

                    case FieldType.Time:
                        return new TimePickerViewAdapter(pageAdapter, (Edit)dataItem);

                    default:
                        if (dataItem.Action == "QIMobile.Attachment" || dataItem.Action == "QIMobile.Attachment.Online")
                            return new AttachmentViewAdapter(pageAdapter, (Edit)dataItem);
                        else if (dataItem.Action == "QIMobile.GetCurrentLocation" || dataItem.Action == "QIMobile.GetCurrentLocationRO" || dataItem.Action == "QIMobile.GetCurrentGeolocation")
                            return new GetCurrentLocationViewAdapter(pageAdapter, (Edit)dataItem);
                        else
                            return new EditViewAdapter(pageAdapter, (Edit)dataItem);
                }
            }

            else if (dataItem.GetType() == typeof(FENDANIA.DataModel.Label))
            {
                return new LabelViewAdapter(pageAdapter, (FENDANIA.DataModel.Label)dataItem);
            }

            else if (dataItem.GetType() == typeof(FENDANIA.DataModel.Button))
            {
                return new ButtonViewAdapter(pageAdapter, (FENDANIA.DataModel.Button)dataItem);
            }

            else if (dataItem.GetType() == typeof(FENDANIA.DataModel.Grid))
            {
                return new GridViewAdapter(pageAdapter, (FENDANIA.DataModel.Grid)dataItem);
            }

            else if (dataItem.GetType() == typeof(FENDANIA.DataModel.Image))
            {
                return new ImageViewAdapter(pageAdapter, (FENDANIA.DataModel.Image)dataItem);
            }

            else if (dataItem.GetType() == typeof(Memo))
            {
                // Memo items are told apart by Action: two special actions get their own adapters,
                // and every other Memo gets the plain memo adapter.
                if (dataItem.Action == "QIMobile.NexoPayment")
                {
                    return new NexoPaymentViewAdapter(pageAdapter, (Memo)dataItem);
                }
                else if (dataItem.Action == "QIMobile.HTMLText")
                {
                    return new HTMLMemoViewAdapter(pageAdapter, (Memo)dataItem);
                }
                else
                {
                    return new MemoViewAdapter(pageAdapter, (Memo)dataItem);
                }
            }

            return null;
        }
        public abstract bool IsScrollable { get; }

        public abstract int HorizontalWeight { get; }

        public virtual List<ToolbarItem> CreateToolbarItems()
        {
            return new List<ToolbarItem>();
        }

        /// <summary>
        /// Validation is delegated wholly to the data context, which receives the same
        /// StringBuilder.
        /// </summary>
        public bool IsValid(StringBuilder sb)
        {
            return DataContext.IsValid(sb);
        }

        /// <summary>
        /// Null by default; subclasses override it to supply label text.
        /// </summary>
        public virtual string LabelText
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Caption and content are cached per adapter, so repeated requests reuse one view. A null
        /// result is not cached, so the factory method runs again on the next call.
        /// </summary>
        private View caption;
        View IViewAdapter.GetOrCreateCaption()
        {
            if (caption != null)
                return caption;
            
            caption = CreateHeader();
            if (caption != null)
            {
                // Visibility follows the data context's IsVisible. Children of the caption inherit
                // the BindingContext set on the next line, so bindings inside the header resolve
                // against the same data context.
                caption.SetBinding(View.IsVisibleProperty, new Binding(nameof(IViewDataContext.IsVisible)));
                caption.BindingContext = DataContext;
            }
            return caption;
        }

        private View content;
        View IViewAdapter.GetOrCreateContent()
        {
            if (content != null)
                return content;

            content = CreateView();
            if (content != null)
            {
                content.SetBinding(View.IsVisibleProperty, new Binding(nameof(IViewDataContext.IsVisible)));
                content.BindingContext = DataContext;
            }
            return content;
        }

        public const int DEFAULT_WIDTH_REQUEST = 120;

        protected abstract IViewDataContext CreateBindingContext();
        
        protected abstract U CreateView();

        /// <summary>
        /// Builds a horizontal row holding the field's caption and a star. The caption's Enabled
        /// binding and the star's IsRequired binding resolve against the context that
        /// GetOrCreateCaption sets on the row and that passes down to its children. Without a field
        /// definition there is no header.
        /// </summary>
        protected virtual View CreateHeader()
        {
            if (FieldDef == null)
                return null;

            var caption = FormFactory.CreateLabel(FieldDef.Label, null, FormFactory.LabelStyle.Caption);
            
            caption.SetBinding(View.IsEnabledProperty, new Binding("Enabled"));

            var result = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            result.Children.Add(caption);
            var requiredIndicator = FormFactory.CreateLabel("*", null, FormFactory.LabelStyle.RequiredCaption);
            requiredIndicator.SetBinding(View.IsVisibleProperty, new Binding(nameof(IViewDataContext.IsRequired)));
            result.Children.Add(requiredIndicator);
            return result;
        }

        /// <summary>
        /// Like CreateHeader, this yields null without a field definition; otherwise it returns a
        /// plain label with the field's caption text.
        /// </summary>
        protected virtual View CreateAction()
        {
            if (FieldDef == null)
                return null;

            return FormFactory.CreateLabel(FieldDef.Label);
        }

        /// <summary>
        /// Base adapters take no focus and report false; the noKeyboard flag only matters to
        /// overrides.
        /// </summary>
        public virtual bool Focus(bool noKeyboard)
        {
            return false;
        }
    }
}
