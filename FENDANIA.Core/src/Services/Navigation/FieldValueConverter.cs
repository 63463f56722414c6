/*
 * Checks and normalizes one agent-supplied string for a control described by ControlDescriber. It
 * returns false with a readable error, or true with the canonical stored text. Lookups are always
 * refused. Blank input succeeds with a null stored value. Each other kind uses invariant-culture
 * parsing and fixed output formats. Enum and set matching reuse ControlDescriber.EnumOptions.
 */
using System;
using System.Globalization;
using System.Linq;
using FENDANIA.DataModel;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// Converts an agent-supplied value to the stored form of a field.
    /// </summary>
    public static class FieldValueConverter
    {
        /// <summary>Accepted date/time formats, ISO first, then dotted day-first.</summary>
        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss",
            "d.M.yyyy", "d.M.yyyy H:mm", "d. M. yyyy", "d. M. yyyy H:mm",
        };

        /// <summary>
        /// Hours with or without a leading zero, with optional seconds, for example "9:05" or
        /// "09:05:30".
        /// </summary>
        private static readonly string[] TimeFormats = { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" };

        /// <summary>
        /// Largest absolute value accepted for Number fields. Anything beyond it is rejected with
        /// this bound in the message.
        /// </summary>
        private const decimal MaxNumber = 99999999999.9999m;

        public static bool TryConvert(ControlInfo info, FieldDef fd, string input,
                                      out string stored, out string error)
        {
            stored = null;
            error = null;
            // Lookup values must come from a lookup row, so typed text is never converted, not
            // even empty text.
            if (info.Kind == ControlKind.Lookup)
            {
                error = "lookup field: pass a row handle from its lookup list";
                return false;
            }
            // Empty input clears the field.
            if (input == null || input.Trim().Length == 0)
                return true;
            string s = input.Trim();
            switch (info.Kind)
            {
                case ControlKind.Text:
                case ControlKind.Memo:
                    // Text keeps the untrimmed input, so leading and trailing spaces are stored as
                    // given.
                    stored = input;
                    return true;
                case ControlKind.Integer:
                    // Spaces are dropped first, so "1 000" is stored as "1000". Values outside the
                    // int range fail the parse and return the error.
                    if (int.TryParse(s.Replace(" ", ""), NumberStyles.Integer,
                                     CultureInfo.InvariantCulture, out var i))
                    {
                        stored = i.ToString(CultureInfo.InvariantCulture);
                        return true;
                    }
                    error = "'" + input + "' is not a whole number";
                    return false;
                case ControlKind.Number:
                    // No-break spaces are also removed, since they can appear as thousands
                    // separators in pasted numbers.
                    string raw = s.Replace(" ", "").Replace("\u00A0", "");
                    // A lone comma is the decimal separator.
                    if (raw.Contains(',') && !raw.Contains('.'))
                        raw = raw.Replace(',', '.');
                    // "3,5" becomes "3.5". In "1,234.5" the comma stays and is accepted as a
                    // thousands separator, so it is stored as "1234.5".
                    if (decimal.TryParse(raw, NumberStyles.Number,
                                         CultureInfo.InvariantCulture, out var n)
                        && Math.Abs(n) <= MaxNumber)
                    {
                        stored = n.ToString(CultureInfo.InvariantCulture);
                        return true;
                    }
                    error = "'" + input + "' is not a valid number (max "
                            + MaxNumber.ToString(CultureInfo.InvariantCulture) + ")";
                    return false;
                case ControlKind.Bit:
                    switch (s.ToLowerInvariant())
                    {
                        // The accepted tokens are compared after lowercasing, so "YES" and "True"
                        // also map to "1".
                        case "true": case "yes": case "ano": case "1":
                            stored = "1";
                            return true;
                        case "false": case "no": case "ne": case "0":
                            stored = "0";
                            return true;
                        default:
                            error = "'" + input + "' is not yes/no (use 1 or 0)";
                            return false;
                    }
                case ControlKind.Enum:
                    // A key must match exactly, while a label matches case-insensitively. The
                    // first matching option supplies the stored key.
                    foreach (var o in ControlDescriber.EnumOptions(fd))
                    {
                        if (o.Key == s || string.Equals(o.Label, s, StringComparison.OrdinalIgnoreCase))
                        {
                            stored = o.Key;
                            return true;
                        }
                    }
                    error = "'" + input + "' is not one of: " + string.Join(", ",
                            ControlDescriber.EnumOptions(fd).Select(o => o.Key + "=" + o.Label));
                    return false;
                case ControlKind.Set:
                    // A plain integer is taken as an already combined bit mask and stored without
                    // checking it against the options.
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bits))
                    {
                        stored = bits.ToString(CultureInfo.InvariantCulture);
                        return true;
                    }
                    int value = 0;
                    foreach (var part in s.Split(','))
                    {
                        string name = part.Trim();
                        var hit = ControlDescriber.EnumOptions(fd)
                            .FirstOrDefault(o => o.Key == name || string.Equals(o.Label, name, StringComparison.OrdinalIgnoreCase));
                        // An option's key is its bit number and must parse as 0 to 30, so the
                        // shifted value stays a positive int.
                        if (hit.Key == null || !int.TryParse(hit.Key, out var bit) || bit < 0 || bit > 30)
                        {
                            error = "'" + name + "' is not one of: " + string.Join(", ",
                                    ControlDescriber.EnumOptions(fd).Select(o => o.Label));
                            return false;
                        }
                        // With keys "0" and "2" labelled "Red" and "Blue", the input "red, blue"
                        // gives 1 | 4 = 5, stored as "5".
                        value |= 1 << bit;
                    }
                    stored = value.ToString(CultureInfo.InvariantCulture);
                    return true;
                case ControlKind.Date:
                case ControlKind.DateTime:
                    // Any accepted format works for both kinds. Date keeps only the day, and
                    // DateTime always adds seconds, even when the input omitted the time.
                    if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture,
                                               DateTimeStyles.None, out var d))
                    {
                        stored = d.ToString(info.Kind == ControlKind.Date ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                                            CultureInfo.InvariantCulture);
                        return true;
                    }
                    error = "'" + input + "' is not a date (use YYYY-MM-DD"
                            + (info.Kind == ControlKind.DateTime ? " HH:MM" : "") + ")";
                    return false;
                case ControlKind.Time:
                    // The range check keeps the result within a single day.
                    if (TimeSpan.TryParseExact(s, TimeFormats, CultureInfo.InvariantCulture,
                                               TimeSpanStyles.None, out var t)
                        && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1))
                    {
                        stored = t.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
                        return true;
                    }
                    error = "'" + input + "' is not a time (use HH:MM)";
                    return false;
                default:
                    error = "unsupported field";
                    return false;
            }
        }
    }
}
