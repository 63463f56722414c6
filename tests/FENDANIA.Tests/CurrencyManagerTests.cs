/*
 * Checks CurrencyManager's per-dataset record cursor: loading a data module, stepping forward and
 * back with a stop at each end, and keeping or losing the current record across reloads and
 * refreshes.
 */
using System.Collections.Generic;
using FENDANIA.DataModel;
using FENDANIA.Utils;
using Xunit;
using Record = FENDANIA.DataModel.Record;

namespace FENDANIA.Tests
{
    public class CurrencyManagerTests
    {
        /// <summary>
        /// An unrelated dataset comes first, so the tests also show that the main dataset is picked
        /// by the id passed to LoadDataModule and not by position.
        /// </summary>
        static DataModule Module(params string[] ids)
        {
            var ds = new Dataset { DSPFID = "d" };
            foreach (var id in ids)
            {
                ds.Records.Add(new Record { RecID = id });
            }
            return new DataModule { Datasets = new List<Dataset> { new Dataset { DSPFID = "other" }, ds } };
        }

        [Fact]
        public void MovesThroughTheRecordsAndTellsTheViews()
        {
            var cm = new CurrencyManager();
            var changed = new List<string>();
            cm.OnCurrentRecordChanged += (s, e) => changed.Add(e.DSPFID);
            cm.LoadDataModule(Module("1", "2", "3"), "d");

            Assert.Equal("d", cm.MainDataset.DSPFID);
            Assert.Equal("1", cm.GetCurrentRecord("d").RecID);
            Assert.True(cm.IsFirstRecord("d"));
            Assert.Contains("d", changed);

            cm.MoveNext("d");
            cm.MoveNext("d");
            Assert.Equal("3", cm.GetCurrentRecord("d").RecID);
            Assert.True(cm.IsLastRecord("d"));
            // Moving past the last record leaves the cursor on it.
            cm.MoveNext("d");
            Assert.Equal("3", cm.GetCurrentRecord("d").RecID);

            cm.MovePrevious("d");
            Assert.Equal("2", cm.GetCurrentRecord("d").RecID);
            Assert.False(cm.IsFirstRecord("d") || cm.IsLastRecord("d"));
        }

        [Fact]
        public void ReloadKeepsTheCurrentRecordByIdAndRefreshLeavesADeletedOne()
        {
            var cm = new CurrencyManager();
            cm.LoadDataModule(Module("1", "2"), "d");
            cm.MoveNext("d");

            var reloaded = Module("1", "2");
            cm.LoadDataModule(reloaded, "d");
            // After the reload, the current record is the new object with the same RecID 2, not
            // the old one.
            Assert.Same(reloaded.Datasets[1].Records[1], cm.GetCurrentRecord("d"));

            reloaded.Datasets[1].Records.RemoveAt(1);
            // With record 2 removed, the refresh falls back to record 1.
            cm.RefreshCurrentRecords();
            Assert.Equal("1", cm.GetCurrentRecord("d").RecID);

            cm.SetCurrentRecord("d", null);
            Assert.Null(cm.GetCurrentRecord("d"));
            // A null current record can be set, and the OrFirst variant then yields the first
            // record.
            Assert.Equal("1", cm.GetCurrentRecordOrFirst("d").RecID);
        }
    }
}
