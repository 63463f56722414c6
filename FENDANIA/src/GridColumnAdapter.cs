/*
 * Turns one grid column definition into the view for a single cell. The constructor finds the
 * column's FieldDef in the form dataset with the grid's DSPFID. CreateCellView then picks either
 * an action-specific or editable adapter, which it appends to the caller's list, or a read-only
 * image or label. Read-only views bind to a Record property of their binding context and pass the
 * column's field name as the converter parameter. Each nested converter looks up that named field
 * value in the record and turns its text into an image, opacity, color or display string, and
 * every ConvertBack throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using FFImageLoading.Transformations;

using CorePCL;
using FENDANIA.DataModel;
using Image = Xamarin.Forms.Image;
using Label = Xamarin.Forms.Label;

namespace FENDANIA
{
    public class GridColumnAdapter
    {
        /// <summary>
        /// Right makes text labels end-aligned. The constructor itself sets Left for BLOB fields
        /// and Center for all others.
        /// </summary>
        public enum ViewPosition
        {
            Left, Center, Right
        }

        #region Image Converter

        /// <summary>
        /// Dims a cell to 0.6 opacity when the record lacks the named field or its value is null.
        /// An empty string still counts as set and stays at 1.0, and a null record also gives full
        /// opacity.
        /// </summary>
        public class RecordValueToOpacityValueConvertor : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return (float)1.0;

                // Takes the first field value whose name equals the converter parameter (the
                // column's field name), compared ordinally and case-sensitively.
                var fieldValue = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                if (fieldValue?.Value == null)
                {
                    return (float)0.6;
                }

                return (float)1.0;
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Decodes the named field's Base64 text into an image source. A null record, a missing
        /// field or an empty value gives null, so the Image shows nothing.
        /// </summary>
        public class RecordImageValueConvertor : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return null;

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                if (fv != null && !string.IsNullOrEmpty(fv.Value))
                {
                    // The lambda decodes the Base64 text again each time the image source asks for
                    // a stream, so every request gets a fresh stream positioned at its start.
                    return ImageSource.FromStream(() => new CustomMemoryStream(System.Convert.FromBase64String(fv.Value)));
                }

                return null;
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        #endregion
        #region Text Converter
        /// <summary>
        /// Returns the raw text of the named field, mapping both missing and empty values to null.
        /// CreateGridColumnTextView uses it for field types without a dedicated converter and when
        /// fieldDef is null.
        /// </summary>
        public class RecordTextValueConvertor : IValueConverter
        {
            FieldDef fieldDef;

            public RecordTextValueConvertor(FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
            }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return null;

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                if (fv == null || string.IsNullOrEmpty(fv.Value)) return null;

                return fv?.Value;
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Parses the field text as a date in the current culture and re-formats it with the
        /// standard format string given to the constructor: "g" for DATETIME columns, "d" for DATE
        /// columns.
        /// </summary>
        public class RecordTextToDateTimeValueConvertor : IValueConverter
        {
            FieldDef fieldDef;
            string format;

            public RecordTextToDateTimeValueConvertor(FieldDef fieldDef, string format)
            {
                this.fieldDef = fieldDef;
                this.format = format;
            }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return null;

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (string.IsNullOrEmpty(text)) return null;

                // Text that is not a valid date for the current culture makes DateTime.Parse throw
                // a FormatException.
                return DateTime.Parse(text, System.Globalization.CultureInfo.CurrentCulture).ToString(format);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Shows a TIME field in the short general TimeSpan format.
        /// </summary>
        public class RecordTextToTimeValueConvertor : IValueConverter
        {
            FieldDef fieldDef;

            public RecordTextToTimeValueConvertor(FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
            }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return null;

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (string.IsNullOrEmpty(text)) return null;

                // "g" drops padding on the hours and omits zero days, so one hour, two minutes and
                // three seconds shows as 1:02:03 in en-US.
                return TimeSpan.Parse(text, System.Globalization.CultureInfo.CurrentCulture).ToString("g");
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Shows the time elapsed from the date stored in the field until DateTime.Now, computed
        /// each time the binding converts.
        /// </summary>
        public class RecordTextToTimerValueConvertor : IValueConverter
        {
            FieldDef fieldDef;

            public RecordTextToTimerValueConvertor(FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
            }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // A null record shows a zero timer. A record without the field, or whose value is
                // null, yields null instead.
                if (value == null) return TimeSpan.Zero.ToString(@"hh\:mm\:ss");

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (text == null) return null;

                DateTime startDateTime;
                // Text that does not parse as a date also falls through to 00:00:00.
                if (DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out startDateTime))
                {
                    var timeSpan = DateTime.Now - startDateTime;
                    // Past one day the day count is prefixed. A start 26 hours ago gives
                    // 1.02:00:00, while 3 hours ago gives 03:00:00.
                    if (timeSpan.TotalDays > 1)
                    {
                        return timeSpan.ToString(@"d\.hh\:mm\:ss");
                    }

                    return timeSpan.ToString(@"hh\:mm\:ss");
                }

                return TimeSpan.Zero.ToString(@"hh\:mm\:ss");
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads the stored number with the invariant culture ("." as decimal point) and writes it
        /// with the field's format string in the current culture. For example, "1234.5" is shown
        /// with a comma decimal separator under cultures that use one.
        /// </summary>
        public class RecordTextToFloatValueConvertor : IValueConverter
        {
            FieldDef fieldDef;

            public RecordTextToFloatValueConvertor(FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
            }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return null;

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (string.IsNullOrEmpty(text)) return null;

                var s = decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture).ToString(fieldDef.GetFormatString(), System.Globalization.CultureInfo.CurrentCulture);
                // Logs both the raw and the formatted text on every conversion.
                Log.WriteLine($"TextToFloatTextFormatted:{text}->{s}");
                return (s);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Maps a stored ENUM code to its display text.
        /// </summary>
        public class RecordTextToEnumValueConvertor : IValueConverter
        {
            FieldDef fieldDef;

            public RecordTextToEnumValueConvertor(FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
            }

            /// <summary>
            /// Read from the running App's session when the converter is constructed, so
            /// Application.Current must already be an App by then.
            /// </summary>
            public LocalizationManager Localization = (Xamarin.Forms.Application.Current as App).QISession.LocalizationManager;

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // A null record, a missing or null field value, and a value not found in Values
                // all show the localized NullPickerValue text.
                if (value == null) return Localization.GetText("NullPickerValue");

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (text == null) return Localization.GetText("NullPickerValue");

                // Values and DisplayValues are parallel comma-separated lists. With Values "O,C"
                // and DisplayValues "Open,Closed", the text C finds index 1 and shows Closed.
                // Matching is exact and case-sensitive, with no trimming of spaces.
                var index = fieldDef.Values.Split(',').ToList().IndexOf(text);
                if (index < 0) return Localization.GetText("NullPickerValue");

                return fieldDef.DisplayValues.Split(',')[index];
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Colors is a comma-separated hex list parallel to FieldDef.Values, and the value's
        /// position in Values picks its color.
        /// </summary>
        public class RecordTextToTextColorValueConvertor : IValueConverter
        {
            FieldDef fieldDef;
            string colors;

            public RecordTextToTextColorValueConvertor(FieldDef fieldDef, string colors)
            {
                this.fieldDef = fieldDef;
                this.colors = colors;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return Color.Default;

                var fv = (value as Record).FieldValues.Find(i => string.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (text == null) return Color.Default;

                var index = fieldDef.Values.Split(',').ToList().IndexOf(text);
                if (colors == null) return Color.Default;
                var c = colors.Split(',');
                // Values "A,B,C" with colors "#FF0000,#00FF00" gives red for A, green for B, and
                // Color.Default for C or for any value not in the list.
                return index >= 0 && index < c.Length ? Color.FromHex(c[index]) : Color.Default;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Treats the stored integer as a bit mask. Each entry of Values is a bit number, and the
        /// matching DisplayValues entry is listed when that bit is set.
        /// </summary>
        public class RecordTextToSetValueConvertor : IValueConverter
        {
            FieldDef fieldDef;

            public RecordTextToSetValueConvertor(FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
            }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return null;

                var displayValues = fieldDef.DisplayValues.Split(',');
                var values = fieldDef.Values.Split(',');

                var fv = (value as Record).FieldValues.Find(i => String.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (string.IsNullOrEmpty(text)) return null;

                var v = Int32.Parse(text);
                var valueList = new List<string>();

                // Only as many entries as the shorter of the two lists are checked.
                for (int i = 0; i < Math.Min(values.Length, displayValues.Length); i++)
                {
                    // The shift binds tighter than &, so this tests bit values[i] of v. With
                    // Values "0,1,2", DisplayValues "Red,Green,Blue" and text 5 (binary 101), bits
                    // 0 and 2 match, giving "Red, Blue".
                    if ((1 << Int32.Parse(values[i]) & v) > 0)
                        valueList.Add(displayValues[i]);
                }

                // A mask with no matching bits gives an empty string, not null.
                return String.Join(", ", valueList);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Maps a BIT field to a localized caption.
        /// </summary>
        public class RecordTextToBitStringCaptionConvertor : IValueConverter
        {
            FieldDef fieldDef;
            public LocalizationManager Localization = (Xamarin.Forms.Application.Current as App).QISession.LocalizationManager;

            public RecordTextToBitStringCaptionConvertor(FieldDef fieldDef)
            {
                this.fieldDef = fieldDef;
            }

            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return Localization.GetText("BitValueNotSetCaption");

                var fv = (value as Record).FieldValues.Find(i => String.Equals(i.Name, parameter.ToString()));
                var text = fv?.Value;
                if (String.IsNullOrEmpty(text)) return Localization.GetText("BitValueNotSetCaption");

                // Only the exact text "1" maps to the true caption. Any other non-empty text, such
                // as "0" or "true", maps to the false caption.
                return String.Equals(text, "1") ? Localization.GetText("BitValueTrueCaption") : Localization.GetText("BitValueFalseCaption");
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        #endregion

        public GridColumn GridColumn { get; private set; }
        public FormPageAdapter PageAdapter { get; private set; }
        public Form Form { get; private set; }
        public FENDANIA.DataModel.Grid Grid { get; private set; }

        public ViewPosition Position { get; private set; }

        public LocalizationManager Localization = (Xamarin.Forms.Application.Current as App).QISession.LocalizationManager;

        /// <summary>
        /// Looks up the column's FieldDef by name in the header of the form dataset whose DSPFID
        /// matches the grid. fieldDef stays null when no field has that name, and CreateCellView
        /// then falls back to a plain text label.
        /// </summary>
        public GridColumnAdapter(FormPageAdapter pageAdapter, Form form, FENDANIA.DataModel.Grid grid, GridColumn gridColumn)
        {
            Form = form;
            Grid = grid;
            GridColumn = gridColumn;
            PageAdapter = pageAdapter;

            fieldDef = Form.DataModule.Datasets.Find(d => d.DSPFID == Grid.DSPFID).Header.FieldDefs.Find(fd => fd.Name == GridColumn.FieldName);

            if (fieldDef?.Type == FieldDefType.BLOB)
            {
                Position = ViewPosition.Left;
            }
            else
            {
                Position = ViewPosition.Center;
            }

        }

        /// <summary>
        /// Resolved once in the constructor and possibly null; every cell built by this adapter
        /// shares it.
        /// </summary>
        FieldDef fieldDef;

        /// <summary>
        /// Builds a fixed-size thumbnail bound to the column's Base64 field. AspectFill fills the
        /// box and crops whatever overflows.
        /// </summary>
        View CreateGridColumnImageView(FieldDef fieldDef, int index, ViewPosition position)
        {
            var image = new Image();
            image.SetBinding(Image.SourceProperty, new Binding("Record", BindingMode.OneWay, new RecordImageValueConvertor(), GridColumn.FieldName, null, null));
            // OnPlatform's arguments are iOS, Android and Windows Phone, giving 60 units on the
            // first two and 80 on the third.
            image.WidthRequest = Device.OnPlatform(60, 60, 80);
            image.HeightRequest = Device.OnPlatform(60, 60, 80);
            image.HorizontalOptions = LayoutOptions.Start;
            image.Aspect = Aspect.AspectFill;
            image.StyleId = "FormImageStyleId";

            return image;
        }

        /// <summary>
        /// Builds a read-only, single-line label whose text converter depends on the field type.
        /// </summary>
        View CreateGridColumnTextView(FieldDef fieldDef, int index, ViewPosition position)
        {
            var label = FormFactory.CreateLabel(null, null, FormFactory.LabelStyle.Default);

            // The raw-text converter stays in place when fieldDef is null or its type has no case
            // below.
            IValueConverter converter = new RecordTextValueConvertor(fieldDef);
            if (fieldDef != null)
            {
                switch (fieldDef.Type)
                {
                    case FieldDefType.BIT:
                        converter = new RecordTextToBitStringCaptionConvertor(fieldDef);
                        break;

                    case FieldDefType.ENUM:
                        converter = new RecordTextToEnumValueConvertor(fieldDef);
                        break;

                    case FieldDefType.SET:
                        converter = new RecordTextToSetValueConvertor(fieldDef);
                        break;

                    case FieldDefType.FLOAT:
                        converter = new RecordTextToFloatValueConvertor(fieldDef);
                        break;

                    case FieldDefType.DATETIME:
                        converter = new RecordTextToDateTimeValueConvertor(fieldDef, "g");
                        break;

                    case FieldDefType.DATE:
                        converter = new RecordTextToDateTimeValueConvertor(fieldDef, "d");
                        break;

                    case FieldDefType.TIME:
                        converter = new RecordTextToTimeValueConvertor(fieldDef);
                        break;

                }
            }

            label.SetBinding(Label.TextProperty, new Binding("Record", BindingMode.OneWay, converter, GridColumn.FieldName, null, null));
            // Opacity gets its own binding, so empty cells are dimmed whichever converter formats
            // the text.
            label.SetBinding(Label.OpacityProperty, new Binding("Record", BindingMode.OneWay, new RecordValueToOpacityValueConvertor(), GridColumn.FieldName, null, null));
            if (GridColumn.FontColor != null)
            {
                // ENUM columns color each row by its value through the comma-separated FontColor
                // list. Other types use FontColor as one fixed hex color.
                if (fieldDef?.Type == FieldDefType.ENUM)
                {
                    label.SetBinding(Label.TextColorProperty,
                        new Binding("Record",
                            BindingMode.OneWay, new RecordTextToTextColorValueConvertor(fieldDef, GridColumn.FontColor), GridColumn.FieldName, null, null));
                }
                else
                {
                    label.TextColor = Color.FromHex(GridColumn.FontColor);
                }
            }

            // Resetting to None first lets the Bold and Italic bit tests combine into bold italic.
            label.FontAttributes = FontAttributes.None;
            if ((GridColumn.FontStyle & (int)FontStyleEnum.Bold) > 0)
            {
                label.FontAttributes = label.FontAttributes | FontAttributes.Bold;
            }
            if ((GridColumn.FontStyle & (int)FontStyleEnum.Italic) > 0)
            {
                label.FontAttributes = label.FontAttributes | FontAttributes.Italic;
            }

            // TailTruncation keeps the text on one line and ends any overflow with an ellipsis.
            label.LineBreakMode = LineBreakMode.TailTruncation;

            // 如果是第一个
            if (index == 0)
            {
                label.FontSize = 18;
            }
            else
            {
                label.FontSize = 14;
            }

            // Only Right changes alignment. Left and Center keep whatever alignment CreateLabel
            // set.
            if (position == ViewPosition.Right) label.XAlign = TextAlignment.End;
            label.VerticalOptions = LayoutOptions.Center;

            return label;
        }


        /// <summary>
        /// Chooses the cell view in a fixed order. An unknown field gives a plain label, and
        /// download and print actions get their adapters whatever the save mode. Editable fields of
        /// an in-memory dataset get an input adapter chosen by type, and everything else is shown
        /// read-only. Each adapter created here is appended to the caller's adapters list before
        /// its content is returned.
        /// </summary>
        public View CreateCellView(int index, ViewPosition position, List<IViewAdapter> adapters)
        {
            if (fieldDef == null) return CreateGridColumnTextView(fieldDef, index, position);

            // Wraps the column as an Edit item for the view adapters below, using the field's
            // label as caption and the column's font, type and action.
            var dataItem = new Edit
            {
                DSPFID = Grid.DSPFID,
                Caption = fieldDef.Label,
                FieldName = fieldDef.Name,
                FontColor = GridColumn.FontColor,
                FontStyle = GridColumn.FontStyle,
                Type = GridColumn.Type,
                Action = GridColumn.Action,
            };

            if (dataItem.Action == "QIMobile.DownloadFile")
            {
                IViewAdapter adapter = new DownloadFileViewAdapter(PageAdapter, dataItem);
                adapters.Add(adapter);

                return adapter.GetOrCreateContent();
            }

            if (dataItem.Action == "QIMobile.PrintFile")
            {
                IViewAdapter adapter = new PrintFileViewAdapter(PageAdapter, dataItem);
                adapters.Add(adapter);

                return adapter.GetOrCreateContent();
            }

            // Editing is offered only when the grid's current dataset saves in memory and the
            // field's ReadOnly flag is 0.
            if (PageAdapter.CurrencyManager.GetCurrentDataset(Grid.DSPFID).Header.SaveMode == SaveMode.In_Memory && fieldDef.ReadOnly == 0)
            {
                IViewAdapter adapter = null;

                switch (fieldDef.Type)
                {
                    case FieldDefType.BIT:
                        adapter = new BitViewAdapter(PageAdapter, dataItem);
                        break;

                    case FieldDefType.ENUM:
                        adapter = new PickerViewAdapter(PageAdapter, dataItem);
                        break;

                    case FieldDefType.SET:
                        adapter = new SetViewAdapter(PageAdapter, dataItem);
                        break;
                    // Text-like and FLOAT fields share one branch. The action picks an attachment
                    // or local-time adapter first, otherwise the generic edit adapter.
                    case FieldDefType.CHAR:
                    case FieldDefType.VARCHAR:
                    case FieldDefType.TEXT:
                    case FieldDefType.EXP:
                    case FieldDefType.FLOAT:

                        if (dataItem.Action == "QIMobile.Attachment" || dataItem.Action == "QIMobile.Attachment.Online")
                        {
                            adapter = new AttachmentViewAdapter(PageAdapter, dataItem);
                        }
                        else if (dataItem.Action == "QIMobile.CurrentLocalTime")
                        {
                            adapter = new CurrentLocalTimeViewAdapter(PageAdapter, dataItem);
                        }
                        else
                        {
                            adapter = new EditViewAdapter(PageAdapter, dataItem);
                        }
                        break;

                    case FieldDefType.DATETIME:
                        adapter = new DateTimePickerViewAdapter(PageAdapter, dataItem);
                        break;

                    case FieldDefType.DATE:
                        adapter = new DatePickerViewAdapter(PageAdapter, dataItem);
                        break;

                    case FieldDefType.TIME:
                        adapter = new TimePickerViewAdapter(PageAdapter, dataItem);
                        break;

                }

                // Types without a case in the switch, such as BLOB, leave adapter null and fall
                // through to the read-only views.
                if (adapter != null)
                {
                    adapters.Add(adapter);
                    return adapter.GetOrCreateContent();
                }
            }

            // BLOB fields show their Base64 content as an image, and every other type uses a
            // label.
            if (fieldDef.Type == FieldDefType.BLOB)
            {
                return CreateGridColumnImageView(fieldDef, index, position);
            }
            else
            {
                return CreateGridColumnTextView(fieldDef, index, position);
            }
        }
    }
}
