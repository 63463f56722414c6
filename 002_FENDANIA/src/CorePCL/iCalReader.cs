/*
 * Reads the events of iCalendar text (RFC 5545), as a form field holds it, so that one of them
 * can be handed to the phone's calendar. Only what an import needs is read from each VEVENT:
 * summary, description, location, start and end (DTEND or DURATION) and whether it lasts all day.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CorePCL
{
    /// <summary>
    /// The events read from one piece of iCalendar text, in the order they appear.
    /// </summary>
    public class Calendar
    {
        public IList<Event> Events { get; } = new List<Event>();
    }

    /// <summary>
    /// One VEVENT. Start and End are local times: values given in UTC or with a known TZID are
    /// converted to this device's zone (Kind Local); floating values and dates are kept as written
    /// (Kind Unspecified). For an all-day event Start is the first day at midnight and End the day
    /// after the last one.
    /// </summary>
    public class Event
    {
        public string Summary { get; set; }

        public string Description { get; set; }

        public string Location { get; set; }

        public bool IsAllday { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }
    }

    public static class iCalReader
    {
        /// <summary>
        /// Reads every VEVENT of the text. Null or empty text, or text without events, gives a
        /// calendar with no events; an event whose DTSTART cannot be read throws FormatException.
        /// </summary>
        public static Calendar Parse(string text)
        {
            var calendar = new Calendar();
            if (string.IsNullOrEmpty(text))
            {
                return calendar;
            }

            EventBuilder current = null;
            // Depth of components nested inside the current VEVENT (VALARM and the like), whose
            // properties are not the event's.
            int nested = 0;

            foreach (var line in Unfold(text))
            {
                if (!TryParseLine(line, out var name, out var parameters, out var value))
                {
                    continue;
                }

                if (name == "BEGIN")
                {
                    if (current == null && string.Equals(value.Trim(), "VEVENT", StringComparison.OrdinalIgnoreCase))
                    {
                        current = new EventBuilder();
                        nested = 0;
                    }
                    else if (current != null)
                    {
                        nested++;
                    }
                    continue;
                }

                if (name == "END")
                {
                    if (current != null)
                    {
                        if (nested > 0)
                        {
                            nested--;
                        }
                        else
                        {
                            calendar.Events.Add(current.Build());
                            current = null;
                        }
                    }
                    continue;
                }

                if (current == null || nested > 0)
                {
                    continue;
                }

                switch (name)
                {
                    case "SUMMARY":
                        current.Summary = UnescapeText(value);
                        break;
                    case "DESCRIPTION":
                        current.Description = UnescapeText(value);
                        break;
                    case "LOCATION":
                        current.Location = UnescapeText(value);
                        break;
                    case "DTSTART":
                        current.Start = ParseDateTime(value, parameters, out current.StartIsDate);
                        break;
                    case "DTEND":
                        current.End = ParseDateTime(value, parameters, out _);
                        break;
                    case "DURATION":
                        current.Duration = ParseDuration(value);
                        break;
                    case "X-MICROSOFT-CDO-ALLDAYEVENT":
                        current.AllDayFlag = string.Equals(value.Trim(), "TRUE", StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }

            return calendar;
        }

        /// <summary>
        /// Collects one VEVENT's properties and works out its end and all-day flag.
        /// </summary>
        class EventBuilder
        {
            public string Summary;
            public string Description;
            public string Location;
            public DateTime? Start;
            public bool StartIsDate;
            public DateTime? End;
            public TimeSpan? Duration;
            public bool AllDayFlag;

            public Event Build()
            {
                if (!Start.HasValue)
                {
                    throw new FormatException("The event has no DTSTART.");
                }

                var start = Start.Value;
                var allDay = StartIsDate || AllDayFlag;
                DateTime end;
                if (End.HasValue)
                {
                    end = End.Value;
                }
                else if (Duration.HasValue)
                {
                    end = start + Duration.Value;
                }
                else
                {
                    // RFC 5545: without DTEND or DURATION a date-only event lasts one day and a
                    // date-time event ends when it starts.
                    end = StartIsDate ? start.AddDays(1) : start;
                }

                return new Event
                {
                    Summary = Summary,
                    Description = Description,
                    Location = Location,
                    IsAllday = allDay,
                    Start = start,
                    End = end,
                };
            }
        }

        /// <summary>
        /// Splits the text into content lines, joining each line that starts with a space or a tab
        /// onto the one before it (without that first white-space character).
        /// </summary>
        static IEnumerable<string> Unfold(string text)
        {
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StringBuilder current = null;
            foreach (var line in lines)
            {
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && current != null)
                {
                    current.Append(line, 1, line.Length - 1);
                    continue;
                }
                if (current != null)
                {
                    yield return current.ToString();
                }
                current = new StringBuilder(line);
            }
            if (current != null)
            {
                yield return current.ToString();
            }
        }

        /// <summary>
        /// Splits a content line into its upper-case name (without a group prefix), its parameters
        /// (upper-case names, unquoted values) and its raw value. Semicolons and colons inside
        /// quoted parameter values do not end the parameter.
        /// </summary>
        static bool TryParseLine(string line, out string name, out Dictionary<string, string> parameters, out string value)
        {
            name = null;
            value = null;
            parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            int colon = -1;
            bool quoted = false;
            var segments = new List<string>();
            int segmentStart = 0;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && c == ';')
                {
                    segments.Add(line.Substring(segmentStart, i - segmentStart));
                    segmentStart = i + 1;
                }
                else if (!quoted && c == ':')
                {
                    segments.Add(line.Substring(segmentStart, i - segmentStart));
                    colon = i;
                    break;
                }
            }
            if (colon < 0)
            {
                return false;
            }

            name = segments[0].Trim().ToUpperInvariant();
            int dot = name.LastIndexOf('.');
            if (dot >= 0)
            {
                name = name.Substring(dot + 1);
            }
            for (int i = 1; i < segments.Count; i++)
            {
                var segment = segments[i];
                int equals = segment.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                var parameterValue = segment.Substring(equals + 1).Trim();
                if (parameterValue.Length >= 2 && parameterValue[0] == '"' && parameterValue[parameterValue.Length - 1] == '"')
                {
                    parameterValue = parameterValue.Substring(1, parameterValue.Length - 2);
                }
                parameters[segment.Substring(0, equals).Trim()] = parameterValue;
            }
            value = line.Substring(colon + 1);
            return name.Length > 0;
        }

        /// <summary>
        /// Undoes TEXT escaping: \n and \N become a line break, \, \; and \\ the character itself.
        /// </summary>
        static string UnescapeText(string value)
        {
            if (value.IndexOf('\\') < 0)
            {
                return value;
            }
            var result = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    switch (next)
                    {
                        case 'n':
                        case 'N':
                            result.Append('\n');
                            break;
                        default:
                            result.Append(next);
                            break;
                    }
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        static readonly string[] dateTimeFormats = { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" };

        /// <summary>
        /// Reads a DATE or DATE-TIME value (the first one when a list is given). isDate tells
        /// whether it was a DATE (VALUE=DATE, or eight digits without a time).
        /// </summary>
        static DateTime ParseDateTime(string value, Dictionary<string, string> parameters, out bool isDate)
        {
            var raw = value.Trim();
            int comma = raw.IndexOf(',');
            if (comma >= 0)
            {
                raw = raw.Substring(0, comma);
            }

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var styles = System.Globalization.DateTimeStyles.None;

            parameters.TryGetValue("VALUE", out var valueType);
            if (string.Equals(valueType, "DATE", StringComparison.OrdinalIgnoreCase) || (raw.Length == 8 && raw.IndexOf('T') < 0))
            {
                isDate = true;
                return DateTime.ParseExact(raw.Substring(0, Math.Min(8, raw.Length)), "yyyyMMdd", culture, styles);
            }

            isDate = false;
            bool utc = raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (utc)
            {
                raw = raw.Substring(0, raw.Length - 1);
            }
            var parsed = DateTime.ParseExact(raw, dateTimeFormats, culture, styles);

            if (utc)
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime();
            }

            if (parameters.TryGetValue("TZID", out var tzid))
            {
                var zone = FindZone(tzid);
                if (zone != null)
                {
                    var inZone = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
                    return TimeZoneInfo.ConvertTimeToUtc(inZone, zone).ToLocalTime();
                }
            }

            // A floating time, or one in a zone this device does not know: kept as written.
            return parsed;
        }

        static TimeZoneInfo FindZone(string tzid)
        {
            if (string.IsNullOrWhiteSpace(tzid))
            {
                return null;
            }
            // Some writers put a leading slash before a global zone id.
            var id = tzid.Trim().TrimStart('/');
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a DURATION value such as P1D, PT1H30M, -PT15M or P2W.
        /// </summary>
        static TimeSpan? ParseDuration(string value)
        {
            var raw = value.Trim().ToUpperInvariant();
            int i = 0;
            int sign = 1;
            if (i < raw.Length && (raw[i] == '+' || raw[i] == '-'))
            {
                sign = raw[i] == '-' ? -1 : 1;
                i++;
            }
            if (i >= raw.Length || raw[i] != 'P')
            {
                return null;
            }
            i++;

            var total = TimeSpan.Zero;
            bool inTime = false;
            int number = 0;
            bool hasNumber = false;
            for (; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c >= '0' && c <= '9')
                {
                    number = number * 10 + (c - '0');
                    hasNumber = true;
                    continue;
                }
                if (c == 'T')
                {
                    inTime = true;
                    continue;
                }
                if (!hasNumber)
                {
                    return null;
                }
                switch (c)
                {
                    case 'W':
                        total += TimeSpan.FromDays(7 * number);
                        break;
                    case 'D':
                        total += TimeSpan.FromDays(number);
                        break;
                    case 'H':
                        total += TimeSpan.FromHours(number);
                        break;
                    case 'M':
                        total += inTime ? TimeSpan.FromMinutes(number) : TimeSpan.Zero;
                        break;
                    case 'S':
                        total += TimeSpan.FromSeconds(number);
                        break;
                    default:
                        return null;
                }
                number = 0;
                hasNumber = false;
            }
            return sign < 0 ? total.Negate() : total;
        }
    }
}
