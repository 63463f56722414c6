using System.Collections.Generic;
using System.Xml.Serialization;

namespace FENDANIA.DataModel
{
    public class DataModule
    {
        /// <summary>Set by the server when the posted data no longer matches and must be reloaded.</summary>
        [XmlAttribute]
        public bool InvalidData { get; set; }

        /// <summary>Asks the server to save without confirmations or messages.</summary>
        [XmlAttribute]
        public bool Silent { get; set; }

        [XmlElement("Dataset")]
        public List<Dataset> Datasets { get; set; } = new List<Dataset>();
    }

    public class Dataset
    {
        [XmlAttribute]
        public string DSID { get; set; }

        [XmlAttribute]
        public string DSPFID { get; set; }

        [XmlAttribute]
        public string MasterDSPFID { get; set; }

        [XmlAttribute]
        public string MasterIDParent { get; set; }

        [XmlAttribute]
        public string InnerDSDSID { get; set; }

        [XmlAttribute]
        public string OuterDSDSID { get; set; }

        /// <summary>Search condition the server applies, e.g. "field" = 'value'.</summary>
        [XmlAttribute]
        public string Filter { get; set; }

        /// <summary>Number of records on the server; Records may hold only part of them.</summary>
        [XmlAttribute]
        public int RecordCount { get; set; }

        /// <summary>Null in data sent back to the server.</summary>
        [XmlElement]
        public Header Header { get; set; }

        [XmlElement("Record")]
        public List<Record> Records { get; set; } = new List<Record>();
    }

    /// <summary>
    /// Field definitions and rights of a dataset.
    /// </summary>
    public class Header
    {
        /// <summary>0 opens the form without reading records (with Insert 1: insert on open); 2 with Update 1 opens in edit mode.</summary>
        [XmlAttribute]
        public int Read { get; set; }

        [XmlAttribute]
        public int Insert { get; set; }

        [XmlAttribute]
        public int Update { get; set; }

        [XmlAttribute]
        public int Delete { get; set; }

        [XmlAttribute]
        public int ReadOnly { get; set; }

        /// <summary>1 (SaveMode.In_Memory): the rows are edited in the list and saved with the form.</summary>
        [XmlAttribute]
        public int SaveMode { get; set; }

        /// <summary>1 asks the server (ProcessData) to prepare an inserted record.</summary>
        [XmlAttribute]
        public int InsertMode { get; set; }

        [XmlElement("FieldDef")]
        public List<FieldDef> FieldDefs { get; set; } = new List<FieldDef>();

        [XmlElement("Filter")]
        public List<Filter> Filters { get; set; } = new List<Filter>();
    }

    /// <summary>
    /// A named server-side filter that can be activated on the dataset.
    /// </summary>
    public class Filter
    {
        [XmlAttribute]
        public string ID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }
    }

    public class FieldDef
    {
        /// <summary>Field type codes (see FieldType, FieldDefType).</summary>
        public static class DataTypeEnum
        {
            public const int Logical = 0;
            public const int Enumerator = 1;
            public const int Set = 2;
            public const int Blob = 3;
            public const int Memo = 4;
            public const int Char = 5;
            public const int Varchar = 6;
            public const int Expression = 7;
            public const int Integer = 8;
            public const int Number = 9;
            public const int DateTime = 10;
            public const int Date = 11;
            public const int Time = 12;
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Label { get; set; }

        [XmlAttribute]
        public int Type { get; set; }

        [XmlAttribute]
        public int Hidden { get; set; }

        [XmlAttribute]
        public int Required { get; set; }

        [XmlAttribute]
        public int ReadOnly { get; set; }

        /// <summary>1: the value is chosen from a lookup list.</summary>
        [XmlAttribute]
        public int SelectFunction { get; set; }

        /// <summary>Comma list of the stored values of an enum, or of the bit numbers of a set.</summary>
        [XmlAttribute]
        public string Values { get; set; }

        /// <summary>Comma list of the captions, aligned with Values.</summary>
        [XmlAttribute]
        public string DisplayValues { get; set; }

        /// <summary>.NET number format of a float field.</summary>
        [XmlAttribute]
        public string Format { get; set; }

        public string GetFormatString() => string.IsNullOrEmpty(Format) ? "N2" : Format;

        /// <summary>
        /// The label, with the captions a search can match for enum and set fields.
        /// </summary>
        public string GetSearchHint()
        {
            if ((Type == DataTypeEnum.Enumerator || Type == DataTypeEnum.Set) && !string.IsNullOrEmpty(DisplayValues))
            {
                return string.Format("{0} ({1})", Label, DisplayValues.Replace(",", ", "));
            }
            return Label;
        }
    }

    public class Record
    {
        /// <summary>What the record carries to the server on save.</summary>
        public enum RecordEventEnum
        {
            None = 0,
            Insert = 1,
            Update = 2,
            Delete = 3,
        }

        /// <summary>Server row number; -1 for a record inserted on the client.</summary>
        [XmlAttribute]
        public int RecNo { get; set; }

        [XmlAttribute]
        public string RecID { get; set; }

        [XmlAttribute]
        public string MasterIDParent { get; set; }

        [XmlAttribute]
        public RecordEventEnum Event { get; set; }

        /// <summary>1 when the record may be edited.</summary>
        [XmlAttribute]
        public int Update { get; set; }

        /// <summary>1 when the record may be deleted.</summary>
        [XmlAttribute]
        public int Delete { get; set; }

        [XmlElement("FieldValue")]
        public List<FieldValue> FieldValues { get; set; } = new List<FieldValue>();

        public string GetFieldValue(string field) => FieldValues.Find(fv => fv.Name == field)?.Value;

        /// <summary>
        /// Sets the value and marks a stored record as updated. Returns false when the value was
        /// already the same.
        /// </summary>
        public bool SetFieldValue(FieldDef fieldDef, string value)
        {
            var fieldValue = FieldValues.Find(fv => fv.Name == fieldDef.Name);
            if (fieldValue == null)
            {
                fieldValue = new FieldValue { Name = fieldDef.Name };
                FieldValues.Add(fieldValue);
            }
            else if (fieldValue.Value == value)
            {
                return false;
            }
            fieldValue.Value = value;
            if (Event == RecordEventEnum.None)
            {
                Event = RecordEventEnum.Update;
            }
            return true;
        }

        public bool? IsFieldValueVisible(string field) => FieldValues.Find(fv => fv.Name == field) is FieldValue fv && fv.VisibleSpecified ? fv.Visible : (bool?)null;

        public bool? IsFieldValueRequired(string field) => FieldValues.Find(fv => fv.Name == field) is FieldValue fv && fv.RequiredSpecified ? fv.Required : (bool?)null;

        public bool? IsFieldReadOnly(string field) => FieldValues.Find(fv => fv.Name == field) is FieldValue fv && fv.ReadOnlySpecified ? fv.ReadOnly : (bool?)null;
    }

    /// <summary>
    /// A value of a record; the optional flags override the field definition for this record.
    /// </summary>
    public class FieldValue
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }

        [XmlAttribute]
        public bool Visible { get; set; }

        [XmlIgnore]
        public bool VisibleSpecified { get; set; }

        [XmlAttribute]
        public bool Required { get; set; }

        [XmlIgnore]
        public bool RequiredSpecified { get; set; }

        [XmlAttribute]
        public bool ReadOnly { get; set; }

        [XmlIgnore]
        public bool ReadOnlySpecified { get; set; }
    }
}
