using System.Xml.Serialization;

namespace FENDANIA.DataModel
{
    /// <summary>
    /// A form function: opens a linked form (Webbrowser), runs a server macro (Macro) or a special
    /// client action (Special, by SpecFunctionType). DSPFID names the dataset whose current record
    /// it works on.
    /// </summary>
    public class Function
    {
        public enum FunctionTypeEnum
        {
            Webbrowser = 0,
            Macro = 1,
            Special = 2,
        }

        public enum SpecFunctionTypeEnum
        {
            Back1 = 0,
            Back2 = 1,
            BackAndInsert = 2,
        }

        [XmlAttribute]
        public string PFPFID { get; set; }

        [XmlAttribute]
        public string DSPFID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public int FunctionType { get; set; }

        [XmlAttribute]
        public int SpecFunctionType { get; set; }

        /// <summary>1 saves the edited data before a macro runs.</summary>
        [XmlAttribute]
        public int SaveDS { get; set; }

        [XmlAttribute]
        public int Hidden { get; set; }

        /// <summary>Condition on the record: "Field=Value" or "Field!=Value"; empty is always true.</summary>
        [XmlAttribute]
        public string EnableExpr { get; set; }

        [XmlAttribute]
        public string VisibleExpr { get; set; }

        [XmlAttribute]
        public string FunctionColorHex { get; set; }

        /// <summary>Base64 image.</summary>
        [XmlAttribute]
        public string Icon { get; set; }

        public bool IsAvailable() => Hidden == 0;

        public bool IsFunctionEnabledForRecord(Record record) => Evaluate(EnableExpr, record);

        public bool IsFunctionVisibleForRecord(Record record) => Evaluate(VisibleExpr, record);

        /// <summary>
        /// The master id a linked form is opened with: the id of the record.
        /// </summary>
        public string GetRecordMasterId(Record record) => record?.RecID;

        static bool Evaluate(string expression, Record record)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return true;
            }
            if (record == null)
            {
                return false;
            }
            bool negate = expression.Contains("!=");
            var parts = expression.Split(new[] { negate ? "!=" : "=" }, 2, System.StringSplitOptions.None);
            var value = record.GetFieldValue(parts[0].Trim()) ?? string.Empty;
            bool equal = parts.Length == 1 ? value == "1" : value == parts[1].Trim();
            return equal != negate;
        }
    }
}
