/*
 * Builds one markdown-like text of a form for the model by walking its design containers in order:
 * a header, a lookup or origin line, help text and a record-state line come first, then each item
 * goes to the field, button or table writer by its element kind. Items with no element are
 * dropped, except captioned labels, which become plain bullets. All helpers append to one shared
 * StringBuilder and read the form's lookups for datasets, records, field definitions and
 * functions. Each helper skips what is missing or not visible instead of failing. Tables also get
 * a status line, filter hints and a row-handle hint before their rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FENDANIA.DataModel;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// Turns an AgentForm into plain text for the model. It writes a form header (# F1 · caption) and the record state. Each visible
    /// data field gets one line with its type and flags and the current value. Buttons are written as
    /// "- F1.<element> [button: <kind>][, disabled] <caption> (<function name>)". Tables are written as "### F1.<element> <caption>",
    /// followed by a markdown table of "| r<row> | <value> | …".
    /// </summary>
    public static class FormTextRenderer
    {
        /// <summary>
        /// Above this many loaded rows the table status asks for a filter and the searchable fields
        /// are listed, but all loaded rows are still printed.
        /// </summary>
        private const int ManyRows = 100;
        /// <summary>
        /// Data types whose non-hidden fields appear in the "Filter searches in" line; compared
        /// with FieldDef.Type through Contains.
        /// </summary>
        private static readonly int[] SearchableTypes = new[]
        {
            FieldDef.DataTypeEnum.Enumerator, FieldDef.DataTypeEnum.Set, FieldDef.DataTypeEnum.Memo, FieldDef.DataTypeEnum.Char,
            FieldDef.DataTypeEnum.Varchar, FieldDef.DataTypeEnum.Expression, FieldDef.DataTypeEnum.Integer, FieldDef.DataTypeEnum.Number
        };

        /// <summary>
        /// A form without details or design still gets its header and record state, but no body;
        /// containers with null items are skipped, and the result is trimmed so it does not end in
        /// a newline.
        /// </summary>
        public static string Render(AgentForm form)
        {
            var sb = new StringBuilder();
            var details = form.Form;
            // A null or empty caption on the form details falls back to "(unnamed form)".
            sb.Append("# ").Append(form.Handle).Append(" · ").AppendLine(string.IsNullOrEmpty(details?.Caption) ? "(unnamed form)" : details.Caption);
            if (form.Kind == AgentFormKind.Selection)
            {
                // A selection form tells the model to write the chosen row handle into the source
                // form's field; the example uses this form's own handle, e.g. handle F2 gives
                // "F2.g1.r3".
                sb.AppendLine("Lookup list for " + form.SourceHandle + "." + form.SourceElementId + ". Pick a row with save_form on form " + form.SourceHandle
                    + ", setting field " + form.SourceHandle + "." + form.SourceElementId + " to the row handle (e.g. " + form.Handle + ".g1.r3).");
            }
            else if (form.OpenedFrom != null)
            {
                // Only written for forms that are not selection forms.
                sb.Append("Opened from: ").AppendLine(form.OpenedFrom);
            }

            if (!string.IsNullOrWhiteSpace(details?.Description))
                sb.Append("Help: ").AppendLine(ValueFormatter.OneLine(details.Description.Trim()));
            AppendRecordState(sb, form);

            var containers = details?.Design?.Containers ?? new List<Container>();
            foreach (var container in containers)
            {
                if (container?.Items == null) continue;
                if (!string.IsNullOrEmpty(container.Caption))
                    sb.Append("## ").AppendLine(container.Caption);
                foreach (var item in container.Items)
                {
                    // A null element means the design item has no handle of its own, so it cannot
                    // be addressed by the tools.
                    var element = form.Elements.ForItem(item);
                    if (element == null)
                    {
                        if (item is Label && !string.IsNullOrEmpty(item.Caption))
                            sb.Append("- ").AppendLine(ValueFormatter.OneLine(item.Caption));
                        continue;
                    }
                    // Element kinds other than field, button and table produce no output.
                    switch (element.Kind)
                    {
                        case ElementKind.Field: AppendField(sb, form, element); break;
                        case ElementKind.Button: AppendButton(sb, form, element); break;
                        case ElementKind.Grid: AppendGrid(sb, form, element); break;
                    }
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Only data forms whose main dataset has a header get a state line; the collected states
        /// are joined with " | " and nothing is written when none apply.
        /// </summary>
        private static void AppendRecordState(StringBuilder sb, AgentForm form)
        {
            if (form.Kind != AgentFormKind.Data) return;
            var dataset = form.MainDataset;
            if (dataset?.Header == null) return;
            var record = form.MainRecord;
            var states = new List<string>();
            // The field area is hidden when the view holds too many records, and this form has no table to show them with.
            bool hasTable = form.Elements.All.Exists(e =>
                e.Kind == ElementKind.Grid && e.Item.DSPFID == dataset.DSPFID);
            // No current record while the server reports records means the view was too large;
            // e.g. RecordCount 500 with no table bound to the dataset gives "TOO MANY RECORDS
            // (500)…", whereas a bound table reports the count itself, so nothing is added.
            if (record == null && dataset.RecordCount > 0)
            {
                if (!hasTable)
                    states.Add($"TOO MANY RECORDS ({dataset.RecordCount}), the app cannot show this form; find the record through a filtered table elsewhere");
            }
            else if (record == null) states.Add("no record");
            else if (record.Event == Record.RecordEventEnum.Insert) states.Add("NEW record (not saved yet)");
            // The permission states below are checked independently, so several can appear
            // together after the record status.
            if (form.IsInsertOnly) states.Add("insert-only form (the app always opens it empty, never link it)");
            if (FieldAccess.IsRecordEditable(dataset, record)) states.Add("editable via save_form");
            if (FieldAccess.CanInsert(dataset)) states.Add("new record via save_form with mode insert");
            if (FieldAccess.CanDelete(dataset, record)) states.Add("delete via save_form with mode delete");
            // Unsaved changes by the user take precedence, so the model's own unsaved-changes hint
            // is shown only when the user has none.
            if (form.UserHasUnsavedChanges) states.Add("[UNSAVED CHANGES BY THE USER] (read-only for you until they save or discard)");
            else if (form.HasUnsavedChanges) states.Add("UNSAVED CHANGES (save them with save_form)");
            if (states.Count > 0)
                sb.Append("Record: ").AppendLine(string.Join(" | ", states));
        }

        /// <summary>
        /// Writes one line per visible field such as "- F1.e3 &lt;label&gt; [&lt;type&gt;,
        /// required, read-only]: &lt;value&gt;"; fields without a definition or hidden by
        /// FieldAccess produce nothing.
        /// </summary>
        private static void AppendField(StringBuilder sb, AgentForm form, FormElement element)
        {
            var item = element.Item;
            var def = form.GetFieldDef(item);
            if (def == null) return;
            // The record is looked up by the item's dataset id and may be null, in which case the
            // displayed value is built from a null field value.
            var record = form.GetRecord(item.DSPFID);
            if (!FieldAccess.IsVisible(def, record, item)) return;
            var control = ControlDescriber.Describe(item, def);

            var flags = new List<string> { ControlDescriber.TypeName(control, def) };
            if (FieldAccess.IsRequired(def, record, item)) flags.Add("required");
            var dataset = form.GetDataset(item.DSPFID);
            // The lookup hint is offered only for editable lookup fields, since a read-only field
            // gets the read-only flag instead.
            if (!FieldAccess.IsEditable(dataset, record, item, def, control))
                flags.Add("read-only");
            else if (control.Kind == ControlKind.Lookup)
                flags.Add("pick via show_form target " + form.Handle + "." + element.Id);

            sb.Append("- ").Append(form.Handle).Append('.').Append(element.Id).Append(' ')
              .Append(AgentForm.LabelOf(item, def)).Append(" [").Append(string.Join(", ", flags)).Append("]: ")
              .AppendLine(ValueFormatter.Display(control, def, record?.GetFieldValue(item.FieldName), int.MaxValue));
        }

        /// <summary>
        /// Buttons whose function cannot be found, or which are hidden for the record the function
        /// acts on, are left out.
        /// </summary>
        private static void AppendButton(StringBuilder sb, AgentForm form, FormElement element)
        {
            var function = form.FindFunction(element.Item.PFPFID);
            if (function == null) return;
            var record = form.RecordForFunction(function);
            if (!function.IsFunctionVisibleForRecord(record)) return;

            string kind;
            switch (function.FunctionType)
            {
                case FunctionType.FormCommand: kind = "opens form"; break;
                case FunctionType.DataReferencingCommand: kind = "action, use run_action"; break;
                // Any function type other than form and data-referencing commands is described as
                // cancel when its special type is Back2, otherwise as save.
                default: kind = function.SpecFunctionType == (int)Function.SpecFunctionTypeEnum.Back2 ? "cancel" : "save, use save_form"; break;
            }
            sb.Append("- ").Append(form.Handle).Append('.').Append(element.Id).Append(" [button: ").Append(kind);
            // "disabled" goes inside the brackets after the kind, e.g. "[button: opens form,
            // disabled]".
            if (!form.IsEnabled(function)) sb.Append(", disabled");
            var label = string.IsNullOrEmpty(element.Item.Caption) ? "(button)" : element.Item.Caption;
            sb.Append("] ").Append(label);
            // The function name is added when it differs from the caption.
            var name = function.Name?.Trim();
            // Compared trimmed and case-insensitively, so caption "Save" with function name "save"
            // adds no parenthesis.
            if (!string.IsNullOrEmpty(name) && !string.Equals(name, label.Trim(), StringComparison.OrdinalIgnoreCase))
                sb.Append(" (").Append(ValueFormatter.OneLine(name)).Append(')');
            var help = function.Description?.Trim();
            if (!string.IsNullOrEmpty(help))
                sb.Append(" – Help: ").Append(ValueFormatter.OneLine(help));
            sb.AppendLine();
        }

        private static void AppendGrid(StringBuilder sb, AgentForm form, FormElement element)
        {
            // The element is cast directly, so a table element must carry a Grid item.
            var grid = (Grid)element.Item;
            var tableHandle = form.Handle + "." + element.Id;
            sb.Append("### ").Append(tableHandle).Append(' ').AppendLine(string.IsNullOrEmpty(grid.Caption) ? "(table)" : grid.Caption);
            var dataset = form.GetDataset(grid.DSPFID);
            if (dataset == null) { sb.AppendLine("(no data)"); return; }

            var defs = dataset.Header?.FieldDefs ?? new List<FieldDef>();
            // Grid columns without a field name or with the font-icon action are dropped, and the
            // rest are ordered by their Order value; if none remain, all non-hidden named fields
            // of the dataset are used instead.
            var columns = (grid.GridColumns ?? new List<GridColumn>())
                .Where(c => !string.IsNullOrEmpty(c?.FieldName))
                .Where(c => c.Action != "QIMobile.FontIcon")
                .OrderBy(c => c.Order).Select(c => c.FieldName).ToList();
            if (columns.Count == 0)
                columns = defs.Where(d => d != null && d.Hidden == 0 && !string.IsNullOrEmpty(d.Name)).Select(d => d.Name).ToList();
            int rows = dataset.Records?.Count ?? 0;
            bool filtered = dataset.Header?.Filters is { Count: > 0 };
            // No loaded rows while the server reports a positive count means the rows were
            // withheld, not that the table is empty.
            bool tooManyToShow = rows == 0 && dataset.RecordCount > 0;

            var status = new List<string>();
            if (tooManyToShow)
                status.Add($"TOO MANY ROWS ({dataset.RecordCount}), none shown. You MUST narrow them: show_form target {tableHandle} with a filter" + (filtered ? " or a filterId" : ""));
            else
            {
                status.Add(rows == 0 ? "no rows" : $"{rows} rows");
                // E.g. 50 loaded rows with RecordCount 200 gives "50 rows | server has 200 rows in
                // total, narrow them with a filter".
                if (dataset.RecordCount > rows) status.Add($"server has {dataset.RecordCount} rows in total, narrow them with a filter");
            }
            if (rows > ManyRows) status.Add("use a filter to find specific rows");
            // The text filter and filterId currently applied to this dataset are echoed so the
            // model knows the rows are already narrowed.
            if (form.TextFilters.TryGetValue(dataset.DSPFID, out var textFilter)) status.Add("filter \"" + textFilter + "\"");
            if (form.ActiveFilters.TryGetValue(dataset.DSPFID, out var activeFilterId)) status.Add("filterId " + activeFilterId);
            sb.AppendLine(string.Join(" | ", status));
            if (filtered)
                sb.Append("Predefined filters (filterId): ").AppendLine(string.Join(", ",
                    dataset.Header.Filters.Select(x => x.ID + "=" + x.Name)));

            // When not all rows are shown, list the fields a text filter searches in.
            bool noVisibleRows = tooManyToShow || dataset.RecordCount > rows || rows > ManyRows;
            // Despite its name, the flag is true whenever the rows are withheld, partial, or more
            // than ManyRows.
            if (noVisibleRows)
                AppendSearchableColumns(sb, defs);
            sb.AppendLine(RowHint(form, tableHandle, dataset));

            // The header, status and row hint are still written when the table itself is skipped.
            if (rows == 0 || columns.Count == 0) return;
            sb.Append("| row |");
            foreach (var col in columns)
            {
                // A column header uses the field's label when it has one, otherwise the raw field
                // name.
                var label = defs.FirstOrDefault(d => d?.Name == col)?.Label;
                sb.Append(' ').Append(ValueFormatter.Cell(null, string.IsNullOrEmpty(label) ? col : label)).Append(" |");
            }
            sb.AppendLine();
            // One "---|" per column after the row column, e.g. three columns give
            // "|---|---|---|---|".
            sb.Append("|---|").AppendLine(string.Concat(Enumerable.Repeat("---|", columns.Count)));
            for (int i = 0; i < rows; i++)
            {
                var record = dataset.Records[i];
                // Row handles are 1-based, so r1 is Records[0], matching the ".rN" form in the row
                // hint.
                sb.Append("| r").Append(i + 1).Append(" |");
                foreach (var col in columns)
                    sb.Append(' ').Append(ValueFormatter.Cell(defs.FirstOrDefault(d => d?.Name == col), record?.GetFieldValue(col))).Append(" |");
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Enumerator and Set fields with display values are listed through their search hint,
        /// others by label; empty entries are dropped, the rest sorted alphabetically, and nothing
        /// is written when the list is empty.
        /// </summary>
        private static void AppendSearchableColumns(StringBuilder sb, List<FieldDef> defs)
        {
            var columns = defs
                .Where(fd => fd != null && fd.Hidden == 0 && SearchableTypes.Contains(fd.Type))
                .Select(fd => (fd.Type == FieldDef.DataTypeEnum.Enumerator || fd.Type == FieldDef.DataTypeEnum.Set) && !string.IsNullOrEmpty(fd.DisplayValues)
                    ? fd.GetSearchHint() : fd.Label)
                .Where(c => !string.IsNullOrEmpty(c))
                .OrderBy(c => c).ToList();
            if (columns.Count > 0)
                sb.Append("Filter searches in: ").AppendLine(string.Join("; ", columns));
        }

        /// <summary>
        /// A selection form gets the pick instruction; other forms offer row detail only when the
        /// form has a form-command function bound to this table's dataset.
        /// </summary>
        private static string RowHint(AgentForm form, string tableHandle, Dataset dataset)
        {
            if (form.Kind == AgentFormKind.Selection)
                return "Pick a row: save_form on form " + form.SourceHandle + ", setting field " + form.SourceHandle + "." + form.SourceElementId + " to a row handle " + tableHandle + ".rN";
            bool hasDetail = form.Form?.Functions?.Exists(fn => fn.DSPFID == dataset.DSPFID && fn.FunctionType == FunctionType.FormCommand) ?? false;
            return hasDetail ? "Open row detail: show_form target " + tableHandle + ".rN" : "Rows have no detail form.";
        }
    }
}
