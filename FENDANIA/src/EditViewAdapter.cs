/*
 * Renders a form field as a text entry followed by optional image buttons for the field's action,
 * all in one grid row. The entry's Text binds two-way to an EditDataContext, through
 * FloatValueFormatter when the field definition is Float. Font color and style come from the Edit
 * item, the keyboard comes from the field type and the action, and the background turns light red
 * when IsFieldValid is false. Pressing Enter asks the page adapter to focus the next field, and
 * Focus lets the page adapter focus this entry with or without the on-screen keyboard.
 */
using System;
using Xamarin.Forms;
using FENDANIA.DataModel;
using System.Collections.Generic;
using FENDANIA.BindingConverter;
using Plugin.NFC;
using CorePCL;
using Button = Xamarin.Forms.Button;
using Grid = Xamarin.Forms.Grid;

namespace FENDANIA
{
    public class EditViewAdapter : ViewAdapter<Edit, View>
    {
        /// <summary>
        /// Assigned in CreateView and null before it runs, which Focus checks before using it.
        /// </summary>
        private Entry entry;

        public EditViewAdapter(FormPageAdapter page, Edit edit) : base(page, edit)
        {

        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new EditDataContext(PageAdapter, DataItem);
        }

        protected override View CreateView()
        {
            // The Text converter comes from CreateTextConverter, which returns null for non-Float
            // fields, so the binding then has no converter.
            entry = FormFactory.CreateEntry(null,
                new Dictionary<BindableProperty, BindingBase>()
                {
                    { Entry.TextProperty, new Binding("Text", BindingMode.TwoWay, CreateTextConverter()) },
                    { Entry.IsEnabledProperty, new Binding("Enabled", BindingMode.OneWay) }
                }
            );
            entry.StyleId = "EntryStyleId";
            entry.HorizontalOptions = LayoutOptions.FillAndExpand;
            entry.VerticalOptions = LayoutOptions.Start;
            entry.WidthRequest = 120;
            // Completing input hands focus to the next field through the page adapter.
            entry.Completed += async (a, b) =>
            {
                await PageAdapter.FocusNext(this);
            };

            // Set view style
            if (DataItem.FontColor != null)
            {
                entry.TextColor = Color.FromHex(DataItem.FontColor);
            }
            // Reset to None before OR-ing flags, so FontStyle Bold plus Italic yields both
            // attributes and neither flag yields plain text.
            entry.FontAttributes = FontAttributes.None;
            if ((DataItem.FontStyle & FontStyle.Bold) > 0)
            {
                entry.FontAttributes |= FontAttributes.Bold;
            }
            if ((DataItem.FontStyle & FontStyle.Italic) > 0)
            {
                entry.FontAttributes |= FontAttributes.Italic;
            }

            // IsFieldValid false gives Theme.LightRed; true gives the default background.
            entry.SetBinding(VisualElement.BackgroundColorProperty, "IsFieldValid", BindingMode.OneWay, new GenericConverter<bool, Color>(arg => arg ? Color.Default : Theme.LightRed));

            // Keyboard and text alignment depend on the field definition and the Edit's Action.
            SetKeyboard(entry);
            // One auto-height row, and a star-sized column 0 so the entry takes whatever width the
            // buttons leave.
            Grid grid = new Grid();
            grid.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition
                {
                    Height = new GridLength(1, GridUnitType.Auto)
                }
            };
            grid.ColumnDefinitions = new ColumnDefinitionCollection()
            {
                new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                }
            };
            grid.Children.Add(entry, 0, 0);
            List<View> actionButtons = CreateActionButtons();
            // Buttons fill columns 1, 2 and so on, each after adding its own auto-width column;
            // with two buttons the columns end up star, auto, auto.
            int index = 1;
            actionButtons.ForEach( (View a) => 
            {
                if (Device.OS == TargetPlatform.iOS)
                {
                    // Only on iOS do the buttons request a fixed height of 20.
                    a.HeightRequest = 20;
                }
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Auto)
                });
                grid.Children.Add(a, index++, 0);
            });
            return grid;
        }

        /// <summary>
        /// Float fields get a FloatValueFormatter tied to this adapter's DataContext, which reads
        /// the context's enabled state on every conversion; every other field type returns null.
        /// </summary>
        private IValueConverter CreateTextConverter()
        {
            DataModel.FieldDef fieldDef = GetFieldDef();
            if (fieldDef.Type == FieldType.Float)
            {
                return new FloatValueFormatter(this.DataContext, fieldDef);
            }
            // Does not have a specific converter
            return null;
        }

        /// <summary>
        /// Sets the keyboard type.
        /// </summary>
        /// <param name="e">The entry</param>
        private void SetKeyboard(Entry e)
        {
            // Set numeric keyboard for number fields
            FieldDef def = GetFieldDef();
            // Int and Float fields get end-aligned text and a numeric keyboard; all other types
            // keep the entry's defaults.
            switch (def.Type)
            {
                case FieldType.Int:
                    {
                        e.SetValue(EntryEx.TextAlignment, TextAlignment.End);
                        e.Keyboard = Keyboard.Numeric;
                        break;
                    }

                case FieldType.Float:
                    {
                        e.SetValue(EntryEx.TextAlignment, TextAlignment.End);
                        e.Keyboard = Keyboard.Numeric;
                        break;
                    }
            }

            // These Action checks run after the type switch, so they replace the keyboard but not
            // the alignment: a Float field with Action QIMobile.PhoneNo stays end-aligned and
            // shows a telephone keyboard.
            if (DataItem.Action == "QIMobile.Email")
            {
                e.Keyboard = Keyboard.Email;
            }
            if (DataItem.Action == "QIMobile.URL")
            {
                e.Keyboard = Keyboard.Url;
            }
            if (DataItem.Action == "QIMobile.PhoneNo")
            {
                e.Keyboard = Keyboard.Telephone;
            }
        }

        /// <summary>
        /// Returns false when the entry is not yet created or is disabled. With noKeyboard it sets
        /// the attached ViewEx.IsFocusedNoKeyboard property and reports success without calling
        /// Focus; otherwise it returns the result of Entry.Focus.
        /// </summary>
        public override bool Focus(bool noKeyboard)
        {
            if (this.entry != null && this.entry.IsEnabled)
            {
                if (noKeyboard)
                {
                    entry.SetValue(ViewEx.IsFocusedNoKeyboard, true);
                    return true;
                }
                else
                {
                    return this.entry.Focus();
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the chooser button's condition through the field definition matched by DSPFID and
        /// FieldName: SelectFunction must be 1. Action is then compared against distinct literals,
        /// so at most one action button follows and the list holds zero to two views, in display
        /// order.
        /// </summary>
        private List<View> CreateActionButtons()
        {
            List<View> buttons = new List<View>();

            // A chooser button requested?
            if (PageAdapter.Form.DataModule.Datasets.Find(s => s.DSPFID == DataItem.DSPFID).Header.FieldDefs.Find(fd => fd.Name == DataItem.FieldName).SelectFunction == 1)
            {
                // Yes, create a button
                View moreButton = FormFactory.CreateImageButton("Images/more.png", null, 
                    new Dictionary<BindableProperty, BindingBase>()
                    {
                        { Button.CommandProperty, new Binding("SelectionCommand", BindingMode.OneWay) },
                        { VisualElement.IsEnabledProperty, new Binding("SelectionEnabled", BindingMode.OneWay) }
                    }
                );
                buttons.Add(moreButton);
            }

            // Does this action need a button?
            if (DataItem.Action == "QIMobile.URL")
            {
                // Yes, create a button
                View webButton = FormFactory.CreateImageButton("Images/web.png", null, 
                    new Dictionary<BindableProperty, BindingBase>()
                    {
                        { Button.CommandProperty, new Binding("OpenURLCommand", BindingMode.OneWay) },
                        { VisualElement.IsEnabledProperty, new Binding("Text", BindingMode.OneWay, new StringNonEmptyToBool()) }
                    }
                );
                // This button and the email, map and NFC-write buttons take IsEnabled from Text
                // through StringNonEmptyToBool, so they stay disabled while the field is empty;
                // the others bind dedicated flags such as PhoneActionEnabled.
                buttons.Add(webButton);
            }
            // Phone, email and communicate buttons need a registered IContactService, map needs
            // IMapService and barcode needs IBarcodeService; the URL button is added whatever
            // services exist.
            if (DataItem.Action == "QIMobile.PhoneNo" && ServiceLocator.Instance.GetService<Core.PCL.IContactService>() != null)
            {
                View phoneButton = FormFactory.CreateImageButton("Images/phone.png", null,
                    new Dictionary<BindableProperty, BindingBase>()
                    {
                        { Button.CommandProperty, new Binding("PhoneActionCommand", BindingMode.OneWay) },
                        { VisualElement.IsEnabledProperty, new Binding("PhoneActionEnabled", BindingMode.OneWay) }
                    }
                );
                buttons.Add(phoneButton);
            }
            if (DataItem.Action == "QIMobile.Email" && ServiceLocator.Instance.GetService<Core.PCL.IContactService>() != null)
            {
                View emailButton = FormFactory.CreateImageButton("Images/mail.png", null,
                    new Dictionary<BindableProperty, BindingBase>()
                    {
                        { Button.CommandProperty, new Binding("SendEmailCommand", BindingMode.OneWay) },
                        { VisualElement.IsEnabledProperty, new Binding("Text", BindingMode.OneWay, new StringNonEmptyToBool()) }
                    }
                );
                buttons.Add(emailButton);
            }
            if (DataItem.Action == "QIMobile.Communicate" && ServiceLocator.Instance.GetService<Core.PCL.IContactService>() != null)
            {
                View communicateButton = FormFactory.CreateImageButton("Images/contact.png", null,
                    new Dictionary<BindableProperty, BindingBase>()
                    {
                        { Button.CommandProperty, new Binding("ContactCommand", BindingMode.OneWay) },
                        { VisualElement.IsEnabledProperty, new Binding("ContactActionEnabled", BindingMode.OneWay) }
                    }
                );
                buttons.Add(communicateButton);
            }
            if (DataItem.Action == "QIMobile.Map" && ServiceLocator.Instance.GetService<Core.PCL.IMapService>() != null)
            {
                View mapButton = FormFactory.CreateImageButton("Images/map.png", null,
                    new Dictionary<BindableProperty, BindingBase>()
                    {
                        { Button.CommandProperty, new Binding("MapCommand", BindingMode.OneWay) },
                        { VisualElement.IsEnabledProperty, new Binding("Text", BindingMode.OneWay, new StringNonEmptyToBool()) }
                    }
                );
                buttons.Add(mapButton);
            }
            if (DataItem.Action == "QIMobile.BarCode" && ServiceLocator.Instance.GetService<IBarcodeService>() != null)
            {
                View barcodeButton = FormFactory.CreateImageButton("Images/barcode.png", null,
                    new Dictionary<BindableProperty, BindingBase>()
                    {
                        { Button.CommandProperty, new Binding("BarcodeCommand", BindingMode.OneWay) },
                        { VisualElement.IsEnabledProperty, new Binding("ScanEnabled", BindingMode.OneWay) }
                    }
                );
                buttons.Add(barcodeButton);
            }
            // NFC buttons appear only when NFCManager reports NFC as available; the read button
            // follows Enabled, and the write button needs non-empty Text.
            if (NFCManager.Instance.IsAvailable)
            {
                if (DataItem.Action == "QIMobile.NFCRead")
                {
                    View nfcReadButton = FormFactory.CreateImageButton("Images/nfcread.png", null,
                        new Dictionary<BindableProperty, BindingBase>()
                        {
                            { Button.CommandProperty, new Binding("NFCReadCommand", BindingMode.OneWay) },
                            { VisualElement.IsEnabledProperty, new Binding("Enabled", BindingMode.OneWay) }
                        }
                    );
                    buttons.Add(nfcReadButton);
                }
                if (DataItem.Action == "QIMobile.NFCWrite")
                {
                    View nfcWriteButton = FormFactory.CreateImageButton("Images/nfcwrite.png", null,
                        new Dictionary<BindableProperty, BindingBase>()
                        {
                            { Button.CommandProperty, new Binding("NFCWriteCommand", BindingMode.OneWay) },
                            { VisualElement.IsEnabledProperty, new Binding("Text", BindingMode.OneWay, new StringNonEmptyToBool()) }
                        }
                    );
                    buttons.Add(nfcWriteButton);
                }
            }
            return buttons;
        }

        public override bool IsScrollable => false;

        public override int HorizontalWeight => 30;

        /// <summary>
        /// For a CHAR field definition the label shows the entry's current text; for any other
        /// type, or no definition, it returns null.
        /// </summary>
        public override string LabelText 
        {
            get
            {
                FieldDef fieldDef = GetFieldDef();
                if (fieldDef != null && fieldDef.Type == FieldDefType.CHAR)
                {
                    // Char edits use the text of label
                    return entry.Text;
                }
                return null;
            }
        }

        /// <summary>
        /// Converts float values between the data model's invariant-culture strings and the current
        /// culture, but only while the data context is disabled; while it is enabled, text passes
        /// through unchanged in both directions.
        /// </summary>
        private class FloatValueFormatter : IValueConverter
        {
            private IViewDataContext dataContext;
            private FieldDef fieldDef;

            public FloatValueFormatter(IViewDataContext dataContext, FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
                this.dataContext = dataContext;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Always Convert readonly values
                // We receive datamodel float representations which has to be converted into our current culture
                // The format is applied immediately because there is no way to access field format while editing (may be changed)
                if (dataContext.IsEnabled)
                {
                    return value;
                }

                // Null stays null for read-only fields.
                if (value == null)
                {
                    return null;
                }

                decimal d;
                // NumberStyles.Any also accepts signs, group separators, currency symbols and
                // exponents. For example, the stored text 1234.5 parses to 1234.5 and is rendered
                // with the field's format string in the current culture, so a culture with a comma
                // decimal separator shows a comma. Text that does not parse is returned unchanged.
                if (Decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d))
                {
                    return d.ToString(fieldDef.GetFormatString(), System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    return value;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // From UI (current culture) to datamodel (invariant culture)
                if (value == null)
                {
                    return null;
                }

                // Do not convert while editing - user may have typed weird stuff
                if (dataContext.IsEnabled)
                {
                    return value;
                }


                decimal d;
                // The reverse of Convert: in a culture with a comma decimal separator, the text
                // 1,5 parses to 1.5 and is stored as the invariant string 1.5. Text that fails to
                // parse goes back unchanged.
                if (Decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out d))
                {
                    // No format string is applied here, so the invariant text keeps every digit of
                    // the parsed decimal.
                    return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return value;
                }
            }
        }
    }
}
