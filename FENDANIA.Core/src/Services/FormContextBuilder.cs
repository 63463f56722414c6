/*
 * Renders an open form as markdown-style text. Build first picks one record per dataset: the
 * currency manager's current record, or else the dataset's first record. It then walks the design
 * containers and passes each item to AppendItem, which prints a field value from that picked
 * record or hands grids to AppendGrid to print a whole table. Grids add the dataset IDs they print
 * to a set shared within one Build call. AppendDatasetsSummary runs last, so it can skip those IDs
 * and list only the remaining multi-record datasets with their counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FENDANIA.DataModel;
using FENDANIA.Utils;

namespace FENDANIA.Services
{
    /// <summary>
    /// Builds a compact string snapshot of an open Form's currently displayed records, used
    /// as context for AI prompts.
    /// </summary>
    public static class FormContextBuilder
    {
        /// <summary>
        /// A Memo value longer than this keeps its first 200 characters plus an ellipsis, so a
        /// 250-character memo becomes 201 characters.
        /// </summary>
        private const int MemoValueMaxLength = 200;
        /// <summary>
        /// A grid prints at most this many records and then adds a footer giving the shown and
        /// total counts.
        /// </summary>
        private const int GridMaxRows = 100;
        /// <summary>
        /// The cell cap is applied after pipes are escaped, so each escaping backslash counts
        /// toward the 60 characters.
        /// </summary>
        private const int GridCellMaxLength = 60;

        /// <summary>
        /// A null form yields an empty string; a null currencyManager is allowed and makes every
        /// dataset fall back to its first record.
        /// </summary>
        public static string Build(Form form, CurrencyManager currencyManager)
        {
            if (form == null) return string.Empty;

            var recordByDspfid = new Dictionary<string, Record>();
            var datasetByDspfid = new Dictionary<string, Dataset>();
            if (form.DataModule?.Datasets != null)
            {
                foreach (var ds in form.DataModule.Datasets)
                {
                    // The ID keys both lookups, so datasets without one are skipped, and a later
                    // dataset with a repeated ID overwrites the earlier entry.
                    if (ds == null || string.IsNullOrEmpty(ds.DSPFID)) continue;
                    datasetByDspfid[ds.DSPFID] = ds;
                    var current = currencyManager?.GetCurrentRecord(ds.DSPFID);
                    if (current == null && ds.Records != null && ds.Records.Count > 0)
                        current = ds.Records[0];
                    // A dataset with no records gets no entry, so fields bound to it print
                    // "(empty)".
                    if (current != null) recordByDspfid[ds.DSPFID] = current;
                }
            }

            var sb = new StringBuilder();
            sb.Append("# Form: ").AppendLine(string.IsNullOrEmpty(form.Caption) ? "(unnamed)" : form.Caption);

            if (!string.IsNullOrWhiteSpace(form.Description))
            {
                sb.AppendLine("## Help");
                sb.AppendLine(form.Description.Trim());
            }

            // Tracks DSPFIDs already inlined by a Grid render so the Datasets summary at the
            // bottom doesn't repeat them.
            var renderedGridDspfids = new HashSet<string>();

            if (form.Design?.Containers != null)
            {
                foreach (var container in form.Design.Containers)
                {
                    // A container with null Items is skipped entirely, its caption included.
                    if (container?.Items == null) continue;
                    if (!string.IsNullOrEmpty(container.Caption))
                        sb.Append("## ").AppendLine(container.Caption);

                    foreach (var item in container.Items)
                    {
                        AppendItem(sb, item, recordByDspfid, datasetByDspfid, renderedGridDspfids);
                    }
                }
            }

            // This must come after the container loop because it reads the set that grid rendering
            // fills.
            AppendDatasetsSummary(sb, form, renderedGridDspfids);

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static void AppendItem(
            StringBuilder sb,
            ContainerItem item,
            Dictionary<string, Record> recordByDspfid,
            Dictionary<string, Dataset> datasetByDspfid,
            HashSet<string> renderedGridDspfids)
        {
            if (item == null) return;
            // The caption falls back to the field name, and both may be empty.
            var caption = string.IsNullOrEmpty(item.Caption) ? item.FieldName : item.Caption;

            if (item is Grid grid)
            {
                AppendGrid(sb, grid, caption, datasetByDspfid, renderedGridDspfids);
                return;
            }

            // Buttons show their caption, images are skipped, labels show their text.
            switch (item)
            {
                case Button:
                    if (!string.IsNullOrEmpty(caption)) sb.Append("- [Button: ").Append(caption).AppendLine("]");
                    return;
                case Image:
                    return;
                case Label:
                    if (!string.IsNullOrEmpty(caption)) sb.Append("- ").AppendLine(caption);
                    return;
            }

            // Items not bound to both a field and a dataset print only their caption, or nothing
            // if that is empty.
            if (string.IsNullOrEmpty(item.FieldName) || string.IsNullOrEmpty(item.DSPFID))
            {
                if (!string.IsNullOrEmpty(caption)) sb.Append("- ").AppendLine(caption);
                return;
            }

            string? value = null;
            if (recordByDspfid.TryGetValue(item.DSPFID, out var record))
                value = record?.GetFieldValue(item.FieldName);
            // Missing or empty values print "(empty)". A Memo over the limit is cut. Every other
            // value, including a short memo, has its CR and LF characters turned into spaces.
            if (string.IsNullOrEmpty(value)) value = "(empty)";
            else if (item is Memo && value.Length > MemoValueMaxLength)
                value = value.Substring(0, MemoValueMaxLength) + "…";
            else
                value = value.Replace('\r', ' ').Replace('\n', ' ');

            sb.Append("- ").Append(string.IsNullOrEmpty(caption) ? item.FieldName : caption)
              .Append(": ").AppendLine(value);
        }

        private static void AppendGrid(
            StringBuilder sb,
            Grid grid,
            string? caption,
            Dictionary<string, Dataset> datasetByDspfid,
            HashSet<string> renderedGridDspfids)
        {
            var title = string.IsNullOrEmpty(caption) ? "(unnamed)" : caption;
            sb.Append("### Table: ").AppendLine(title);

            // A grid with no dataset ID, or an ID with no matching dataset, prints "(no data)"
            // without claiming the ID, so that dataset can still appear in the summary.
            if (string.IsNullOrEmpty(grid.DSPFID) || !datasetByDspfid.TryGetValue(grid.DSPFID, out var ds))
            {
                sb.AppendLine("(no data)");
                return;
            }
            // Claim the dataset so the bottom Datasets shows only the unrendered rest.
            renderedGridDspfids.Add(grid.DSPFID);

            // Grid.GridColumns gives the configured column order. Fall back to the
            // dataset's visible field list when no columns were configured.
            var fieldDefs = ds.Header?.FieldDefs;
            var columns = new List<string>();
            if (grid.GridColumns != null && grid.GridColumns.Count > 0)
            {
                // Columns are sorted by Order, and entries without a field name are dropped.
                foreach (var col in grid.GridColumns.OrderBy(c => c.Order))
                {
                    if (string.IsNullOrEmpty(col?.FieldName)) continue;
                    columns.Add(col.FieldName!);
                }
            }
            // The field-def fallback runs only when no configured column gave a usable name, and
            // it leaves out any def whose Hidden value is nonzero.
            if (columns.Count == 0 && fieldDefs != null)
            {
                foreach (var fd in fieldDefs)
                {
                    if (fd == null || fd.Hidden != 0 || string.IsNullOrEmpty(fd.Name)) continue;
                    columns.Add(fd.Name!);
                }
            }
            if (columns.Count == 0)
            {
                // The title line is still printed before this marker, but no table follows it.
                sb.AppendLine("(no columns)");
                return;
            }

            // Header row uses the FieldDef.Label (the user-facing label) when available,
            // falling back to the field name.
            sb.Append("|");
            foreach (var fname in columns)
            {
                // Each column does a linear search of the field defs to find its label.
                var fieldDef = fieldDefs?.FirstOrDefault(f => f != null && f.Name == fname);
                var header = string.IsNullOrEmpty(fieldDef?.Label) ? fname : fieldDef!.Label!;
                sb.Append(' ').Append(SanitizeCell(header)).Append(" |");
            }
            sb.AppendLine();
            sb.Append("|");
            // This is the markdown separator row, with one cell per column.
            for (int i = 0; i < columns.Count; i++) sb.Append("---|");
            sb.AppendLine();

            var records = ds.Records;
            if (records == null || records.Count == 0)
            {
                // A dataset with no records still gets its header and separator rows, followed by
                // this marker.
                sb.AppendLine("(empty)");
                return;
            }

            // For example, 250 records print 100 rows followed by "…(showing 100 of 250 rows)".
            int rendered = records.Count;
            bool truncated = false;
            if (rendered > GridMaxRows)
            {
                rendered = GridMaxRows;
                truncated = true;
            }

            for (int r = 0; r < rendered; r++)
            {
                var rec = records[r];
                sb.Append("|");
                foreach (var fname in columns)
                {
                    // A null record, or a missing field value, prints as an empty cell.
                    var raw = rec?.GetFieldValue(fname) ?? string.Empty;
                    sb.Append(' ').Append(SanitizeCell(raw)).Append(" |");
                }
                sb.AppendLine();
            }
            if (truncated)
                sb.Append("…(showing ").Append(rendered).Append(" of ").Append(records.Count).AppendLine(" rows)");
        }

        private static string SanitizeCell(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Collapse newlines, escape pipes so they don't break the markdown table grid,
            // and cap length so a giant memo doesn't dominate the prompt.
            value = value.Replace('\r', ' ').Replace('\n', ' ').Replace("|", "\\|");
            // For example, a 75-character cell keeps its first 60 characters plus "…".
            if (value.Length > GridCellMaxLength) value = value.Substring(0, GridCellMaxLength) + "…";
            return value;
        }

        private static void AppendDatasetsSummary(
            StringBuilder sb,
            Form form,
            HashSet<string> renderedGridDspfids)
        {
            // When no datasets exist, the summary and its heading are omitted.
            if (form.DataModule?.Datasets == null || form.DataModule.Datasets.Count == 0) return;
            // Skip datasets that already surfaced in a Grid render — otherwise the "N records"
            // figure would just duplicate information that's already in the table above.
            var multiRecord = form.DataModule.Datasets
                .Where(ds => ds != null
                          && (ds.Records?.Count ?? 0) > 1
                          && !renderedGridDspfids.Contains(ds.DSPFID))
                .ToList();
            // Datasets with zero or one record are never listed, and the heading is printed only
            // when at least one dataset is left.
            if (multiRecord.Count == 0) return;

            sb.AppendLine();
            sb.AppendLine("## Datasets");
            foreach (var ds in multiRecord)
            {
                // Records cannot be null here, because the filter kept only datasets with more
                // than one record.
                sb.Append("- ").Append(ds.DSPFID).Append(": ").Append(ds.Records!.Count).AppendLine(" records");
            }
        }
    }
}
