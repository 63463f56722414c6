using QI.Core.Utils;

namespace FENDANIA.Services.Navigation
{
    /// <summary>
    /// A navigation action's outcome BEFORE it becomes a tool-result string. The
    /// cancellation of an action is keyed by behaviour - never compared against a message -
    /// so localizing a pill can never silently break the cancel pill again.
    /// </summary>
    public sealed class BrowserResult
    {
        public bool Success { get; private set; }
        public bool IsCancelled { get; private set; }
        public string Text { get; private set; }

        public static BrowserResult Ok(string text) { return new BrowserResult { Success = true, Text = text }; }
        public static BrowserResult Fail(string error) { return new BrowserResult { Success = false, Text = error }; }
        public static BrowserResult Cancelled(string message) { return new BrowserResult { Success = false, IsCancelled = true, Text = message }; }

        /// <summary>
        /// The tool result the AI receives: plain text on success, a JSON error otherwise
        /// (cancellation keeps the "cancelled" key the system prompt tells the AI to look for).
        /// </summary>
        public string ToToolResult()
        {
            if (Success) return Text ?? string.Empty;
            return IsCancelled ? ToolJson.Serialize(new { error = "cancelled", message = Text })
                               : ToolJson.Serialize(new { error = Text });
        }
    }
}
