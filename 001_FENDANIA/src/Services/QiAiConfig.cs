using System.Collections.Generic;

namespace FENDANIA.Services
{
    /// <summary>
    /// What the AI assistant may do in QI: the areas (forms) it can search and write.
    /// </summary>
    public class QiAiConfig
    {
        public List<QiArea> Areas { get; set; } = new List<QiArea>();
    }

    public class QiArea
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string FunctionId { get; set; }
        public string ViewFunctionId { get; set; }
        public bool CanInsert { get; set; }
        public bool CanUpdate { get; set; }
        public bool CanDelete { get; set; }
        public QiOperationDef InsertDef { get; set; }
        public QiOperationDef UpdateDef { get; set; }
    }

    public class QiOperationDef
    {
        public List<QiOperationField> Fields { get; set; } = new List<QiOperationField>();
    }

    public class QiOperationField
    {
        public string Label { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
        public string Values { get; set; }
        public string Format { get; set; }
    }

    public enum WriteOperation
    {
        Insert,
        Update,
        Delete,
    }
}
