/*
 * Backs an editable field with type checks on its text and with commands that act on the value.
 * The commands cover picking from a selection form, opening the value as a web link, emailing,
 * calling or texting it, showing it on a map, filling it from a barcode scan or an NFC tag, and
 * writing it to a tag. All of these read and write the inherited Text property, so they act on the
 * current record's value for this field. Phone and contact choices come from
 * BuildContactActionSheet, which offers only what the device's contact service supports and always
 * ends with Cancel. The lists kept in fields drive button captions and enablement, while the
 * commands build fresh lists each time they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using FENDANIA.DataModel;
using CorePCL;

namespace FENDANIA
{
   
    public class EditDataContext : FieldViewDataContext<Edit>
    {
        #region Fields

        /// <summary>
        /// Phone actions built once at construction: with only Cancel in it the phone button is
        /// disabled, and with one real action that action's caption becomes the button text.
        /// </summary>
        List<ActionAdapter> phoneActionAdapters;
        /// <summary>
        /// Contact actions built once at construction; it includes Send email as well as Cancel, so
        /// it always holds at least two entries.
        /// </summary>
        List<ActionAdapter> contactActionAdapters;

        #endregion

        #region Constructors

        public EditDataContext(FormPageAdapter formPage, Edit dataItem)
            : base(formPage, dataItem)
        {
            phoneActionAdapters = BuildContactActionSheet();
            contactActionAdapters = BuildContactActionSheet(true);

        }

        #endregion

        #region Methods
        /// <summary>
        /// Extends the base refresh with the properties this class derives from Text, edit mode and
        /// device services, so bindings recompute them after a record or edit-state change.
        /// </summary>
        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();

            RaisePropertyChanged("ContactActionEnabled");
            RaisePropertyChanged("PhoneActionEnabled");
            RaisePropertyChanged("ScanEnabled");
            RaisePropertyChanged("SelectionEnabled");
        }

        #endregion

        #region Properties

        public bool ScanEnabled
        {
            get
            {
                // Scanning follows this field's own Enabled rule, so a field with a select
                // function or outside edit mode cannot be scanned into; it also needs a barcode
                // service that reports itself available.
                return Enabled && ServiceLocator.Instance.GetService<IBarcodeService>().IsAvailable();
            }
        }

        #endregion

        /// <summary>
        /// Runs the base required-field check first so its message comes before any format message,
        /// then checks non-empty text against the field's type; each failure appends a localized
        /// line to sb and the results are combined.
        /// </summary>
        public override bool IsValid(StringBuilder sb)
        {
            bool result = base.IsValid(sb);

            var fieldDef = GetFieldDef();

            // Empty text is left to the required check; only Int and Float definitions are
            // inspected, and all other types pass.
            if (String.IsNullOrEmpty(Text) == false)
            {
                switch (fieldDef.Type)
                {
                    case FENDANIA.DataModel.FieldType.Int:
                        int i;
                        // NumberStyles.Integer allows surrounding whitespace and a leading sign
                        // but no group separators or decimals, and values outside the int range
                        // fail: "42" passes, while "1,000" and "3000000000" both fail.
                        if (false == int.TryParse(Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out i))
                        {
                            sb.AppendLine(Localization.GetText("ValidationInvalidNumberField", fieldDef.Label));
                            result = false;
                        }
                        break;
                   case FENDANIA.DataModel.FieldType.Float:
                        decimal d;
                        // If the current culture rejects the text, the invariant culture (point as
                        // decimal separator) is tried before the field is reported invalid;
                        // NumberStyles.Any also admits group separators, currency symbols and
                        // exponents.
                        if (decimal.TryParse(Text, NumberStyles.Any, CultureInfo.CurrentCulture, out d) ||
                           decimal.TryParse(Text, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                        {
                            // Bound of eleven integer digits and four decimals: 99999999999.9999
                            // passes, while 100000000000 and -100000000000 fail.
                            decimal D_MAX = 99999999999.9999m;
                            if (d < -D_MAX || d > D_MAX)
                            {
                                sb.AppendLine(Localization.GetText("ValidationInvalidFloatField", fieldDef.Label));
                                result = false;
                            }
                        }
                        else
                        {
                            sb.AppendLine(Localization.GetText("ValidationInvalidFloatField", fieldDef.Label));
                            result = false;
                        }
                        break;
                    default:
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike Enabled, this does not check SelectFunction, so a field whose definition has a
        /// select function stays open to the selection form while direct typing is off.
        /// </summary>
        public bool SelectionEnabled
        {
            get
            {
                return PageAdapter.EditMode && AllowEdit(DataItem.DSPFID);
            }
        }

        public Command SelectionCommand
        {
            get
            {
                return new Command(async (a) =>
                {
                    // Opens the selection form for this field's dataset id and field name on the
                    // current record; this command does nothing further with the outcome.
                    await PageAdapter.MainNavigationPage.ShowSelectionForm(PageAdapter, CurrentRecord, DataItem.DSPFID, DataItem.FieldName);
                });
            }
        }

        public Command OpenURLCommand
        {
            get
            {
                return new Command(async () =>
                   {
                       if (String.IsNullOrEmpty(Text) == false)
                       {

                           // The text is parsed by UriBuilder, and https is filled in when the
                           // parsed scheme is empty; text UriBuilder cannot parse throws and is
                           // reported in an alert instead of propagating.
                           try
                           {
                               var uriBuilder = new UriBuilder(Text);
                               if (String.IsNullOrEmpty(uriBuilder.Scheme))
                                   uriBuilder.Scheme = "https";

                               Device.OpenUri(uriBuilder.Uri);
                           }
                           catch (Exception e)
                           {
                               await PageAdapter.MainNavigationPage.DisplayAlert(Localization.GetText("AppTitle"), Localization.GetText("UnableToOpenURIError", Text), Localization.GetText("AcceptButton"));
                           }
                       }
                   });
            }
        }

        public Command SendEmailCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Passes the field text unchanged to the contact service's email composer.
                    ServiceLocator.Instance.GetService<Core.PCL.IContactService>().ComposeEmail(Text);
                });
            }
        }

        public Command ContactCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // A fresh list is built on each run, querying the device's capabilities anew.
                    // With email included it has at least two entries; exactly two means neither
                    // call nor SMS is available, so email runs directly without a sheet.
                    var actionAdapters = BuildContactActionSheet(true);

                    if (actionAdapters.Count == 1)
                    {
                        return;
                    }
                    else if (actionAdapters.Count == 2)
                    {
                        actionAdapters.Find(i => { return i.IsCancel == false; }).Execute();
                    }
                    else
                    {
                        // With three or four entries the sheet shows Cancel separately and the
                        // other captions as buttons. The returned caption is matched back to its
                        // adapter by text, so captions must be distinct, and choosing Cancel
                        // matches the Cancel adapter, whose action does nothing.
                        string ActionResult = await PageAdapter.MainNavigationPage.DisplayActionSheet(Localization.GetText("ContactActionButton"), actionAdapters.Find(a => { return a.IsCancel == true; }).Caption, null,
                                                             actionAdapters.FindAll(i => { return i.IsCancel == false; }).ConvertAll(i => i.Caption).ToArray());
                        if (String.IsNullOrEmpty(ActionResult) == false)
                        {
                            // The chosen action is posted to the main thread rather than run
                            // inline.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                actionAdapters.Find(i => { return i.Caption == ActionResult; }).Execute();
                            });
                        }
                    }
                });
            }
        }

        public Command PhoneActionCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Phone list without email: one entry means only Cancel, so nothing happens;
                    // two means exactly one of call or SMS, which runs directly; three means both,
                    // shown in a sheet under the phone label.
                    var actionAdapters = BuildContactActionSheet();

                    if (actionAdapters.Count == 1)
                    {
                        return;
                    }
                    else if (actionAdapters.Count == 2)
                    {
                        actionAdapters.Find(i => { return i.IsCancel == false; }).Execute();
                    }
                    else
                    {
                        string ActionResult = await PageAdapter.MainNavigationPage.DisplayActionSheet(Localization.GetText("PhoneActionButton"), actionAdapters.Find(a => { return a.IsCancel == true; }).Caption, null, 
                                                             actionAdapters.FindAll(i => { return i.IsCancel == false; }).ConvertAll(i => i.Caption).ToArray());
                        if (String.IsNullOrEmpty(ActionResult) == false)
                        {
                            // Unlike ContactCommand, the chosen action runs directly rather than
                            // being posted to the main thread.
                            actionAdapters.Find(i => { return i.Caption == ActionResult; }).Execute();
                        }
                    }
                });
            }
        }

        public Command MapCommand
        {
            get
            {
                return new Command(() =>
                {
                    try
                    {
                        // Text "48.1;11.5" splits into two invariant-culture doubles and opens the
                        // map at those coordinates, the format the location context writes; parts
                        // after the second are ignored. Text that is not numeric or has no
                        // semicolon falls back to ShowMap's string overload with the whole text.
                        string[] locationCordinates = Text.Split( new char[]{';'});
                        double latitude = double.Parse(locationCordinates[0], CultureInfo.InvariantCulture);
                        double longitude = double.Parse(locationCordinates[1], CultureInfo.InvariantCulture);
                        ServiceLocator.Instance.GetService<Core.PCL.IMapService>().ShowMap(latitude, longitude);
                    }
                    catch (Exception fe) when (fe is FormatException || fe is IndexOutOfRangeException)
                    {
                        ServiceLocator.Instance.GetService<Core.PCL.IMapService>().ShowMap(Text);
                    }
                });
            }
        }

        public Command BarcodeCommand
        {
            get
            {
                return new Command(async (data) =>
                {
                    // a cancelled or empty scan keeps the field's value
                    var value = await FormPageAdapter.ScanBarcode(PageAdapter.Page);
                    // The scanned value goes through GS1BarcodeTool.ConvertGS1Barcode before being
                    // stored, and the write is still subject to the Text setter's enabled and
                    // record checks.
                    if (!string.IsNullOrEmpty(value))
                        Text = GS1BarcodeTool.ConvertGS1Barcode(value);
                    // Bindings are refreshed whether or not a value was stored.
                    await RaiseDataPropertiesChanged();

                });
            }
        }

        public string PhoneActionText
        {
            get
            {
                // With exactly one real action, for example only Call, the button shows that
                // caption; otherwise it shows the generic phone label.
                return (phoneActionAdapters.Count == 2) ? phoneActionAdapters.Find(a => { return a.IsCancel == false; }).Caption : Localization.GetText("PhoneActionButton");
            }
        }

        public string ContactActionText
        {
            get
            {
                // When the list holds only Send email and Cancel, the button reads Send email;
                // when call or SMS are also offered it shows the generic contact label.
                return (contactActionAdapters.Count == 2) ? contactActionAdapters.Find(a => { return a.IsCancel == false; }).Caption : Localization.GetText("ContactActionButton");
            }
        }

        public bool PhoneActionEnabled
        {
            get
            {
                // Disabled when the list built at construction holds only Cancel, or when there is
                // no text to act on.
                return (phoneActionAdapters.Count == 1 || string.IsNullOrEmpty(Text)) ? false : true;
            }
        }


        public bool ContactActionEnabled
        {
            get
            {
                // Since the contact list always holds email and Cancel, this depends only on
                // whether Text is empty.
                return (contactActionAdapters.Count == 1 || string.IsNullOrEmpty(Text)) ? false : true;
            }
        }

        public override bool Enabled
        {
            get
            {
                // Because the base IsEnabled returns this property, a non-zero SelectFunction also
                // blocks writes through Text, including scans and NFC reads; the base edit-mode
                // and AllowEdit rule must hold as well.
                return base.Enabled && (GetFieldDef().SelectFunction == 0);
            }
        }

        public Command NFCReadCommand
        {
            get
            {
                return new Command(async (data) =>
                {
                    // Progress is shown for the duration of the tag read.
                    PageAdapter.MainNavigationPage.BeginLongOperation(PageAdapter.OperationProgress, Localization.GetText("NFCReading"));

                    var info = await NFCManager.Instance.ReadTag();

                    // Only the first record's payload is used, decoded as UTF-8; a null result or
                    // a tag without records leaves the field unchanged.
                    if (info != null && info.Records.Length > 0)
                    {
                        Text = System.Text.Encoding.UTF8.GetString(info.Records[0].Payload);
                    }

                    // Refresh happens even when nothing was read.
                    await RaiseDataPropertiesChanged();

                    PageAdapter.MainNavigationPage.EndLongOperation(PageAdapter.OperationProgress);
                });
            }
        }

        public Command NFCWriteCommand
        {
            get
            {
                return new Command(async (data) =>
                {
                    // Writes a single MIME record of type text/plain that holds the field text as
                    // UTF-8 bytes.
                    var payload = new[]{
                        new Plugin.NFC.NFCNdefRecord
                        {
                            TypeFormat = Plugin.NFC.NFCNdefTypeFormat.Mime,
                            MimeType = "text/plain",
                            Payload = System.Text.Encoding.UTF8.GetBytes(Text)
                        }
                    };

                    // The progress message includes the text being written.
                    PageAdapter.MainNavigationPage.BeginLongOperation(PageAdapter.OperationProgress, Localization.GetText("NFCWriting") + " "  + Text);

                    await NFCManager.Instance.WriteRecordsToTag(payload);

                    PageAdapter.MainNavigationPage.EndLongOperation(PageAdapter.OperationProgress);

                });
            }
        }

        /// <summary>
        /// Order is email (only when requested), call, SMS, then Cancel last; Call and SMS appear
        /// only when the contact service reports the device can do them. Each action reads Text
        /// when run, not when the list is built, so the lists kept since construction still act on
        /// the current value.
        /// </summary>
        List<ActionAdapter> BuildContactActionSheet(bool email = false)
        {
            List<ActionAdapter> actions = new List<ActionAdapter>();

            if (email)
            {
                actions.Add(new ActionAdapter(Localization.GetText("SendEmail"), null, false, null, false, false, null, () =>
                {
                    ServiceLocator.Instance.GetService<Core.PCL.IContactService>().ComposeEmail(Text);
                }));
            }

            if (ServiceLocator.Instance.GetService<Core.PCL.IContactService>().CanMakePhoneCalls())
            {
                actions.Add(new ActionAdapter(Localization.GetText("Call"), null, false, null, false, false, null, () =>
                {
                    ServiceLocator.Instance.GetService<Core.PCL.IContactService>().CallNumber(Text);
                }));
            }
            if (ServiceLocator.Instance.GetService<Core.PCL.IContactService>().CanSendSMS())
            {
                actions.Add(new ActionAdapter(Localization.GetText("SendSMS"), null, false, null, false, false, null, () =>
                {
                    ServiceLocator.Instance.GetService<Core.PCL.IContactService>().ComposeSms(Text);
                }));
            }

            // Always added with an empty action; callers find it through IsCancel for the sheet's
            // cancel button.
            actions.Add(new ActionAdapter(Localization.GetText("CancelButton"), null, false, null, false, true, null, () =>
            {

            }));


            return actions;
        }


    }


}
