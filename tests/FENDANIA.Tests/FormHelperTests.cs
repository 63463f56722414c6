/*
 * Checks how FormHelper handles a form's data module, using one small form with a single dataset.
 * It covers cloning only changed or chosen records for sending, flagging real edits, committing
 * after a save, merging reloaded data and preparing inline edits. Records are built with Event
 * None and Update 1, so any change the tests see comes from the helper calls.
 */
using System.Collections.Generic;
using FENDANIA.DataModel;
using FENDANIA.Utils;
using Xunit;
using Record = FENDANIA.DataModel.Record;

namespace FENDANIA.Tests
{
    public class FormHelperTests
    {
        static Record Rec(string id, string value, Record.RecordEventEnum e = Record.RecordEventEnum.None) => new Record
        {
            RecID = id,
            Event = e,
            Update = 1,
            FieldValues = new List<FieldValue> { new FieldValue { Name = "name", Value = value } },
        };

        static Form Form(params Record[] records) => new Form
        {
            PFID = "10,1",
            Design = new Design(),
            DataModule = new DataModule
            {
                Datasets = new List<Dataset>
                {
                    new Dataset
                    {
                        DSPFID = "20,1",
                        RecordCount = records.Length,
                        Header = new Header { FieldDefs = new List<FieldDef> { new FieldDef { Name = "name", Label = "Name" } } },
                        Records = new List<Record>(records),
                    },
                },
            },
        };

        [Fact]
        public void CloneForSaveKeepsChangedRecordsOnlyAndNoDefinition()
        {
            var form = Form(Rec("1", "a"), Rec("2", "b"), Rec("3", "c"));
            // Changing record 2 from b to B marks it Update, which makes it the only changed
            // record.
            form.DataModule.Datasets[0].Records[1].SetFieldValue(new FieldDef { Name = "name" }, "B");

            // The clone is round-tripped through XML, so the asserts check what would be sent
            // rather than the objects in memory.
            var xml = FormHelper.Serialize(FormHelper.CloneDataModuleForSave(form, false));
            var sent = FormHelper.Deserialize(xml);

            var ds = Assert.Single(sent.DataModule.Datasets);
            var record = Assert.Single(ds.Records);
            Assert.Equal("2", record.RecID);
            Assert.Equal(Record.RecordEventEnum.Update, record.Event);
            Assert.Equal("B", record.GetFieldValue("name"));
            // The save clone drops the field definitions and the design, so only record data
            // remains.
            Assert.Null(ds.Header);
            Assert.Null(sent.Design);
            // A clone that holds just the unchanged record 1 has nothing to send.
            Assert.False(FormHelper.IsChanged(FormHelper.CloneDataModuleOnlyWithRecord(form, "20,1", form.DataModule.Datasets[0].Records[0])));
        }

        [Fact]
        public void SetFieldValueReportsOnlyRealChanges()
        {
            var record = Rec("1", "a");
            Assert.False(record.SetFieldValue(new FieldDef { Name = "name" }, "a"));
            Assert.Equal(Record.RecordEventEnum.None, record.Event);
            Assert.True(record.SetFieldValue(new FieldDef { Name = "name" }, "b"));
            Assert.Equal(Record.RecordEventEnum.Update, record.Event);
        }

        [Fact]
        public void CommitDropsDeletedRecordsAndClearsTheOthersEvents()
        {
            // Record 1 is marked Delete and record 2 Update before the commit.
            var form = Form(Rec("1", "a", Record.RecordEventEnum.Delete), Rec("2", "b", Record.RecordEventEnum.Update));
            FormHelper.CommitDataModule(form.DataModule);

            var ds = form.DataModule.Datasets[0];
            Assert.Equal(new[] { "2" }, ds.Records.ConvertAll(r => r.RecID));
            Assert.False(FormHelper.IsChanged(form));
            // RecordCount drops from 2 to 1 along with the deleted record.
            Assert.Equal(1, ds.RecordCount);
        }

        [Fact]
        public void MergeOfReloadReplacesRecordsAndKeepsDefinition()
        {
            var form = Form(Rec("1", "a"));
            var data = Form(Rec("1", "a"), Rec("2", "b"));
            // The reload carries no header and a RecordCount of 50 that differs from its two rows;
            // the merge takes the count but keeps the form's own header.
            data.DataModule.Datasets[0].Header = null;
            data.DataModule.Datasets[0].RecordCount = 50;

            Assert.True(FormHelper.MergeDataModules(form.DataModule, data.DataModule));
            Assert.Equal(2, form.DataModule.Datasets[0].Records.Count);
            Assert.Equal(50, form.DataModule.Datasets[0].RecordCount);
            Assert.NotNull(form.DataModule.Datasets[0].Header);
            // Merging an identical copy again reports false because nothing changes.
            Assert.False(FormHelper.MergeDataModules(form.DataModule, FormHelper.Clone(data).DataModule));
        }

        [Fact]
        public void InlineEditCloneHoldsOnlyTheEditedRow()
        {
            var form = Form(Rec("1", "a"), Rec("2", "b"));
            var cm = new CurrencyManager();
            // The currency manager is loaded with the form first, because both inline clone
            // helpers take it as an argument.
            cm.LoadDataModule(form.DataModule, "20,1");

            var edit = FormHelper.CloneFormOnlyForInlineEdit(form, cm, "20,1", form.DataModule.Datasets[0].Records[1]);
            Assert.Equal("2", Assert.Single(edit.DataModule.Datasets[0].Records).RecID);

            var insert = FormHelper.CloneFormOnlyForInlineInsert(form, cm, "20,1");
            var row = Assert.Single(insert.DataModule.Datasets[0].Records);
            Assert.Equal(Record.RecordEventEnum.Insert, row.Event);
            // The insert clone holds one new Insert row while the form still has its two rows, so
            // the clone does not add to the form's records.
            Assert.Equal(2, form.DataModule.Datasets[0].Records.Count);
        }
    }
}
