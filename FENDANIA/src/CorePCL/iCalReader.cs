/*
 * Reads the first event of iCalendar text (RFC 5545), as a form field holds it, so that it can be
 * handed to the phone's calendar: summary, description, location, start and end (DTEND or
 * DURATION) and whether it lasts all day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace CorePCL
{
    /// <summary>
    /// The first event read from one piece of iCalendar text; none when it has no VEVENT.
    /// </summary>
    public class Calendar
    {
        public IList<Event> Events { get; } = new List<Event>();
    }

    /// <summary>
    /// One VEVENT. Floating times and dates are kept as written (Kind Unspecified); UTC times and
    /// times with a TZID this device knows are given in UTC. For an all-day event Start is the first
    /// day at midnight and End the day after the last one.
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
        // A content line: its name, its parameters (";NAME=value", values maybe quoted) and its value.
        static readonly Regex contentLine = new Regex("^([A-Za-z0-9-]+)((?:;[^:;=]+=(?:\"[^\"]*\"|[^:;\"]*))*):(.*)$");

        /// <summary>
        /// Reads the first VEVENT of the text (nested components such as VALARM skipped). Null or
        /// empty text, or text without events, gives a calendar with no events; an event whose
        /// DTSTART cannot be read throws FormatException.
        /// </summary>
        public static Calendar Parse(string text)
        {
            var calendar = new Calendar();
            Event theEvent = null;
            DateTime? start = null, end = null;
            TimeSpan? duration = null;
            int nested = 0;
            // Unfolds lines that go on on the next one (after a space or a tab).
            foreach (var line in Regex.Replace(text ?? string.Empty, "(\r\n|\r|\n)[ \t]", string.Empty).Split('\r', '\n'))
            {
                var match = contentLine.Match(line);
                var name = match.Groups[1].Value.ToUpperInvariant();
                var value = match.Groups[3].Value.Trim();
                if (name == "BEGIN" && theEvent == null)
                {
                    theEvent = string.Equals(value, "VEVENT", StringComparison.OrdinalIgnoreCase) ? new Event() : null;
                }
                else if (theEvent == null)
                {
                    continue;
                }
                else if (name == "BEGIN" || (name == "END" && nested > 0))
                {
                    nested += name == "BEGIN" ? 1 : -1;
                }
                else if (name == "END")
                {
                    break;
                }
                else if (nested > 0)
                {
                    continue;
                }
                else if (name == "SUMMARY")
                {
                    theEvent.Summary = UnescapeText(match.Groups[3].Value);
                }
                else if (name == "DESCRIPTION")
                {
                    theEvent.Description = UnescapeText(match.Groups[3].Value);
                }
                else if (name == "LOCATION")
                {
                    theEvent.Location = UnescapeText(match.Groups[3].Value);
                }
                else if (name == "DTSTART")
                {
                    start = ParseDateTime(value, match.Groups[2].Value);
                    theEvent.IsAllday = value.Length == 8;
                }
                else if (name == "DTEND")
                {
                    end = ParseDateTime(value, match.Groups[2].Value);
                }
                else if (name == "DURATION")
                {
                    var weeks = Regex.Match(value, @"^P(\d+)W$");
                    duration = weeks.Success ? TimeSpan.FromDays(7 * int.Parse(weeks.Groups[1].Value)) : XmlConvert.ToTimeSpan(value);
                }
            }
            if (theEvent != null)
            {
                theEvent.Start = start ?? throw new FormatException("The event has no DTSTART.");
                // RFC 5545: without DTEND or DURATION a date-only event lasts one day and a
                // date-time event ends when it starts.
                theEvent.End = end ?? theEvent.Start + (duration ?? TimeSpan.FromDays(theEvent.IsAllday ? 1 : 0));
                calendar.Events.Add(theEvent);
            }
            return calendar;
        }

        /// <summary>
        /// Undoes TEXT escaping: \n and \N become a line break, \, \; and \\ the character itself.
        /// </summary>
        static string UnescapeText(string value)
        {
            return Regex.Replace(value, @"\\(.)", m => m.Value == "\\n" || m.Value == "\\N" ? "\n" : m.Groups[1].Value);
        }

        /// <summary>
        /// Reads a DATE (eight digits) or DATE-TIME value, the first one when a list is given.
        /// </summary>
        static DateTime ParseDateTime(string value, string parameters)
        {
            var raw = value.Split(',')[0];
            if (raw.Length == 8)
            {
                return DateTime.ParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            var parsed = DateTime.ParseExact(raw.TrimEnd('Z', 'z'), new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            if (raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }
            // Some writers put a leading slash before a global zone id.
            var tzid = Regex.Match(parameters, ";TZID=\"?/?([^\";]+)", RegexOptions.IgnoreCase);
            TimeZoneInfo zone = null;
            try
            {
                zone = tzid.Success ? TimeZoneInfo.FindSystemTimeZoneById(tzid.Groups[1].Value.Trim()) : null;
            }
            catch (Exception)
            {
            }
            // A floating time, or one in a zone this device does not know: kept as written.
            return zone == null ? parsed : TimeZoneInfo.ConvertTimeToUtc(parsed, zone);
        }
    }
}
