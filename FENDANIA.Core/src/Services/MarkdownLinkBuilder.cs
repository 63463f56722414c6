/*
 * Builds the Markdown links to QI records that the assistant puts in its answers. A link points at
 * "<baseUrl>?functionId=<id>&masterId=<id>", which the front ends turn into opening the record's
 * form (the web's AIChatData rewrites exactly this shape).
 */
using System;

namespace FENDANIA.Services
{
    /// <summary>
    /// Record links with one fixed label, e.g. "[Otevřít záznam](https://host/form?functionId=…&amp;masterId=…)".
    /// </summary>
    public class MarkdownLinkBuilder
    {
        private readonly string baseUrl;

        public MarkdownLinkBuilder(string baseUrl, string label)
        {
            this.baseUrl = baseUrl ?? string.Empty;
            Label = string.IsNullOrEmpty(label) ? "Open record" : label;
        }

        /// <summary>
        /// The text every record link shows.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// The Markdown link opening the record masterId in the form functionId; both ids are
        /// URL-escaped ("2184706,11241" becomes "2184706%2C11241").
        /// </summary>
        public string RecordLink(string functionId, string masterId)
        {
            string separator = baseUrl.IndexOf('?') >= 0 ? "&" : "?";
            string url = baseUrl + separator
                + "functionId=" + Uri.EscapeDataString(functionId ?? string.Empty)
                + "&masterId=" + Uri.EscapeDataString(masterId ?? string.Empty);
            return "[" + EscapeLabel(Label) + "](" + url + ")";
        }

        /// <summary>
        /// Brackets in the label would end the link text early, so they are escaped.
        /// </summary>
        private static string EscapeLabel(string label) =>
            label.Replace("\\", "\\\\").Replace("[", "\\[").Replace("]", "\\]");
    }
}
