using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// Checks parsed tool arguments against the tool's declared parameters before running them. A model that drops a required argument or invents one gets that message back from the loop, not a wrong call.
    /// </summary>
    public static class ToolArgs
    {
        /// <summary>
        /// Null when the arguments match the declared parameters, otherwise the message to return to the model.
        /// </summary>
        public static string Validate(string toolName, string rawArguments, object parameters)
        {
            var schema = parameters as IDictionary<string, object>;
            var properties = schema != null && schema.TryGetValue("properties", out object propertiesNode)
                ? (propertiesNode as IDictionary<string, object>)?.Keys.ToList() ?? new List<string>()
                : new List<string>();
            var required = schema != null && schema.TryGetValue("required", out object requiredNode) && requiredNode is System.Collections.IEnumerable requiredList && !(requiredNode is string)
                ? requiredList.Cast<object>().Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToList()
                : new List<string>();
            string valid = properties.Count == 0 ? "none" : string.Join(", ", properties);

            var keys = new List<string>();
            if (!string.IsNullOrWhiteSpace(rawArguments))
            {
                try
                {
                    using var doc = JsonDocument.Parse(rawArguments);
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return $"Arguments of {toolName} must be a JSON object with these keys: {valid}. Nothing was done.";
                    keys.AddRange(doc.RootElement.EnumerateObject().Select(x => x.Name));
                }
                catch (JsonException ex)
                {
                    return $"Arguments of {toolName} are not valid JSON ({ex.Message}). Send a JSON object with these keys: {valid}. Nothing was done.";
                }
            }

            var unknown = keys.Where(k => !properties.Contains(k)).ToList();
            if (unknown.Count > 0)
                return $"Unknown argument(s) for {toolName}: {string.Join(", ", unknown.Select(k => $"\"{k}\""))}. Valid arguments: {valid}. Nothing was done; call {toolName} again with the correct argument names.";

            var missing = required.Where(k => !keys.Contains(k)).ToList();
            if (missing.Count > 0)
                return $"Missing required argument(s) for {toolName}: {string.Join(", ", missing)}. Valid arguments: {valid}. Nothing was done.";
            return null;
        }

        /// <summary>
        /// Reads an object argument as field name to string value pairs: an object whose values become strings (numbers and booleans in their JSON text, null as empty) or its JSON text,
        /// so "values":{"name":123} and "\"values\":\"{\\\"name\\\":123}\"" both work. An absent or null argument is an empty set,
        /// like a present empty string. False when the string is not valid JSON or not an object.
        /// </summary>
        public static bool TryReadFields(IReadOnlyDictionary<string, JsonElement> args, string key, out Dictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>();
            if (!args.TryGetValue(key, out var element) || element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
                return true;
            if (element.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(element.GetString()))
                return true;
            JsonDocument parsed = null;
            try
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    try { parsed = JsonDocument.Parse(element.GetString() ?? string.Empty); }
                    catch (JsonException) { return false; }
                    element = parsed.RootElement;
                }
                if (element.ValueKind != JsonValueKind.Object) return false;
                foreach (var field in element.EnumerateObject())
                {
                    if (string.IsNullOrEmpty(field.Name)) continue;
                    fields[field.Name] = field.Value.ValueKind == JsonValueKind.String
                        ? (field.Value.GetString() ?? string.Empty)
                        : field.Value.ValueKind == JsonValueKind.Number ? field.Value.GetRawText()
                        : field.Value.ValueKind == JsonValueKind.True ? "true"
                        : field.Value.ValueKind == JsonValueKind.False ? "false"
                        : field.Value.ValueKind == JsonValueKind.Null ? string.Empty
                        : field.Value.GetRawText();
                }
                return true;
            }
            finally { parsed?.Dispose(); }
        }
    }
}
