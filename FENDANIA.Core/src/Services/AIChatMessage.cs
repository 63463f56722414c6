using System;

namespace FENDANIA.Services
{
    /// <summary>
    /// One chat bubble; IsUser picks which side of the conversation it belongs to, and IsError and
    /// IsDebug change how it renders.
    /// </summary>
    public class AIChatMessage
    {
        public string Text { get; set; } = string.Empty;
        public bool IsUser { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// True for error messages, which the view should render distinct from normal replies.
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// True for debug breadcrumb bubbles, shown only when debug mode is on.
        /// </summary>
        public bool IsDebug { get; set; }
    }
}
