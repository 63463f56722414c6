/*
 * The AI assistant's view of QI: the areas (forms) it may search and write, read from the QI
 * server's "AI areas" form. Each record of that form's first dataset is one area; its
 * InsertFields and UpdateFields hold JSON arrays describing the fields a write may set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using FENDANIA.DataModel;

namespace FENDANIA.Services
{
    /// <summary>
    /// What the AI assistant may do in QI: the areas (forms) it can search and write.
    /// </summary>
    public class QiAiConfig
    {
        public List<QiArea> Areas { get; set; } = new List<QiArea>();

        /// <summary>
        /// The area with this name (case and surrounding spaces ignored), or null.
        /// </summary>
        public QiArea FindArea(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            return Areas.FirstOrDefault(a => string.Equals(a.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the areas from the records of the form's first dataset. A value is found by field
        /// name ("Name", "Description", "FunctionId", "ViewFunctionId", "CanInsert", "CanUpdate",
        /// "CanDelete", "InsertFields", "UpdateFields"), or by field label when the header names
        /// the fields otherwise. Records without a Name or FunctionId are skipped; a malformed
        /// field list gives the area no fields.
        /// </summary>
        public static QiAiConfig FromForm(Form form)
        {
            var config = new QiAiConfig();
            var dataset = form?.DataModule?.Datasets?.FirstOrDefault();
            if (dataset?.Records == null)
            {
                return config;
            }
            foreach (var record in dataset.Records)
            {
                string Value(string field) => AreaValue(dataset, record, field);
                var area = new QiArea
                {
                    Name = Value("Name")?.Trim(),
                    Description = Value("Description"),
                    FunctionId = Value("FunctionId")?.Trim(),
                    ViewFunctionId = Value("ViewFunctionId")?.Trim(),
                    CanInsert = IsTrue(Value("CanInsert")),
                    CanUpdate = IsTrue(Value("CanUpdate")),
                    CanDelete = IsTrue(Value("CanDelete")),
                    InsertDef = QiOperationDef.Parse(Value("InsertFields")),
                    UpdateDef = QiOperationDef.Parse(Value("UpdateFields")),
                };
                if (string.IsNullOrEmpty(area.Name) || string.IsNullOrEmpty(area.FunctionId))
                {
                    continue;
                }
                // Callers fall back with "ViewFunctionId ?? FunctionId", so an empty id must be null.
                if (string.IsNullOrEmpty(area.ViewFunctionId))
                {
                    area.ViewFunctionId = null;
                }
                config.Areas.Add(area);
            }
            return config;
        }

        private static string AreaValue(Dataset dataset, Record record, string field)
        {
            var value = record.FieldValues.Find(fv => fv.Name == field);
            if (value == null && dataset.Header?.FieldDefs != null)
            {
                var fieldDef = dataset.Header.FieldDefs.Find(fd => string.Equals(fd.Label, field, StringComparison.OrdinalIgnoreCase));
                value = fieldDef == null ? null : record.FieldValues.Find(fv => fv.Name == fieldDef.Name);
            }
            return value?.Value;
        }

        /// <summary>
        /// "1", "-1" and "true" are true; anything else, empty included, is false.
        /// </summary>
        internal static bool IsTrue(string value)
        {
            value = value?.Trim();
            return value == "1" || value == "-1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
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

        /// <summary>
        /// The field with this label (case and surrounding spaces ignored), or null.
        /// </summary>
        public QiOperationField FindField(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return null;
            }
            return Fields.FirstOrDefault(f => string.Equals(f.Label?.Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a JSON array of {"Label","Required","Description","Values","Format"} objects
        /// (property names in any case). Required may be true/false, 1/0 or "1"/"0"; Values may be a
        /// string or an array of strings. Empty or malformed text gives no fields.
        /// </summary>
        public static QiOperationDef Parse(string json)
        {
            var def = new QiOperationDef();
            if (string.IsNullOrWhiteSpace(json))
            {
                return def;
            }
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    {
                        CorePCL.Log.WriteLine("[QiAiConfig] Field list is not a JSON array: " + json);
                        return def;
                    }
                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }
                        var field = new QiOperationField
                        {
                            Label = Text(item, "Label")?.Trim(),
                            Required = QiAiConfig.IsTrue(Text(item, "Required")),
                            Description = Text(item, "Description"),
                            Values = Text(item, "Values"),
                            Format = Text(item, "Format"),
                        };
                        if (!string.IsNullOrEmpty(field.Label))
                        {
                            def.Fields.Add(field);
                        }
                    }
                }
            }
            catch (JsonException ex)
            {
                CorePCL.Log.WriteLine("[QiAiConfig] Field list is not valid JSON (" + ex.Message + "): " + json);
                def.Fields.Clear();
            }
            return def;
        }

        /// <summary>
        /// A property as text: strings as they are, arrays joined by ", ", other values as their
        /// JSON text; null when absent or null.
        /// </summary>
        private static string Text(JsonElement item, string name)
        {
            foreach (var property in item.EnumerateObject())
            {
                if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                switch (property.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        return property.Value.GetString();
                    case JsonValueKind.Null:
                    case JsonValueKind.Undefined:
                        return null;
                    case JsonValueKind.True:
                        return "true";
                    case JsonValueKind.False:
                        return "false";
                    case JsonValueKind.Array:
                        return string.Join(", ", property.Value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()));
                    default:
                        return property.Value.GetRawText();
                }
            }
            return null;
        }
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
