/*
 * Builds a label that shows one field of the current record. It picks a value converter from the
 * field's type, with a timer converter overriding that choice for the "QIMobile.Timer" action. It
 * then applies colour, bold and italic from the data item, centres the text and sets a fixed font
 * size. No label is produced when there is no field definition.
 */
using FENDANIA.DataContext.FormViewDataContexts;
using CorePCL;
using FENDANIA.DataModel;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FENDANIA
{
    public class LabelViewAdapter : ViewAdapter<FENDANIA.DataModel.Label, Xamarin.Forms.Label>
    {
        private Xamarin.Forms.Label label;

        public LabelViewAdapter(FormPageAdapter page, DataModel.Label label) : base(page, label)
        {
        }

        protected override IViewDataContext CreateBindingContext()
        {
            return new LabelDataContext(PageAdapter, DataItem);
        }

        

        /// <summary>
        /// Returns null, so this adapter supplies no header view.
        /// </summary>
        protected override View CreateHeader()
        {
            return null;
        }

        protected override Xamarin.Forms.Label CreateView()
        {
            // This general converter is the fallback for any field type the switch below does not
            // match.
            IValueConverter converter = new GridColumnAdapter.RecordTextValueConvertor(FieldDef);
            if (FieldDef==null)
            {
                // Without a field definition no label is created, and the label field stays null.
                return null;
            }

            if (FieldDef!=null)
            {
                switch (FieldDef.Type)
                {
                    
                    case FieldType.Enum:
                        converter = new GridColumnAdapter.RecordTextToEnumValueConvertor(FieldDef);
                        break;

                    case FieldType.TimeStamp:
                        converter = new GridColumnAdapter.RecordTextToDateTimeValueConvertor(FieldDef, "g");
                        break;

                    case FieldType.DateOnly:
                        converter = new GridColumnAdapter.RecordTextToDateTimeValueConvertor(FieldDef, "d");
                        break;

                    case FieldType.TimeOnly:
                        converter = new GridColumnAdapter.RecordTextToTimeValueConvertor(FieldDef);
                        break;
                }

                // Checked after the switch so that the timer converter replaces whatever the field
                // type selected.
                if (DataItem.Action == "QIMobile.Timer")
                {
                    converter = new GridColumnAdapter.RecordTextToTimerValueConvertor(FieldDef);
                }
            }


            // Text is bound to the whole CurrentRecord, with the field name passed as the
            // converter parameter so the converter can pick this field's value.
            label = FormFactory.CreateLabel(null, new Dictionary<BindableProperty, BindingBase>
                {
                    { Xamarin.Forms.Label.TextProperty, new Binding("CurrentRecord", BindingMode.Default, converter, FieldDef.Name) },
                    { VisualElement.IsEnabledProperty,  new Binding("Enabled")},
                }, FormFactory.LabelStyle.Default);

            if (DataItem.FontColor != null)
            {
                //special case - text color is decided by record data (Color in ‘Spin-Labels’ should change)
                if (FieldDef.Type == FieldType.Enum)
                {
                    // Enum labels get a colour binding so that the colour follows the record's
                    // value, using FontColor as input to the converter. Every other type gets the
                    // fixed hex colour in FontColor.
                    label.SetBinding(Xamarin.Forms.Label.TextColorProperty, new Binding("CurrentRecord", BindingMode.OneWay, new GridColumnAdapter.RecordTextToTextColorValueConvertor(FieldDef, DataItem.FontColor), FieldDef.Name));
               }
                else
                {
                    label.TextColor = Color.FromHex(DataItem.FontColor);
                }
            }
            
            // Attributes are reset and then OR'ed from the FontStyle bitmask. For example, a value
            // with both the Bold and Italic bits set yields Bold | Italic, and a value of 0 leaves
            // None.
            label.FontAttributes = FontAttributes.None;
            if ((DataItem.FontStyle & (int)FontStyleEnum.Bold) > 0)
            {
                label.FontAttributes |= FontAttributes.Bold;
            }

            if ((DataItem.FontStyle & (int)FontStyleEnum.Italic) > 0)
            {
                label.FontAttributes |= FontAttributes.Italic;
            }

            label.XAlign = TextAlignment.Center;
            label.FontSize = 20;

            label.HorizontalOptions = LayoutOptions.FillAndExpand;
            label.VerticalOptions = LayoutOptions.Center;
 
            return label;
        }

        /// <summary>
        /// Reads the created control's current text, so it reflects the converted record value.
        /// </summary>
        public override string LabelText => label.Text;

        public override bool IsScrollable => false;

        public override int HorizontalWeight => 60;
    }
}
