/*
 * Connects a WebForms page to AIChatEngine. The constructor builds an AIWebformsBridge and the
 * engine, and runs the engine's asynchronous initialization to completion before it returns.
 * SendMessageAsync passes the user's text to the engine and then asks the bridge for any tool
 * result queued during that turn. With no tool result, the reply Markdown is rendered to HTML, and
 * record references in it are rewritten into javascript: links built by GenerateRecordLink. Errors
 * from the engine or from rendering are returned as message text rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Markdig;
using FENDANIA.Services;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// WebForms AI Chat Backend – thin adapter over <see cref="AIChatEngine"/>.
    /// </summary>
    public class AIChatData
    {
        /// <summary>
        /// Forwards to the bridge. When a handler is set, tool calls go to it as JSON and nothing
        /// is queued, so SendMessageAsync renders the engine's text reply.
        /// </summary>
        public Action<JsonNode> ToolHandler { get => _bridge.ToolHandler; set => _bridge.ToolHandler = value; }

        /// <summary>
        /// A Markdig pipeline shared by all instances, built with advanced extensions on first use.
        /// </summary>
        private static MarkdownPipeline _markdownPipeline;

        QI.Controller _controller;
        AIWebformsBridge _bridge;
        AIChatEngine _engine;

        public AIChatData(QI.Controller controller)
        {
            _controller = controller;

            _bridge = new AIWebformsBridge();

            // The debug flag is passed as a delegate, so the engine reads the session
            // configuration each time instead of a value fixed at construction.
            _engine = new AIChatEngine(
                controller.QISession,
                _bridge,
                () => IsDebugMode,
                new MarkdownLinkBuilder("https://qimobile.fenrivo.cz/form", "Otevřít záznam"));
             

            // With no synchronization context the task is blocked on directly. Under a context,
            // AsyncContext.Run gives the task its own context, so continuations do not wait on the
            // context this thread is blocking.
            if(System.Threading.SynchronizationContext.Current == null)
                _engine.InitializeAsync().GetAwaiter().GetResult();
            else
                Nito.AsyncEx.AsyncContext.Run(() => _engine.InitializeAsync());
        }

        bool IsDebugMode => _controller.QISession.Configuration.DebugMode;

        public void ClearChat() => _engine.Clear();

        public void SetPendingFormContext(string context) => _engine.SetPendingFormContext(context);

        public async Task<string> SendMessageAsync(string message)
        {
            // Null or empty input returns null rather than an empty string, and never reaches the
            // engine.
            if (string.IsNullOrEmpty(message))
                return null;

            string result = "";

            try
            {
                var processedResponse = await _engine.SendMessageAsync(message, CancellationToken.None);
                // Passing true clears the bridge's queue, so results from this turn do not
                // reappear in the next reply.
                var toolResult = _bridge.GetToolResults(true);
                if (toolResult.Count == 0)
                {
                    if (_markdownPipeline == null)
                        _markdownPipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                    // A null reply renders as empty HTML. ProcessLinks works on the HTML output,
                    // so its patterns match encoded query separators such as "&amp;".
                    result = ProcessLinks(Markdig.Markdown.ToHtml(processedResponse ?? "", _markdownPipeline));
                }
                else
                {
                    if (toolResult.Count == 1)
                    {
                        // The queued string is returned as it is, for example "#tel:123", rather
                        // than as an anchor.
                        result = toolResult[0];
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var toolItem in toolResult)
                        {
                            sb.Append("<p>");
                            sb.Append(ToolResultToLink(toolItem));
                            sb.Append("</p>");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception becomes the reply text with a cross-mark prefix, so non-empty
                // input always yields a string.
                result = "❌ " + e.Message;
            }

            return result;
        }

        /// <summary>
        /// Rewrites record references in rendered HTML into javascript: links in two passes:
        /// "(MasterID: …)" notes first, then absolute form URLs. A final pass removes markdown-link
        /// remnants.
        /// </summary>
        private string ProcessLinks(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Replace (MasterID: <id>) with full link
            var masterIdPattern = @"\(Master[Ii][Dd]:\s*([0-9,]+)\)";
            // Matches text such as "(MasterID: 12,34)", with either case of "Id". The captured id
            // list may contain commas.
            text = Regex.Replace(text, masterIdPattern, match =>
            {
                string idStr = match.Groups[1].Value.Trim();
                var parts = idStr.Split(',');
                
                // Use LastViewFunctionId if available, otherwise fallback to LastFunctionId
                string fid = _engine.LastViewFunctionId ?? _engine.LastFunctionId;

                // With two or more comma parts, the last part selects an area. For example,
                // "12,34" looks for an area whose FunctionId ends in ",34". That area's
                // ViewFunctionId, or else its FunctionId, replaces the engine's last function id.
                if (parts.Length >= 2 && _engine.Config?.Areas != null)
                {
                    string areaId = parts[parts.Length - 1];
                    var area = _engine.Config.Areas.FirstOrDefault(a => a.FunctionId != null && a.FunctionId.EndsWith("," + areaId));
                    if (area != null)
                    {
                        fid = area.ViewFunctionId ?? area.FunctionId;
                    }
                }

                // Without any function id, the original "(MasterID: …)" text is left unchanged.
                if (!string.IsNullOrEmpty(fid))
                {
                    // The whole id string, commas included, is used as the master id.
                    string link = GenerateRecordLink(fid, idStr);
                    return $"[Otevřít záznam]({link})";
                }

                return match.Value;
            });

            // Replace standard API links (forms)
            // Handle pfpfid if present and optional
            var pattern = @"https?:\d*//.*/form\?functionId=([^&""]+)&amp;masterId=([^&""]+)(?:&amp;pfpfid=([^""]*))?(?="")";
            // Matches absolute http(s) links to /form that carry functionId and masterId, plus an
            // optional pfpfid, up to the closing quote of an attribute. The whole URL is replaced,
            // so pfpfid is dropped.
            text = Regex.Replace(text, pattern, match =>
            {
                string functionId = Uri.UnescapeDataString(match.Groups[1].Value);
                string masterId = Uri.UnescapeDataString(match.Groups[2].Value);
                // If either parameter is empty, the original URL is kept.
                if (!string.IsNullOrEmpty(functionId) && !string.IsNullOrEmpty(masterId))
                {
                    return GenerateRecordLink(functionId, masterId);
                }
                return match.Value;
            });

            // Remove any stray markdown-link artifacts left by double processing
            // (e.g. "[text](<a ...>text2</a>)" with no closing ")")
            text = Regex.Replace(text, @"\[[^\]]*\]\(<a[^>]*>.*?</a>(?!\))", "");

            return text;
        }

        /// <summary>
        /// For example, functionId "1,2" with an empty masterId gives GetForm('1,2', null,
        /// …CurrentForm).
        /// </summary>
        public string GenerateRecordLink(string functionId, string masterId)
        {
            // The ids become JS strings of a javascript: link in an href: JS-escaped ('%' too, as the
            // browser percent-decodes the link), then HTML-encoded; no master id gives null.
            string encodedFunctionId = HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(functionId ?? "").Replace("%", "\\u0025"));
            string encodedMasterId = HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(masterId ?? "").Replace("%", "\\u0025"));
            return $"javascript:Fenrivo.WebForms.WebApp.WebFormsApp.GetForm('{encodedFunctionId}', {(string.IsNullOrEmpty(masterId) ? "null" : $"'{encodedMasterId}'")}, Fenrivo.WebForms.WebApp.WebFormsApp.CurrentForm)";
        }

        /// <summary>
        /// Turns a queued "#mailto:", "#sms:" or "#tel:" string into an anchor whose href drops the
        /// leading '#', with a Czech label. Any other prefix gives an empty string.
        /// </summary>
        internal static string ToolResultToLink(string toolItem)
        {
            string result = "";
            if (toolItem.StartsWith("#mailto:"))
            {
                result =  $"<a href=\"{toolItem.Substring(1)}\">Klikněte pro odeslání mailu</a>";
            }
            else if (toolItem.StartsWith("#sms:"))
            {
                result = $"<a href=\"{toolItem.Substring(1)}\">Klikněte pro odeslání sms</a>";
            }
            else if (toolItem.StartsWith("#tel:"))
            {
                result = $"<a href=\"{toolItem.Substring(1)}\">Klikněte pro volání</a>";
            }

            return result;
        }
    }
}
