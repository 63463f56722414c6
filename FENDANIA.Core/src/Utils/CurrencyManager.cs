/*
 * Keeps the current record of every dataset of a loaded data module, the record the views of the
 * dataset show and edit, and tells the views when it changes.
 */
using System;
using System.Collections.Generic;
using FENDANIA.DataModel;

namespace FENDANIA.Utils
{
    public class CurrencyManager
    {
        public class CurrencyManagerEventArgs : EventArgs
        {
            public string DSPFID { get; set; }
        }

        readonly Dictionary<string, Record> currentRecords = new Dictionary<string, Record>();
        DataModule dataModule;
        string mainDSPFID;

        public event EventHandler<CurrencyManagerEventArgs> OnCurrentRecordChanged;

        /// <summary>
        /// The dataset the form is about: the one named on load, else the first.
        /// </summary>
        public Dataset MainDataset => dataModule?.Datasets.Find(d => d.DSPFID == mainDSPFID) ?? (dataModule?.Datasets.Count > 0 ? dataModule.Datasets[0] : null);

        /// <summary>
        /// Starts on a (re)loaded data module. A dataset keeps its current record when a record with
        /// the same id is still there, else the first record becomes current.
        /// </summary>
        public void LoadDataModule(DataModule dataModule, string mainDSPFID = null)
        {
            this.dataModule = dataModule;
            this.mainDSPFID = mainDSPFID;
            foreach (var dataset in dataModule?.Datasets ?? new List<Dataset>())
            {
                currentRecords.TryGetValue(dataset.DSPFID ?? string.Empty, out var current);
                var record = current == null ? null : dataset.Records.Find(r => ReferenceEquals(r, current) || (!string.IsNullOrEmpty(r.RecID) && r.RecID == current.RecID));
                SetCurrentRecord(dataset.DSPFID, record ?? (dataset.Records.Count > 0 ? dataset.Records[0] : null));
            }
        }

        public Dataset GetCurrentDataset(string DSPFID) => dataModule?.Datasets.Find(d => d.DSPFID == DSPFID);

        public Record GetCurrentRecord(string DSPFID) =>
            DSPFID != null && currentRecords.TryGetValue(DSPFID, out var record) ? record : null;

        public Record GetCurrentRecordOrFirst(string DSPFID)
        {
            var records = GetCurrentDataset(DSPFID)?.Records;
            return GetCurrentRecord(DSPFID) ?? (records?.Count > 0 ? records[0] : null);
        }

        public void SetCurrentRecord(string DSPFID, Record record)
        {
            currentRecords[DSPFID ?? string.Empty] = record;
            OnCurrentRecordChanged?.Invoke(this, new CurrencyManagerEventArgs { DSPFID = DSPFID });
        }

        /// <summary>
        /// After the records changed in place: a current record that is gone moves to the first
        /// record, and every dataset's views are told to refresh.
        /// </summary>
        public void RefreshCurrentRecords()
        {
            foreach (var dataset in dataModule?.Datasets ?? new List<Dataset>())
            {
                var current = GetCurrentRecord(dataset.DSPFID);
                if (current == null || !dataset.Records.Contains(current))
                {
                    current = dataset.Records.Count > 0 ? dataset.Records[0] : null;
                }
                SetCurrentRecord(dataset.DSPFID, current);
            }
        }

        /// <summary>
        /// Makes current the record of the dataset that matches the first record the source data
        /// module holds for it.
        /// </summary>
        public void SetCurrentRecordToFirstFromDataModule(string DSPFID, DataModule source)
        {
            var first = source?.Datasets.Find(d => d.DSPFID == DSPFID)?.Records.Find(r => true);
            var dataset = GetCurrentDataset(DSPFID);
            if (first == null || dataset == null)
            {
                return;
            }
            SetCurrentRecord(DSPFID, dataset.Records.Find(r => ReferenceEquals(r, first) || r.RecID == first.RecID) ?? GetCurrentRecord(DSPFID));
        }

        public void MoveNext(string DSPFID) => Move(DSPFID, 1);

        public void MovePrevious(string DSPFID) => Move(DSPFID, -1);

        public bool IsFirstRecord(string DSPFID) => IndexOfCurrent(DSPFID) <= 0;

        public bool IsLastRecord(string DSPFID)
        {
            var records = GetCurrentDataset(DSPFID)?.Records;
            return records == null || IndexOfCurrent(DSPFID) >= records.Count - 1;
        }

        int IndexOfCurrent(string DSPFID) => GetCurrentDataset(DSPFID)?.Records.IndexOf(GetCurrentRecordOrFirst(DSPFID)) ?? -1;

        void Move(string DSPFID, int step)
        {
            var records = GetCurrentDataset(DSPFID)?.Records;
            int index = IndexOfCurrent(DSPFID) + step;
            if (records != null && index >= 0 && index < records.Count)
            {
                SetCurrentRecord(DSPFID, records[index]);
            }
        }
    }
}
