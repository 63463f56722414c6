/*
 * Operations on whole forms: XML serialization and deep copies, the reduced copies that are sent
 * to the server (one record for a function call, the changed records for a save), merging a
 * server reply into the form on screen and accepting the changes after a save.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using FENDANIA.Utils;

namespace FENDANIA.DataModel
{
    public static class FormHelper
    {
        static readonly XmlSerializer formSerializer = new XmlSerializer(typeof(Form));
        static readonly XmlSerializer recordSerializer = new XmlSerializer(typeof(Record));

        public static string Serialize(Form form)
        {
            using (var writer = new StringWriter())
            {
                formSerializer.Serialize(writer, form);
                return writer.ToString();
            }
        }

        public static Form Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (Form)formSerializer.Deserialize(reader);
            }
        }

        public static Form Clone(Form form) => form == null ? null : Deserialize(Serialize(form));

        static Record CloneRecord(Record record)
        {
            using (var writer = new StringWriter())
            {
                recordSerializer.Serialize(writer, record);
                return (Record)recordSerializer.Deserialize(new StringReader(writer.ToString()));
            }
        }

        /// <summary>
        /// The form's identity with an empty data module and no definition.
        /// </summary>
        static Form CloneHead(Form form) => new Form
        {
            PFID = form.PFID,
            PFPFID = form.PFPFID,
            TimeStamp = form.TimeStamp,
            Caption = form.Caption,
            Functions = null,
            DataModule = new DataModule(),
        };

        /// <summary>
        /// The dataset's identity and filter without its header, holding copies of the records.
        /// </summary>
        static Dataset CloneDataOnly(Dataset dataset, IEnumerable<Record> records) => new Dataset
        {
            DSID = dataset.DSID,
            DSPFID = dataset.DSPFID,
            MasterDSPFID = dataset.MasterDSPFID,
            MasterIDParent = dataset.MasterIDParent,
            InnerDSDSID = dataset.InnerDSDSID,
            OuterDSDSID = dataset.OuterDSDSID,
            Filter = dataset.Filter,
            RecordCount = dataset.RecordCount,
            Records = new List<Record>(System.Linq.Enumerable.Select(records, CloneRecord)),
        };

        /// <summary>
        /// A data-only copy holding the dataset DSPFID with just the given record (none when null).
        /// </summary>
        public static Form CloneDataModuleOnlyWithRecord(Form form, string DSPFID, Record record)
        {
            var result = CloneHead(form);
            var dataset = form.DataModule?.Datasets.Find(d => d.DSPFID == DSPFID);
            if (dataset != null)
            {
                result.DataModule.Datasets.Add(CloneDataOnly(dataset, record == null ? new Record[0] : new[] { record }));
            }
            return result;
        }

        /// <summary>
        /// A data-only copy of every dataset holding only the records that carry a change.
        /// </summary>
        public static Form CloneDataModuleForSave(Form form, bool silent)
        {
            var result = CloneHead(form);
            result.DataModule.Silent = silent;
            if (form.DataModule != null)
            {
                foreach (var dataset in form.DataModule.Datasets)
                {
                    result.DataModule.Datasets.Add(CloneDataOnly(dataset, dataset.Records.FindAll(r => r.Event != Record.RecordEventEnum.None)));
                }
            }
            return result;
        }

        /// <summary>
        /// Brings the source's datasets into the target. Without mergeRecords each dataset's records
        /// are replaced by the source's (a reload). With mergeRecords the source records update the
        /// target records with the same RecID, or else the records inserted on the client in their
        /// order, and the rest are added (a server reply to posted records); a change the server
        /// marks on a record stays to be saved. Returns whether
        /// anything in the target changed.
        /// </summary>
        public static bool MergeDataModules(DataModule target, DataModule source, bool mergeRecords = false)
        {
            if (target == null || source == null)
            {
                return false;
            }
            bool changed = false;
            foreach (var sourceDataset in source.Datasets)
            {
                var targetDataset = target.Datasets.Find(d => d.DSPFID == sourceDataset.DSPFID);
                if (targetDataset == null)
                {
                    target.Datasets.Add(sourceDataset);
                    changed = true;
                    continue;
                }
                if (sourceDataset.Header != null)
                {
                    targetDataset.Header = sourceDataset.Header;
                }
                targetDataset.MasterIDParent = sourceDataset.MasterIDParent ?? targetDataset.MasterIDParent;
                if (mergeRecords)
                {
                    changed |= MergeRecords(targetDataset, sourceDataset);
                    targetDataset.RecordCount = System.Math.Max(targetDataset.RecordCount, targetDataset.Records.Count);
                }
                else
                {
                    changed |= targetDataset.Records.Count != sourceDataset.Records.Count
                        || targetDataset.Records.Exists(r => !SameValues(r, sourceDataset.Records[targetDataset.Records.IndexOf(r)]));
                    targetDataset.Records = sourceDataset.Records;
                    targetDataset.RecordCount = sourceDataset.RecordCount;
                }
            }
            return changed;
        }

        static bool MergeRecords(Dataset target, Dataset source)
        {
            bool changed = false;
            var inserted = target.Records.FindAll(r => r.Event == Record.RecordEventEnum.Insert);
            foreach (var sourceRecord in source.Records)
            {
                var record = string.IsNullOrEmpty(sourceRecord.RecID) ? null : target.Records.Find(r => r.RecID == sourceRecord.RecID);
                if (record == null && inserted.Count > 0)
                {
                    record = inserted[0];
                    inserted.RemoveAt(0);
                }
                if (record == null)
                {
                    target.Records.Add(sourceRecord);
                    changed = true;
                    continue;
                }
                changed |= !SameValues(record, sourceRecord) || record.RecID != sourceRecord.RecID;
                record.RecID = sourceRecord.RecID;
                record.RecNo = sourceRecord.RecNo;
                record.MasterIDParent = sourceRecord.MasterIDParent;
                record.Update = sourceRecord.Update;
                record.Delete = sourceRecord.Delete;
                if (record.Event == Record.RecordEventEnum.None)
                {
                    record.Event = sourceRecord.Event;
                }
                foreach (var value in sourceRecord.FieldValues)
                {
                    record.FieldValues.RemoveAll(v => v.Name == value.Name);
                    record.FieldValues.Add(value);
                }
            }
            return changed;
        }

        static bool SameValues(Record a, Record b) =>
            b.FieldValues.TrueForAll(v => a.GetFieldValue(v.Name) == v.Value) && a.FieldValues.TrueForAll(v => b.GetFieldValue(v.Name) == v.Value);

        /// <summary>
        /// Accepts the changes after a save: deleted records go, the others carry no change.
        /// </summary>
        public static void CommitDataModule(DataModule dataModule)
        {
            if (dataModule == null)
            {
                return;
            }
            foreach (var dataset in dataModule.Datasets)
            {
                int removed = dataset.Records.RemoveAll(r => r.Event == Record.RecordEventEnum.Delete && !string.IsNullOrEmpty(r.RecID));
                dataset.Records.RemoveAll(r => r.Event == Record.RecordEventEnum.Delete);
                dataset.Records.ForEach(r => r.Event = Record.RecordEventEnum.None);
                dataset.RecordCount = System.Math.Max(dataset.RecordCount - removed, dataset.Records.Count);
            }
        }

        /// <summary>
        /// Adds a new record with an empty value for every field to the dataset. A detail record
        /// is linked to the current record of its master dataset.
        /// </summary>
        public static Record InsertRecord(CurrencyManager currencyManager, Dataset dataset)
        {
            var record = new Record
            {
                RecNo = -1,
                Event = Record.RecordEventEnum.Insert,
                Update = 1,
                Delete = 1,
                MasterIDParent = string.IsNullOrEmpty(dataset.MasterDSPFID) ? dataset.MasterIDParent : currencyManager?.GetCurrentRecord(dataset.MasterDSPFID)?.RecID ?? dataset.MasterIDParent,
            };
            dataset.Header?.FieldDefs.ForEach(fd => record.FieldValues.Add(new FieldValue { Name = fd.Name }));
            dataset.Records.Add(record);
            return record;
        }

        public static bool IsChanged(Form form) =>
            form?.DataModule?.Datasets.Exists(d => d.Records.Exists(r => r.Event != Record.RecordEventEnum.None)) ?? false;

        /// <summary>
        /// A copy of the form for editing one new row of the dataset inline: the dataset holds only
        /// that row, the other datasets only their current record.
        /// </summary>
        public static Form CloneFormOnlyForInlineInsert(Form form, CurrencyManager currencyManager, string DSPFID)
        {
            var result = CloneWithCurrentRecords(form, currencyManager, DSPFID, null);
            var dataset = result.DataModule.Datasets.Find(d => d.DSPFID == DSPFID);
            InsertRecord(currencyManager, dataset);
            return result;
        }

        /// <summary>
        /// A copy of the form for editing the record inline: its dataset holds only that record, the
        /// other datasets only their current record.
        /// </summary>
        public static Form CloneFormOnlyForInlineEdit(Form form, CurrencyManager currencyManager, string DSPFID, Record record) =>
            CloneWithCurrentRecords(form, currencyManager, DSPFID, record);

        static Form CloneWithCurrentRecords(Form form, CurrencyManager currencyManager, string DSPFID, Record record)
        {
            var result = Clone(form);
            for (int i = 0; i < result.DataModule.Datasets.Count; i++)
            {
                var original = form.DataModule.Datasets[i];
                var keep = original.DSPFID == DSPFID ? record : currencyManager.GetCurrentRecord(original.DSPFID);
                int index = keep == null ? -1 : original.Records.IndexOf(keep);
                var records = result.DataModule.Datasets[i].Records;
                result.DataModule.Datasets[i].Records = index < 0 ? new List<Record>() : new List<Record> { records[index] };
            }
            return result;
        }

        /// <summary>
        /// A copy of the form, with its unsaved changes, to keep on the device until it is uploaded.
        /// </summary>
        public static Form CloneForOfflineSave(CurrencyManager currencyManager, Form form) => Clone(form);
    }
}
