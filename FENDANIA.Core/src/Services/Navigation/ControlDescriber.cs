/*
 * Decides how an agent sees one edit-element and what it may send to it. Describe first works out
 * the control kind with KindOf, from the item class and the field def. It then checks the item's
 * Action against the device-action table: a match gives a non-writable ControlInfo carrying the
 * action's label. Otherwise the control is writable only when a field def exists. TypeName turns a
 * ControlInfo into the text shown to the agent. EnumOptions parses option lists and is also used
 * by FieldValueConverter to match enum and set input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENDANIA.DataModel;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// Result of ControlDescriber.Describe, read by TypeName, FieldAccess.IsEditable and
    /// FieldValueConverter.TryConvert.
    /// </summary>
    public sealed class ControlInfo
    {
        public ControlInfo(ControlKind kind, bool agentWritable, string special)
        {
            Kind = kind;
            AgentWritable = agentWritable;
            Special = special;
        }

        public ControlKind Kind { get; }
        public bool AgentWritable { get; }

        /// <summary>Non-null for device-action edits (the readable label, e.g. "signature") — not writable by the agent.</summary>
        public string Special { get; }
    }

    /// <summary>
    /// Which control an edit-element maps to, what values it accepts and the readable type name.
    /// A device "Action" makes the control non-writable, then the referenced field def decides
    /// the kind, then the ContainerItem class, then plain text.
    /// </summary>
    public static class ControlDescriber
    {
        // Device action handlers; values are the readable labels.
        private static readonly Dictionary<string, string> DeviceActions =
            new Dictionary<string, string>
            {
                ["QIMobile.SignaturePad"] = "signature",
                ["QIMobile.BarCodeButton"] = "barcode scan",
                ["QIMobile.mbwblueqiconnector"] = "device connector",
                ["QIMobile.DownloadFile"] = "file download",
                ["QIMobile.PrintFile"] = "file print",
                ["QIMobile.QRCodeImage"] = "QR code",
                ["QIMobile.CurrentLocalTime"] = "auto-filled time",
                ["QIMobile.FontIcon"] = "icon",
                ["QIMobile.NexoPayment"] = "payment terminal",
                ["QIMobile.Attachment"] = "attachment",
                ["QIMobile.Attachment.Online"] = "attachment",
                ["QIMobile.GetCurrentLocation"] = "GPS location",
                ["QIMobile.GetCurrentLocationRO"] = "GPS location",
                ["QIMobile.GetCurrentGeolocation"] = "GPS location",
                ["QIMobile.NFCRead"] = "NFC",
                ["QIMobile.NFCWrite"] = "NFC",
                ["QIMobile.vCard"] = "contact card",
                ["QIMobile.iCalendar"] = "calendar event",
                ["QIMobile.HTMLText"] = "HTML text",
            };

        /// <summary>
        /// The kind is worked out even for device actions, so a signature-pad edit still keeps its
        /// Text or Memo kind while AgentWritable is false and Special is "signature".
        /// </summary>
        public static ControlInfo Describe(ContainerItem item, FieldDef fd)
        {
            ControlKind kind = KindOf(item, fd);
            if (item?.Action != null && DeviceActions.TryGetValue(item.Action, out var special))
                return new ControlInfo(kind, false, special);
            // With no field def there is nothing to store into, so the control is described but
            // never agent-writable.
            return new ControlInfo(kind, fd != null, null);
        }

        private static ControlKind KindOf(ContainerItem item, FieldDef fd)
        {
            // Without a field def only the item class matters: a Memo item gives Memo and anything
            // else gives Text.
            if (fd == null)
                return item is Memo ? ControlKind.Memo : ControlKind.Text;
            // A Memo item wins over the field def, even over a lookup select function.
            if (item is Memo)
                return ControlKind.Memo;
            // A lookup select function turns the control into Lookup, except for logical,
            // enumerator, set, date, datetime and time fields, which keep their own kinds below.
            if (fd.SelectFunction == FieldDef.SelectFunctionEnum.LookupFunction
                && fd.Type != FieldDef.DataTypeEnum.Logical
                && fd.Type != FieldDef.DataTypeEnum.Enumerator
                && fd.Type != FieldDef.DataTypeEnum.Set
                && fd.Type != FieldDef.DataTypeEnum.Date
                && fd.Type != FieldDef.DataTypeEnum.DateTime
                && fd.Type != FieldDef.DataTypeEnum.Time)
                return ControlKind.Lookup;
            // Blob and Memo types both become Memo, and any type not listed falls back to Text.
            switch (fd.Type)
            {
                case FieldDef.DataTypeEnum.Logical:    return ControlKind.Bit;
                case FieldDef.DataTypeEnum.Enumerator: return ControlKind.Enum;
                case FieldDef.DataTypeEnum.Set:        return ControlKind.Set;
                case FieldDef.DataTypeEnum.Blob:
                case FieldDef.DataTypeEnum.Memo:       return ControlKind.Memo;
                case FieldDef.DataTypeEnum.Integer:    return ControlKind.Integer;
                case FieldDef.DataTypeEnum.Number:     return ControlKind.Number;
                case FieldDef.DataTypeEnum.DateTime:   return ControlKind.DateTime;
                case FieldDef.DataTypeEnum.Date:       return ControlKind.Date;
                case FieldDef.DataTypeEnum.Time:       return ControlKind.Time;
                default:                               return ControlKind.Text;
            }
        }

        /// <summary>Readable type name with valid values.</summary>
        public static string TypeName(ControlInfo info, FieldDef fd)
        {
            // The device-action label replaces the kind-based name, because the agent cannot write
            // such a control anyway.
            if (info.Special != null)
                return info.Special;
            switch (info.Kind)
            {
                case ControlKind.Bit:      return "yes/no (1|0)";
                // Enum shows key=label pairs, for example "choice: 1=Open, 2=Closed". Set shows
                // only labels, since TryConvert matches set names by label or key.
                case ControlKind.Enum:     return "choice: " + ListOptions(fd, withKeys: true);
                case ControlKind.Set:      return "multi-choice: " + ListOptions(fd, withKeys: false) + " (send names separated by comma)";
                case ControlKind.Integer:  return "integer";
                case ControlKind.Number:   return "number";
                case ControlKind.Date:     return "date YYYY-MM-DD";
                case ControlKind.DateTime: return "datetime YYYY-MM-DD HH:MM";
                case ControlKind.Time:     return "time HH:MM";
                case ControlKind.Memo:     return "long text";
                case ControlKind.Lookup:   return "lookup";
                default:                   return "text";
            }
        }

        /// <summary>
        /// Enum options (Values parallel DisplayValues, "," separated); a missing label falls
        /// back to the key.
        /// </summary>
        public static List<(string Key, string Label)> EnumOptions(FieldDef fd)
        {
            // A null field def or null Values splits into a single empty key, which is skipped, so
            // the result is an empty list.
            var keys = (fd?.Values ?? "").Split(',');
            var labels = (fd?.DisplayValues ?? "").Split(',');
            var list = new List<(string, string)>();
            for (int i = 0; i < keys.Length; i++)
            {
                // Empty keys, for example from a trailing comma, produce no option.
                if (keys[i].Length == 0)
                    continue;
                // Labels pair with keys by position. Values "A,B" with DisplayValues "Alpha" gives
                // (A, Alpha) and (B, B).
                list.Add((keys[i], i < labels.Length && labels[i].Length > 0 ? labels[i] : keys[i]));
            }
            return list;
        }

        private static string ListOptions(FieldDef fd, bool withKeys)
            => string.Join(", ", EnumOptions(fd).Select(o => withKeys ? o.Key + "=" + o.Label : o.Label));
    }
}
