/*
 * Implements IAIPlatformBridge for WebForms. It gives the engine a system prompt read from a site
 * file and the current culture, and it carries out email, SMS and phone tool calls. Each tool call
 * either goes to ToolHandler as a JSON object or, if no handler is set, is queued as a
 * '#'-prefixed URI string. AIChatData reads that queue through GetToolResults after each message.
 * The tool methods report success to the engine in both cases, and write confirmation throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using FENDANIA.Services;

namespace Fenrivo.WebForms
{
    public class AIWebformsBridge : IAIPlatformBridge
    {
        public Action<JsonNode> ToolHandler { get; set; }
        /// <summary>
        /// Returns at most one entry, the most recently added one. With clear set, the whole list
        /// is dropped. For example, queued [mailto, tel] gives [tel] and leaves the list empty.
        /// </summary>
        public List<string> GetToolResults(bool clear = true)
        {
            if (_toolResult.Count == 0)
                return new List<string>();

            var result = new List<string>(1);
            result.Add(_toolResult[_toolResult.Count - 1]);
            if (clear)
                _toolResult.Clear();
            return result;
        }
        /// <summary>
        /// Reads the prompt file from the site's resources folder and fills in the {BASE_URL}
        /// placeholder. A missing or unreadable file is logged and yields an empty prompt instead
        /// of an error.
        /// </summary>
        public async Task<string> LoadSuperSystemPromptAsync()
        {
            string result = "";
            try
            {
                using (FileStream stream = File.OpenRead(HostingEnvironment.MapPath("~/resources/ai_super_system_prompt.txt")))
                using (StreamReader reader = new StreamReader(stream))
                {
                    result = await reader.ReadToEndAsync();
                    result = result.Replace("{BASE_URL}", "https://qimobile.fenrivo.cz");
                }
            }
            catch (Exception e)
            {
                CorePCL.Log.WriteLine("[AIChatDataContext] Super prompt load error: " + e.Message, "LoadSuperSystemPromptAsync");
            }

            return result;
        }

        /// <summary>
        /// Supplies only the current culture name, for example "cs-CZ", and completes
        /// synchronously.
        /// </summary>
        public Task<AIRuntimeContext> GetRuntimeContextAsync(CancellationToken ct = default)
        {
            var result = new AIRuntimeContext
            {
                SystemCulture = CultureInfo.CurrentCulture.Name
            };
                
            return Task.FromResult(result);
        }

        public Task<string> ComposeEmailAsync(IList<string> to, string subject, string body)
        {
            if(ToolHandler is not null)
            {
                ToolHandler(new JsonObject
                {
                    ["type"] = "tool_email",
                    ["to"] = string.Join(",",to),
                    ["subject"] = subject,
                    ["body"] = body
                });
            }
            else
            {
                // Recipients are joined with commas without escaping, while subject and body are
                // percent-escaped. This lets the string serve as an href once the '#' is removed.
                _toolResult.Add("#mailto:" + string.Join(",", to) + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
            }
            var result = JsonSerializer.Serialize(new { success = true });
            return Task.FromResult(result);
        }

        public Task<string> ComposeSmsAsync(IList<string> to, string body)
        {
            if(ToolHandler is not null)
            {
                ToolHandler(new JsonObject
                {
                    ["type"] = "tool_sms",
                    ["to"] = string.Join(",",to),
                    ["body"] = body
                });
            }
            else
            {
                // Same format as email, with only the body escaped.
                _toolResult.Add("#sms:" + string.Join(",", to) + "?body=" + Uri.EscapeDataString(body));
            }
            var result = JsonSerializer.Serialize(new { success = true });
            return Task.FromResult(result);
        }
        public string OpenPhoneDialer(string to)
        {
            if(ToolHandler is not null)
            {
                ToolHandler(new JsonObject
                {
                    ["type"] = "tool_tel",
                    ["to"] = to
                });
            }
            else
            {
                // The number is appended exactly as given, without escaping.
                _toolResult.Add("#tel:" + to);
            }
            return JsonSerializer.Serialize(new { success = true });
        }
        public Task<bool> ConfirmWriteAsync(WriteConfirmationRequest request)
        {           
            // Any write that the engine asks to confirm fails with NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// A per-instance queue. Each AIChatData creates its own bridge, so queued results are not
        /// shared between chats.
        /// </summary>
        private List<string> _toolResult = new List<string>();

    }
}
