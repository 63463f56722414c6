/*
 * The form work of the QI server replacement: forms with their definition and data, saving the
 * posted records into the tables, the server functions (macros), recalculation of dependent
 * fields, lookups and the chunked attachment upload. A macro can prepare a card payment for the
 * phone's Nexo payment button, addressed to the terminal stand-in at this server's own address.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FENDANIA.DataModel;

namespace QIServer
{
    /// <summary>
    /// Answers the phone's form requests from the Store, and keeps one piece of state of its own:
    /// records that ProcessData made for an insert wait in prepared, outside any table, until a
    /// SetData update of the same RecID adds them to their table. Every reply is built as a Form
    /// and returned through FormHelper.Serialize.
    /// </summary>
    public class FormEngine
    {
        // Attachment records as AttachmentManager sends them.
        const string attachmentName = "1421389,11241";
        /// <summary>
        /// Size holds the total length the client announces, and offset holds how many bytes of the
        /// file have been written so far; Upload rewrites both after each chunk.
        /// </summary>
        const string attachmentSize = "1421333,11241";
        const string attachmentOffset = "1421353,11241";
        /// <summary>
        /// The checksum comes with the last chunk and is stored only once it matches the whole
        /// file; ProcessData's search leaves out any row that has it.
        /// </summary>
        const string attachmentMd5 = "1421334,11241";
        /// <summary>
        /// One chunk of the file in Base64. A posted record that carries this field or the checksum
        /// is handled as an upload chunk, not as a data change.
        /// </summary>
        const string attachmentData = "1421350,11241";
        /// <summary>
        /// Only visible fields whose Type is in this list are matched by the text filter in Query.
        /// </summary>
        static readonly int[] searchableTypes = { 1, 2, 4, 5, 6, 7, 8, 9 };

        readonly Store store;
        /// <summary>
        /// Only its Host and Port are used, and they are copied into each card payment request.
        /// </summary>
        readonly Uri terminal;
        /// <summary>New records ProcessData prepared, by RecID; SetData stores them.</summary>
        readonly Dictionary<string, Record> prepared = new();

        /// <param name="terminal">The address of the payment terminal.</param>
        public FormEngine(Store store, Uri terminal)
        {
            this.store = store;
            this.terminal = terminal;
        }

        /// <summary>
        /// A posted dataset resolved to its form definition, header and table.
        /// </summary>
        record DatasetDef(ServerForm Form, Dataset Dataset, string Table, string MasterField, int MaxRecords);

        /// <summary>
        /// Scans Store.Forms() in order and returns the first form whose data module has a matching
        /// dataset, so the earliest form wins if two share an id. When no form has one, a QIFault
        /// is thrown.
        /// </summary>
        DatasetDef Resolve(Dataset posted)
        {
            foreach (var form in store.Forms())
            {
                // A posted DSPFID is compared and the DSID is then ignored; only without a DSPFID
                // is the DSID compared. The ?. skips a form that has no data module.
                var dataset = form.Form.DataModule?.Datasets.Find(d => (posted.DSPFID != null && d.DSPFID == posted.DSPFID) || (posted.DSPFID == null && d.DSID == posted.DSID));
                if (dataset != null)
                {
                    // The table, master field and record limit are looked up under the DSPFID of
                    // the definition that was found, not of the posted dataset.
                    var (table, masterField, max) = form.Datasets[dataset.DSPFID];
                    return new DatasetDef(form, dataset, table, masterField, max);
                }
            }
            throw new QIFault($"ICCM - Unknown dataset {posted.DSPFID ?? posted.DSID}");
        }

        /// <summary>
        /// Wraps the id in an otherwise empty Dataset, so that the DSPFID branch of the match
        /// applies.
        /// </summary>
        DatasetDef Resolve(string dspfid) => Resolve(new Dataset { DSPFID = dspfid });

        /// <summary>
        /// The form: its definition and/or its data for the master id, with the text and active
        /// filters ("DSPFID=value" lines) applied.
        /// </summary>
        public string GetFunction(string functionID, string masterID, bool getDefinition, bool getData, string textFilter, string activeFilter)
        {
            var form = store.Form(functionID) ?? throw new QIFault($"ICCM - Function {functionID} does not exist");
            // Without the definition, a bare form with an empty data module is sent, and the loop
            // below adds one dataset per definition carrying only its ids. With the definition,
            // the clone's own datasets are found by DSPFID and filled in.
            var result = getDefinition ? FormHelper.Clone(form.Form) : new Form { PFID = form.Form.PFID, Caption = form.Form.Caption, Functions = null, DataModule = new DataModule() };
            result.PFPFID = functionID;
            result.TimeStamp = form.TimeStamp;
            if (getData)
            {
                // Both filters become DSPFID-to-value maps, so each dataset takes only its own
                // text filter and active filter.
                var texts = Lines(textFilter);
                var actives = Lines(activeFilter);
                foreach (var definition in form.Form.DataModule?.Datasets ?? new List<Dataset>())
                {
                    var dataset = result.DataModule.Datasets.Find(d => d.DSPFID == definition.DSPFID);
                    if (dataset == null)
                    {
                        result.DataModule.Datasets.Add(dataset = new Dataset { DSPFID = definition.DSPFID, DSID = definition.DSID, MasterDSPFID = definition.MasterDSPFID });
                    }
                    // Every dataset of the form is queried with the same master id.
                    Query(new DatasetDef(form, definition, form.Datasets[definition.DSPFID].Table, form.Datasets[definition.DSPFID].MasterField, form.Datasets[definition.DSPFID].MaxRecords),
                        dataset, masterID, texts.GetValueOrDefault(definition.DSPFID), actives.GetValueOrDefault(definition.DSPFID));
                }
            }
            return FormHelper.Serialize(result);
        }

        /// <summary>
        /// Splits on newlines, strips a trailing CR and keeps only lines with an '='. The key is
        /// the text before the first '=' and the value is all after it, so "A=x=y\r\nB=z" gives A
        /// to "x=y" and B to "z". Keys are not trimmed, and a repeated key makes ToDictionary
        /// throw.
        /// </summary>
        static Dictionary<string, string> Lines(string filter) => (filter ?? string.Empty)
            .Split('\n').Select(l => l.Trim('\r')).Where(l => l.Contains('='))
            .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));

        /// <summary>
        /// Narrows the stored rows by master, then by text, then by the active filter. Only then
        /// does it fill RecordCount and Records of the reply dataset.
        /// </summary>
        void Query(DatasetDef def, Dataset dataset, string masterID, string text, string activeFilterId)
        {
            var header = def.Dataset.Header;
            IEnumerable<Record> rows = store.Table(def.Table).Records;
            // With Read at 0, the master id is a ';'-separated list of RecIDs, so "7;9" yields
            // rows 7 and 9. A null master id matches no row.
            if (header.Read == 0)
            {
                // insert on open: only the records the form inserted, named by the master id
                var ids = (masterID ?? string.Empty).Split(';');
                rows = rows.Where(r => ids.Contains(r.RecID));
                // Passing the master id on as MasterIDParent lets Insert link records added later
                // to the master record. Insert does this when the posted record has no link of its
                // own.
                if (!rows.Any() && !string.IsNullOrEmpty(def.MasterField))
                {
                    // opened from its master record: new records are linked to it
                    dataset.MasterIDParent = masterID;
                }
            }
            else if (def.MasterField == "RecID")
            {
                // A master field of "RecID" means the dataset shows the master record itself.
                rows = rows.Where(r => r.RecID == masterID);
            }
            else if (!string.IsNullOrEmpty(def.MasterField))
            {
                rows = rows.Where(r => r.GetFieldValue(def.MasterField) == masterID);
                dataset.MasterIDParent = masterID;
            }
            if (!string.IsNullOrEmpty(text))
            {
                // Comparing the displayed text lets a user search by caption instead of the stored
                // code. The match is case-insensitive and uses the trimmed text.
                var fields = header.FieldDefs.Where(fd => fd.Hidden == 0 && searchableTypes.Contains(fd.Type)).ToList();
                rows = rows.Where(r => fields.Any(fd => Display(fd, r.GetFieldValue(fd.Name)).Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase)));
            }
            // An active filter id with no condition defined for this dataset leaves the rows
            // unfiltered.
            if (!string.IsNullOrEmpty(activeFilterId) && def.Form.Filters.TryGetValue((def.Dataset.DSPFID, activeFilterId), out var condition))
            {
                var (field, value) = Assignment(condition);
                // The condition is "field = value", compared exactly, with a missing value
                // counting as empty.
                rows = rows.Where(r => (r.GetFieldValue(field) ?? string.Empty) == value);
            }
            var found = rows.ToList();
            dataset.RecordCount = found.Count;
            // Above the limit, no rows are sent but the count still is: with a limit of 50 and 120
            // matches, RecordCount is 120 and Records is empty. RecNo is the position in the
            // filtered list.
            dataset.Records = found.Count > def.MaxRecords ? new List<Record>() : found.Select((r, i) => Project(r, header, i)).ToList();
        }

        /// <summary>The text a user sees for a stored value, for searching.</summary>
        static string Display(FieldDef fd, string value)
        {
            value ??= string.Empty;
            // Without captions, or for an empty value, the stored value itself is the displayed
            // text.
            if (string.IsNullOrEmpty(fd.DisplayValues) || string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Values and DisplayValues are parallel comma-separated lists.
            var values = fd.Values.Split(',');
            var captions = fd.DisplayValues.Split(',');
            // A Set value is a bit mask, and each entry of Values is a bit number. With Values
            // "0,1,2", captions "Red,Green,Blue" and value "5", bits 0 and 2 are set, giving
            // "Red,Blue".
            if (fd.Type == FieldDef.DataTypeEnum.Set && int.TryParse(value, out var bits))
            {
                return string.Join(",", values.Select((v, i) => (1 << int.Parse(v) & bits) > 0 && i < captions.Length ? captions[i] : null).Where(c => c != null));
            }
            // Other types show the caption at the value's position; a value not in the list is
            // shown as stored.
            int index = Array.IndexOf(values, value);
            return index >= 0 && index < captions.Length ? captions[index] : value;
        }

        /// <summary>
        /// Splits at the first '=' and trims both sides, so "total = 5" gives ("total", "5"). The
        /// text must contain an '=', or Substring throws.
        /// </summary>
        static (string Field, string Value) Assignment(string text)
        {
            int i = text.IndexOf('=');
            return (text.Substring(0, i).Trim(), text.Substring(i + 1).Trim());
        }

        /// <summary>
        /// A copy of a stored row with the values of the header's fields, as clients get it.
        /// </summary>
        static Record Project(Record row, Header header, int recNo) => new Record
        {
            RecNo = recNo,
            RecID = row.RecID,
            MasterIDParent = row.MasterIDParent,
            Update = header.Update,
            Delete = header.Delete,
            FieldValues = header.FieldDefs.Select(fd => new FieldValue { Name = fd.Name, Value = row.GetFieldValue(fd.Name) }).ToList(),
        };

        /// <summary>
        /// Looks in the stored table first, then among the prepared records. A null id becomes the
        /// empty key, because Dictionary does not take a null key.
        /// </summary>
        Record Row(string table, string recID) =>
            store.Table(table).Records.Find(r => r.RecID == recID) ?? prepared.GetValueOrDefault(recID ?? string.Empty) ?? throw new QIFault($"ICCM - Record {recID} does not exist");

        /// <summary>
        /// Only values of fields in the header are copied, so extra posted fields are dropped. The
        /// FieldDef passed on carries just the name.
        /// </summary>
        static void Copy(Record from, Record to, Header header)
        {
            foreach (var value in from.FieldValues.Where(v => header.FieldDefs.Exists(fd => fd.Name == v.Name)))
            {
                to.SetFieldValue(new FieldDef { Name = value.Name }, value.Value);
            }
        }

        /// <summary>
        /// Stores the posted records (insert, update, delete as each record says; a record ProcessData
        /// prepared is stored with its update), recalculates their formula fields and answers the
        /// form with the stored records. A record whose required field would be empty refuses the
        /// whole save.
        /// </summary>
        public string SetData(string xml)
        {
            // This first pass checks every dataset before anything is changed, so one refused
            // record leaves all tables as they were. Row also throws here for an update of an
            // unknown RecID.
            var posted = FormHelper.Deserialize(xml);
            foreach (var dataset in posted.DataModule.Datasets)
            {
                var def = Resolve(dataset);
                foreach (var record in dataset.Records.Where(r => r.Event == Record.RecordEventEnum.Insert || r.Event == Record.RecordEventEnum.Update))
                {
                    var stored = record.Event == Record.RecordEventEnum.Update ? Row(def.Table, record.RecID) : null;
                    // A required field the posted record carries is judged by its posted value, so
                    // posting it blank is refused. One it does not carry is judged by the stored
                    // row, which an insert does not have, so an insert lacking it is refused.
                    var empty = def.Dataset.Header.FieldDefs.Find(fd => fd.Required == 1
                        && string.IsNullOrWhiteSpace(record.FieldValues.Exists(v => v.Name == fd.Name) ? record.GetFieldValue(fd.Name) : stored?.GetFieldValue(fd.Name)));
                    if (empty != null)
                    {
                        throw new QIFault($"ICCM - Field {empty.Label} ({empty.Name}) is required");
                    }
                }
            }
            var result = new Form { PFID = posted.PFID, PFPFID = posted.PFPFID, TimeStamp = posted.TimeStamp, Functions = null, DataModule = new DataModule() };
            foreach (var dataset in posted.DataModule.Datasets)
            {
                var def = Resolve(dataset);
                var header = def.Dataset.Header;
                var reply = new Dataset { DSPFID = dataset.DSPFID, DSID = dataset.DSID, MasterIDParent = dataset.MasterIDParent };
                foreach (var record in dataset.Records)
                {
                    Record row = null;
                    switch (record.Event)
                    {
                        case Record.RecordEventEnum.Insert:
                            // The new row goes to the end of the table.
                            store.Table(def.Table).Records.Add(row = Insert(def, record, dataset.MasterIDParent));
                            break;
                        case Record.RecordEventEnum.Update:
                            Copy(record, row = Row(def.Table, record.RecID), header);
                            // Remove is true only for a record that ProcessData prepared, and that
                            // record enters the table on its first update.
                            if (prepared.Remove(row.RecID))
                            {
                                store.Table(def.Table).Records.Add(row);
                            }
                            break;
                        case Record.RecordEventEnum.Delete:
                            // A deleted record is neither recalculated nor echoed in the reply.
                            store.Table(def.Table).Records.Remove(Row(def.Table, record.RecID));
                            continue;
                        // Records with any other event are ignored and left out of the reply.
                        default:
                            continue;
                    }
                    // All formula fields are recalculated (no changed field is named). RecNo in
                    // the reply is the row's index in the whole table.
                    Recalculate(def, row, null);
                    row.Event = Record.RecordEventEnum.None;
                    RegisterAttachments(def, row);
                    reply.Records.Add(Project(row, header, store.Table(def.Table).Records.IndexOf(row)));
                }
                // Each dataset's table is saved once, even when it had only deletions.
                store.SaveTable(def.Table);
                reply.RecordCount = reply.Records.Count;
                result.DataModule.Datasets.Add(reply);
            }
            return FormHelper.Serialize(result);
        }

        /// <summary>
        /// A new row with the posted values, linked to its master record (not yet in the table).
        /// </summary>
        Record Insert(DatasetDef def, Record posted, string datasetMasterId)
        {
            // The master link comes from the posted record, or else from the dataset.
            var row = new Record { RecID = store.NewId(), MasterIDParent = posted.MasterIDParent ?? datasetMasterId };
            Copy(posted, row, def.Dataset.Header);
            // When the master field is a real field left empty, the master id is written into it,
            // so that Query's master filter finds the new row.
            if (!string.IsNullOrEmpty(def.MasterField) && def.MasterField != "RecID" && string.IsNullOrEmpty(row.GetFieldValue(def.MasterField)))
            {
                row.SetFieldValue(new FieldDef { Name = def.MasterField }, row.MasterIDParent);
            }
            return row;
        }

        /// <summary>
        /// A value saved into an attachment field names a file to upload: its attachment record is
        /// made, so that the upload finds it.
        /// </summary>
        void RegisterAttachments(DatasetDef def, Record row)
        {
            // Fields whose "Attachment" rule is "1" hold a file name to be uploaded.
            foreach (var fd in def.Dataset.Header.FieldDefs.Where(fd => def.Form.Rule(def.Dataset.DSPFID, fd.Name, "Attachment") == "1"))
            {
                var key = row.GetFieldValue(fd.Name);
                var attachments = store.Table("attachments");
                // Only one attachment record is made per distinct name, holding just the name.
                // Size, offset and checksum are filled in later by Upload.
                if (!string.IsNullOrEmpty(key) && !attachments.Records.Exists(r => r.GetFieldValue(attachmentName) == key))
                {
                    var attachment = new Record { RecID = store.NewId() };
                    attachment.SetFieldValue(new FieldDef { Name = attachmentName }, key);
                    attachments.Records.Add(attachment);
                    store.SaveTable("attachments");
                }
            }
        }

        /// <summary>
        /// Server processing of posted data: a dataset with a filter and no records is a search
        /// (attachment records only while they wait for their file); an inserted record is prepared
        /// with its default values (SetData stores it); an attachment record receives an upload chunk.
        /// </summary>
        public string ProcessData(string xml)
        {
            var posted = FormHelper.Deserialize(xml);
            var result = new Form { PFID = posted.PFID, PFPFID = posted.PFPFID, TimeStamp = posted.TimeStamp, Functions = null, DataModule = new DataModule() };
            foreach (var dataset in posted.DataModule.Datasets)
            {
                var def = Resolve(dataset);
                var header = def.Dataset.Header;
                var reply = new Dataset { DSPFID = dataset.DSPFID, DSID = dataset.DSID, MasterIDParent = dataset.MasterIDParent };
                // A dataset with no records but a filter is a search. The filter must read "field"
                // = 'value', with '' standing for a quote: "name" = 'O''Brien' looks for O'Brien.
                if (dataset.Records.Count == 0 && !string.IsNullOrEmpty(dataset.Filter))
                {
                    var match = Regex.Match(dataset.Filter, "^\\s*\"(?<field>[^\"]+)\"\\s*=\\s*'(?<value>([^']|'')*)'\\s*$");
                    if (!match.Success)
                    {
                        throw new QIFault("ICCM - Invalid filter " + dataset.Filter);
                    }
                    // An attachment record whose file has arrived (its checksum is set) is found no more.
                    reply.Records = store.Table(def.Table).Records
                        .Where(r => r.GetFieldValue(match.Groups["field"].Value) == match.Groups["value"].Value.Replace("''", "'") && r.GetFieldValue(attachmentMd5) == null)
                        .Select((r, i) => Project(r, header, i)).ToList();
                }
                // In a search the dataset has no records, so this loop does nothing.
                foreach (var record in dataset.Records)
                {
                    Record row;
                    if (record.Event == Record.RecordEventEnum.Insert)
                    {
                        // The prepared row stays out of the table, so its RecNo in the reply is
                        // -1. Default rules fill only fields still empty, and "=field" defaults
                        // read values that were posted.
                        prepared[(row = Insert(def, record, dataset.MasterIDParent)).RecID] = row;
                        foreach (var fd in header.FieldDefs.Where(fd => string.IsNullOrEmpty(row.GetFieldValue(fd.Name))))
                        {
                            var value = def.Form.Rule(def.Dataset.DSPFID, fd.Name, "Default");
                            if (value != null)
                            {
                                row.SetFieldValue(fd, Evaluate(value, row));
                            }
                        }
                    }
                    else if (record.GetFieldValue(attachmentData) != null || record.GetFieldValue(attachmentMd5) != null)
                    {
                        // The chunk's record must already exist, stored or prepared.
                        row = Row(def.Table, record.RecID);
                        Upload(row, record);
                    }
                    else
                    {
                        // A record with any other event is only recalculated and echoed; nothing
                        // is stored.
                        row = record;
                        Recalculate(def, row, null);
                    }
                    row.Event = Record.RecordEventEnum.None;
                    reply.Records.Add(Project(row, header, store.Table(def.Table).Records.IndexOf(row)));
                }
                // The table is saved even when only prepared or posted records changed.
                store.SaveTable(def.Table);
                reply.RecordCount = reply.Records.Count;
                result.DataModule.Datasets.Add(reply);
            }
            return FormHelper.Serialize(result);
        }

        void Upload(Record row, Record chunk)
        {
            // GetFileName keeps only the last part of the stored name, so the file is always
            // written inside FilesDir.
            var path = Path.Combine(store.FilesDir, Path.GetFileName(row.GetFieldValue(attachmentName)));
            long offset = long.Parse(chunk.GetFieldValue(attachmentOffset) ?? "0", CultureInfo.InvariantCulture);
            var data = Convert.FromBase64String(chunk.GetFieldValue(attachmentData) ?? "");
            // A chunk at offset 0 starts the file afresh; later chunks open the existing file.
            using (var file = new FileStream(path, offset == 0 ? FileMode.Create : FileMode.OpenOrCreate))
            {
                // Each chunk must start exactly where the file ends: after 4096 bytes the next
                // offset must be 4096. Resending from 0 restarts the upload.
                if (file.Length != offset)
                {
                    throw new QIFault($"ICCM - Attachment part at {offset} does not follow the {file.Length} bytes received");
                }
                file.Position = offset;
                file.Write(data);
            }
            row.SetFieldValue(new FieldDef { Name = attachmentSize }, chunk.GetFieldValue(attachmentSize));
            // The offset field now holds the bytes written so far, which is the chunk's offset
            // plus its length.
            row.SetFieldValue(new FieldDef { Name = attachmentOffset }, (offset + data.Length).ToString(CultureInfo.InvariantCulture));
            var md5 = chunk.GetFieldValue(attachmentMd5);
            if (md5 != null)
            {
                // The hash covers the whole file. Convert.ToHexString gives upper-case hex, so the
                // comparison ignores case.
                var actual = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));
                if (!string.Equals(actual, md5, StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture) != chunk.GetFieldValue(attachmentSize))
                {
                    // On a mismatch in checksum or length the file is removed, and the client must
                    // send it again from offset 0.
                    File.Delete(path);
                    throw new QIFault("ICCM - Attachment checksum does not match");
                }
                row.SetFieldValue(new FieldDef { Name = attachmentMd5 }, md5);
            }
        }

        /// <summary>
        /// Runs the macro of the function on the posted record: the macro's assignments are stored
        /// in the record's row.
        /// </summary>
        public string ExecuteFunction(string pfpfid, string xml)
        {
            // Only the first dataset that has records, and only its first record, is used.
            var form = store.FormOfFunction(pfpfid) ?? throw new QIFault($"ICCM - Function {pfpfid} does not exist");
            var posted = FormHelper.Deserialize(xml);
            var dataset = posted.DataModule.Datasets.Find(d => d.Records.Count > 0) ?? throw new QIFault("ICCM - No record to run the function on");
            var def = Resolve(dataset);
            var row = Row(def.Table, dataset.Records[0].RecID);
            // Assignments run in order, and each Evaluate sees the ones before it: with
            // "a=5;b==a", b gets "5".
            foreach (var assignment in form.Macros[pfpfid].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var (field, value) = Assignment(assignment);
                row.SetFieldValue(new FieldDef { Name = field }, Evaluate(value, row));
            }
            row.Event = Record.RecordEventEnum.None;
            // A prepared row is not in the table, so this save does not store it; it stays in
            // prepared until SetData.
            store.SaveTable(def.Table);
            // The reply is the posted form with that dataset's records replaced by the updated
            // row, keeping the client's RecNo.
            dataset.Records = new List<Record> { Project(row, def.Dataset.Header, dataset.Records[0].RecNo) };
            return FormHelper.Serialize(posted);
        }

        /// <summary>
        /// Recalculates the fields whose formula uses the changed field.
        /// </summary>
        public string ProcessFieldChange(string dspfid, string fieldName, string xml)
        {
            var posted = FormHelper.Deserialize(xml);
            var dataset = posted.DataModule.Datasets.Find(d => d.DSPFID == dspfid) ?? throw new QIFault($"ICCM - Unknown dataset {dspfid}");
            var def = Resolve(dataset);
            // Only the posted records are recalculated; nothing is stored.
            dataset.Records.ForEach(r => Recalculate(def, r, fieldName));
            return FormHelper.Serialize(posted);
        }

        /// <summary>
        /// Without a changed field, every formula field is recalculated. Otherwise only formulas
        /// naming that field as a whole word are, not fields that in turn depend on those. Fields
        /// are done in header order, so a formula reading another formula field sees that field's
        /// new value only if it comes earlier.
        /// </summary>
        void Recalculate(DatasetDef def, Record record, string changedField)
        {
            foreach (var fd in def.Dataset.Header.FieldDefs)
            {
                var formula = def.Form.Rule(def.Dataset.DSPFID, fd.Name, "Formula");
                if (formula != null && (changedField == null || Regex.IsMatch(formula, "\\b" + Regex.Escape(changedField) + "\\b")))
                {
                    // Up to four decimals in invariant form: 4 gives "4", 2.5 gives "2.5" and 1/3
                    // gives "0.3333".
                    record.SetFieldValue(fd, new Formula(formula, record).Value().ToString("0.####", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// The lookup list of the field: the data of the selection form its rule names.
        /// </summary>
        public string GetSelectFunction(string dspfid, string fieldName, string dataFilter, string activeFilter)
        {
            var def = Resolve(dspfid);
            // The "Lookup" rule names the selection function. Its data is fetched without a master
            // id or definition, and dataFilter serves as the text-filter lines.
            var lookup = def.Form.Rule(dspfid, fieldName, "Lookup") ?? throw new QIFault($"ICCM - Field {fieldName} has no selection function");
            return GetFunction(lookup, null, false, true, dataFilter, activeFilter);
        }

        /// <summary>
        /// Writes the values of the chosen row into the record, as the field's rule maps them.
        /// </summary>
        public string ExecuteSelectFunction(string dspfid, string fieldName, string xml, string selectionXml)
        {
            var def = Resolve(dspfid);
            // The "LookupMap" rule is "target=source" pairs separated by ';'. Each target field of
            // the record takes the source field of the chosen row.
            var map = def.Form.Rule(dspfid, fieldName, "LookupMap") ?? throw new QIFault($"ICCM - Field {fieldName} has no selection function");
            var posted = FormHelper.Deserialize(xml);
            // The chosen row is the first record of any dataset in the selection.
            var chosen = FormHelper.Deserialize(selectionXml).DataModule.Datasets.SelectMany(d => d.Records).FirstOrDefault() ?? throw new QIFault("ICCM - No row was chosen");
            var record = posted.DataModule.Datasets.Find(d => d.DSPFID == dspfid)?.Records.FirstOrDefault() ?? throw new QIFault("ICCM - No record to fill");
            foreach (var pair in map.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var (target, source) = Assignment(pair);
                record.SetFieldValue(new FieldDef { Name = target }, chosen.GetFieldValue(source));
            }
            // All formulas are redone, since any mapped field may feed one.
            Recalculate(def, record, null);
            return FormHelper.Serialize(posted);
        }

        /// <summary>A value of a rule: "=now", "=today", "=cardpayment", "=field" or literal text.</summary>
        string Evaluate(string value, Record row) => value switch
        {
            "=cardpayment" => CardPayment(row),
            "=now" => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            "=today" => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ when value.StartsWith("=") => row.GetFieldValue(value.Substring(1)),
            _ => value,
        };

        /// <summary>
        /// The request of a card payment of the record's total, as the phone's Nexo payment field
        /// reads it: REQUEST|id|terminal host|port|user|password|the Nexo request in Base64.
        /// </summary>
        string CardPayment(Record row)
        {
            // A missing total counts as 0, and the total is read with a '.' decimal point.
            var amount = decimal.Parse(row.GetFieldValue("total") ?? "0", CultureInfo.InvariantCulture);
            // The record's RecID becomes the sale transaction id, and the currency is always EUR.
            var request = JsonSerializer.Serialize(new { SaleToPOIRequest = new { PaymentRequest = new { SaleData = new { SaleTransactionID = row.RecID }, PaymentTransaction = new { AmountsReq = new { Currency = "EUR", RequestedAmount = amount } } } } });
            // Uri.Port gives the scheme's default port when the address names none. The user and
            // password are both fixed, and the request is the UTF-8 JSON in Base64.
            return $"REQUEST|{row.RecID}|{terminal.Host}|{terminal.Port}|nexo|nexo|{Convert.ToBase64String(Encoding.UTF8.GetBytes(request))}";
        }

        /// <summary>
        /// Arithmetic over numbers and field values: + - * / and parentheses.
        /// </summary>
        class Formula
        {
            readonly List<string> tokens;
            readonly Record record;
            /// <summary>
            /// A cursor shared by Value, Term and Factor, so one Formula object serves a single
            /// evaluation.
            /// </summary>
            int position;

            public Formula(string text, Record record)
            {
                // Only names, numbers and the operators become tokens; spaces and any other
                // characters are dropped.
                tokens = Regex.Matches(text, "[A-Za-z_][A-Za-z0-9_]*|[0-9]+(\\.[0-9]+)?|[-+*/()]").Select(m => m.Value).ToList();
                this.record = record;
            }

            /// <summary>
            /// Adds and subtracts terms from left to right, so "10-2-3" gives 5. It stops at the
            /// first other token, such as a ")" that Factor then skips.
            /// </summary>
            public decimal Value()
            {
                var value = Term();
                while (position < tokens.Count && (tokens[position] == "+" || tokens[position] == "-"))
                {
                    value = tokens[position++] == "+" ? value + Term() : value - Term();
                }
                return value;
            }

            /// <summary>
            /// Runs before + and -, so "2+3*4" gives 14.
            /// </summary>
            decimal Term()
            {
                var value = Factor();
                while (position < tokens.Count && (tokens[position] == "*" || tokens[position] == "/"))
                {
                    if (tokens[position++] == "*")
                    {
                        value *= Factor();
                    }
                    else
                    {
                        var divisor = Factor();
                        // Division by zero gives 0, so "total/qty" with qty at 0 is 0.
                        value = divisor == 0 ? 0 : value / divisor;
                    }
                }
                return value;
            }

            decimal Factor()
            {
                // Running out of tokens, as in "2+", makes the list index throw.
                var token = tokens[position++];
                if (token == "(")
                {
                    var value = Value();
                    // Skips the closing parenthesis without checking what the token is.
                    position++;
                    return value;
                }
                if (token == "-")
                {
                    // Unary minus applies to the next factor, as in "-(a+1)".
                    return -Factor();
                }
                // A name is replaced by that field's value. A missing or non-numeric value counts
                // as 0, and NumberStyles.Any lets "1,234.5" read as 1234.5.
                var text = char.IsDigit(token[0]) ? token : record.GetFieldValue(token);
                return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : 0;
            }
        }
    }
}
