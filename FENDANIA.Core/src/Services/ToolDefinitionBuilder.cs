using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FENDANIA.Services
{
    /// <summary>
    /// Tool (function-calling) definitions the mobile assistant can invoke on the device:
    ///   - qi_search  : database search
    ///   - send_email : open the native mail composer with prefilled fields
    ///   - send_sms   : open the native SMS composer with prefilled fields
    ///   - make_call  : open the native phone dialer with a prefilled number
    ///   - qi_insert  : create a NEW record (destructive write, gated by a native confirmation dialog)
    ///   - qi_update  : modify an EXISTING record (destructive write, gated by a native confirmation dialog)
    ///   - qi_delete  : destroy a record (destructive write, gated by a native confirmation dialog)
    ///
    /// The insert/update/delete definitions are built dynamically from areas that declare the
    /// corresponding capability.
    /// </summary>
    public static class ToolDefinitionBuilder
    {
        /// <summary>
        /// One structured qi_search tool with enum constraint on area names.
        /// The full list of areas is injected into the area description.
        /// </summary>
        public static ToolDefinition BuildSearchTool(QiAiConfig config)
        {
            // A null config or null area list gives an empty enum and an empty description suffix
            // rather than an exception. Area names go in both "enum" and the description text, so
            // the model sees them either way.
            var areaNames = config?.Areas?.Select(a => a.Name).ToList() ?? new List<string>();

            var joined = string.Join(", ", areaNames);

            return new ToolDefinition
            {
                Name = "qi_search",
                Description = "Search for information in QI system. Use keywords in query, choose appropriate area.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["query"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Search keywords (can be multiple words separated by space)"
                        },
                        ["area"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["enum"] = areaNames,
                            ["description"] = $"Search area: {joined}"
                        }
                    },
                    ["required"] = new[] { "query", "area" }
                }
            };
        }

        /// <summary>
        /// send_email: opens the native email composer with prefilled fields.
        /// Non-destructive - the user still has to press send.
        /// </summary>
        public static ToolDefinition BuildSendEmailTool()
        {
            // The recipients are an array so one composer opens for many people. The description
            // tells the model to use a single call rather than repeated calls.
            return new ToolDefinition
            {
                Name = "send_email",
                Description = "Open the native email composer with a prefilled message. Use when the user asks to send something by email. The user will review and confirm the email before it is sent. IMPORTANT: when sending the SAME email to multiple people, pass ALL recipients in the 'to' array in a SINGLE call instead of calling this tool multiple times.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["to"] = new Dictionary<string, object>
                        {
                            ["type"] = "array",
                            ["items"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["description"] = "Recipient email addresses. Pass multiple addresses here when the same email goes to several people; do NOT call the tool repeatedly for the same message."
                        },
                        ["subject"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Email subject line"
                        },
                        ["body"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Email body text (plain text)"
                        }
                    },
                    ["required"] = new[] { "to", "subject", "body" }
                }
            };
        }

        /// <summary>
        /// send_sms: opens the native SMS composer with prefilled fields.
        /// Non-destructive - the user still has to press send.
        /// </summary>
        public static ToolDefinition BuildSendSmsTool()
        {
            // As with email, "to" is an array, so one composer covers several numbers.
            return new ToolDefinition
            {
                Name = "send_sms",
                Description = "Open the native SMS composer with a prefilled message. Use when the user asks to send something by SMS. The user will review and confirm the SMS before it is sent. IMPORTANT: when sending the SAME SMS to multiple recipients, pass ALL numbers in the 'to' array in a SINGLE call instead of calling this tool multiple times.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["to"] = new Dictionary<string, object>
                        {
                            ["type"] = "array",
                            ["items"] = new Dictionary<string, object> { ["type"] = "string" },
                            ["description"] = "Recipient phone numbers (international format preferred, e.g. +420123456789). Pass multiple numbers here when the same SMS goes to several people; do NOT call the tool repeatedly for the same message."
                        },
                        ["body"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "SMS message text. Keep it short."
                        }
                    },
                    ["required"] = new[] { "to", "body" }
                }
            };
        }

        /// <summary>
        /// make_call: opens the native phone dialer with a prefilled number.
        /// Only the number is set; the user still has to press call.
        /// </summary>
        public static ToolDefinition BuildMakeCallTool()
        {
            // "to" is a single string here, because the dialer takes only one number per call.
            return new ToolDefinition
            {
                Name = "make_call",
                Description = "Open the native phone dialer with a prefilled number. Use when the user asks to call someone. The user still has to press the call button.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["to"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "Phone number to dial (international format preferred, e.g. +420123456789)"
                        }
                    },
                    ["required"] = new[] { "to" }
                }
            };
        }

        /// <summary>
        /// qi_insert: Create a new record in one of the areas that allow inserting.
        /// Returns null when no area allows it.
        /// </summary>
        public static ToolDefinition BuildInsertTool(QiAiConfig config)
        {
            // Returning null, not an empty tool, lets BuildMobileTools leave qi_insert out
            // entirely when no area has CanInsert.
            var insertableAreas = config?.Areas?.Where(a => a.CanInsert).ToList() ?? new List<QiArea>();
            if (insertableAreas.Count == 0)
            {
                return null;
            }

            var areaNames = insertableAreas.Select(a => a.Name).ToList();
            // Each insertable area becomes "Name: [hint, hint]" and areas are joined by "; ", so
            // two areas with one field each read "A: [x]; B: [y]". The whole list goes into the
            // tool description, so it grows with every field of every insertable area.
            var joined = string.Join("; ", insertableAreas.Select(a =>
                $"{a.Name}: [{string.Join(", ", a.InsertDef.Fields.Select(f => FormatFieldHint(f)))}]"));

            return new ToolDefinition
            {
                Name = "qi_insert",
                Description = $"Create a NEW record in QI. Destructive write - the user will be asked to confirm in a native dialog before the call. Pass field VALUES keyed by the human-readable field label (as listed in area's allowed fields). Allowed fields per area: {joined}",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["area"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["enum"] = areaNames,
                            ["description"] = "Area to insert into. Must be one of the supported areas."
                        },
                        ["fields"] = new Dictionary<string, object>
                        {
                            ["type"] = "object",
                            ["description"] = "Map of field label -> value. Only labels from the area's insert field list are accepted; unknown labels return an error.",
                            ["additionalProperties"] = new Dictionary<string, object> { ["type"] = "string" }
                        }
                    },
                    ["required"] = new[] { "area", "fields" }
                }
            };
        }

        /// <summary>
        /// qi_update: Modify an existing record. The model first does a qi_search to obtain a masterId,
        /// then calls qi_update with the record's area, masterId and the fields to change.
        /// </summary>
        public static ToolDefinition BuildUpdateTool(QiAiConfig config)
        {
            // Null means no area has CanUpdate, and BuildMobileTools then leaves qi_update out.
            var updatableAreas = config?.Areas?.Where(a => a.CanUpdate).ToList() ?? new List<QiArea>();
            if (updatableAreas.Count == 0)
            {
                return null;
            }

            var areaNames = updatableAreas.Select(a => a.Name).ToList();
            // Same format as the insert list, but built from UpdateDef. An area's editable fields
            // can therefore differ from its insertable fields.
            var joined = string.Join("; ", updatableAreas.Select(a =>
                $"{a.Name}: [{string.Join(", ", a.UpdateDef.Fields.Select(f => FormatFieldHint(f)))}]"));

            return new ToolDefinition
            {
                Name = "qi_update",
                Description = $"Update an EXISTING record in QI. Destructive write - the user will be asked to confirm in a native dialog before the call. Requires masterId from a preceding qi_search result. Pass only fields the user wants to change. Editable fields per area: {joined}",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["area"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["enum"] = areaNames,
                            ["description"] = "Area of the record being updated."
                        },
                        ["masterId"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "MasterId of the record (e.g. \"2184706,11241\") obtained from a preceding qi_search call."
                        },
                        ["fields"] = new Dictionary<string, object>
                        {
                            ["type"] = "object",
                            ["description"] = "Map of editable field label -> new value. Only labels from the area's update field list are accepted.",
                            ["additionalProperties"] = new Dictionary<string, object> { ["type"] = "string" }
                        }
                    },
                    ["required"] = new[] { "area", "masterId", "fields" }
                }
            };
        }

        /// <summary>
        /// qi_delete: Destroy a record. Needs only the area and the masterId.
        /// </summary>
        public static ToolDefinition BuildDeleteTool(QiAiConfig config)
        {
            // Null means no area has CanDelete. Unlike insert and update, delete lists no fields,
            // because only area and masterId are sent.
            var deletableAreas = config?.Areas?.Where(a => a.CanDelete).ToList() ?? new List<QiArea>();
            if (deletableAreas.Count == 0)
            {
                return null;
            }

            var areaNames = deletableAreas.Select(a => a.Name).ToList();

            return new ToolDefinition
            {
                Name = "qi_delete",
                Description = "PERMANENTLY DELETE a record in QI. Highly destructive - the user will be asked to confirm in a native dialog. Only call when the user explicitly asks to delete a specific record. Requires masterId from qi_search.",
                Parameters = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["area"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["enum"] = areaNames,
                            ["description"] = "Area of the record being deleted."
                        },
                        ["masterId"] = new Dictionary<string, object>
                        {
                            ["type"] = "string",
                            ["description"] = "MasterId of the record (e.g. \"2184706,11241\") obtained from a preceding qi_search call."
                        }
                    },
                    ["required"] = new[] { "area", "masterId" }
                }
            };
        }

        /// <summary>
        /// Builds the one-line hint shown to the model for a field: the label, an optional "
        /// [REQUIRED]" marker, and then any extras in parentheses, joined by "; ". For example, a
        /// required field with a description and enum values becomes "Label [REQUIRED] (desc; enum,
        /// send ONLY the numeric key: ...)".
        /// </summary>
        private static string FormatFieldHint(QiOperationField f)
        {
            var hint = f.Label;
            // If the definition marks a field as required, surface that in the tool
            // description so the model puts it in `fields`.
            if (f.Required)
            {
                hint += " [REQUIRED]";
            }
            var extras = new List<string>();
            if (!string.IsNullOrEmpty(f.Description))
            {
                extras.Add(f.Description);
            }
            // When the field has enumerated values, tell the model exactly which numeric keys it may send.
            if (!string.IsNullOrEmpty(f.Values))
            {
                // Values is copied into the hint exactly as the config holds it. The model is told
                // to send only the numeric key, so the field's value arrives as that key rather
                // than as the displayed text.
                extras.Add($"enum, send ONLY the numeric key: {f.Values}");
            }
            else if (!string.IsNullOrEmpty(f.Format) && f.Format != "string")
            {
                extras.Add($"format: {f.Format}");
            }
            // With no extras the hint is the bare label, with no empty parentheses.
            if (extras.Count > 0)
            {
                hint += " (" + string.Join("; ", extras) + ")";
            }
            return hint;
        }

        /// <summary>
        /// Returns the set of tools the mobile assistant can invoke, built from the remote config.
        /// </summary>
        public static List<ToolDefinition> BuildMobileTools(QiAiConfig config)
        {
            // A null config, or one with no areas, gives an empty list rather than the fixed
            // tools. This means email, SMS and call are offered only when at least one area
            // exists.
            if (config?.Areas == null || config.Areas.Count == 0)
            {
                return new List<ToolDefinition>();
            }

            // The search and the three composer tools are always included, and they come before
            // any write tools, in a fixed order.
            var tools = new List<ToolDefinition>
            {
                BuildSearchTool(config),
                BuildSendEmailTool(),
                BuildSendSmsTool(),
                BuildMakeCallTool()
            };

            // Each write tool is added only when at least one area grants that capability. The
            // model never sees a write tool whose area enum would be empty.
            var insert = BuildInsertTool(config);
            if (insert != null)
            {
                tools.Add(insert);
            }

            var update = BuildUpdateTool(config);
            if (update != null)
            {
                tools.Add(update);
            }

            var delete = BuildDeleteTool(config);
            if (delete != null)
            {
                tools.Add(delete);
            }

            return tools;
        }
    }
}
