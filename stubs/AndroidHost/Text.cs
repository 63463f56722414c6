/*
 * Small text helpers of the phone host: one-line forms of the app's texts for the printed screen,
 * and matching of what the user typed against the texts printed for tappable things (without
 * regard to case; the whole text first, then a part of it).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AndroidHost
{
    /// <summary>
    /// Text helpers for printing and matching.
    /// </summary>
    internal static class Text
    {
        /// <summary>
        /// The text on one line: line breaks become spaces, surrounding blanks go; null becomes "".
        /// </summary>
        public static string OneLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var parts = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The non-blank lines of a text, each trimmed.
        /// </summary>
        public static IEnumerable<string> Lines(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return Enumerable.Empty<string>();
            }
            return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0);
        }

        /// <summary>
        /// What the user typed, without surrounding blanks and without the decoration the screen
        /// prints around a tappable thing when it was copied with it: "(Login)" → "Login",
        /// "[x] Offline" → "Offline", "- Row" → "Row".
        /// </summary>
        public static string Unwrap(string text)
        {
            string t = (text ?? string.Empty).Trim();
            if (t.StartsWith("[x] ", StringComparison.OrdinalIgnoreCase) || t.StartsWith("[ ] ", StringComparison.Ordinal))
            {
                t = t.Substring(4).Trim();
            }
            else if (t.StartsWith("- ", StringComparison.Ordinal) || t.StartsWith("# ", StringComparison.Ordinal))
            {
                t = t.Substring(2).Trim();
            }
            if (t.Length >= 2
                && ((t[0] == '(' && t[t.Length - 1] == ')')
                    || (t[0] == '[' && t[t.Length - 1] == ']')
                    || (t[0] == '<' && t[t.Length - 1] == '>')
                    || (t[0] == '{' && t[t.Length - 1] == '}')
                    || (t[0] == '"' && t[t.Length - 1] == '"')))
            {
                t = t.Substring(1, t.Length - 2).Trim();
            }
            return t;
        }

        /// <summary>
        /// Picks the first item one of whose names is the wanted text (without regard to case), else
        /// the first one with a name that contains it.
        /// </summary>
        /// <param name="items">The candidates, in the order they are printed.</param>
        /// <param name="names">The names of a candidate.</param>
        /// <param name="wanted">What the user typed.</param>
        public static T Find<T>(IEnumerable<T> items, Func<T, IEnumerable<string>> names, string wanted) where T : class
        {
            string raw = OneLine(wanted);
            string w = Unwrap(raw);
            var list = items.ToList();
            T whole = list.FirstOrDefault(i => names(i).Any(n => n != null
                && (string.Equals(OneLine(n), raw, StringComparison.OrdinalIgnoreCase) || string.Equals(OneLine(n), w, StringComparison.OrdinalIgnoreCase))));
            if (whole != null || w.Length == 0)
            {
                return whole;
            }
            return list.FirstOrDefault(i => names(i).Any(n => n != null && OneLine(n).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
