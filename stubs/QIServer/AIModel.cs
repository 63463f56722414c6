/*
 * Stand-in for the AI model server the QI configuration points the assistant at (AIServerURL):
 * an OpenAI-style chat-completions route, POST <url>/ai/v1/chat/completions, with the key the
 * configuration gives (Bearer demo-key). It is no language model: it reads the latest user message
 * and answers "what did I ask" with the earlier user messages of the conversation, and a few kinds
 * of request with the matching tool call of the tools it was offered:
 *   "set FIELD of MASTERID to VALUE"   qi_update of the area named in the message (or the first)
 *   an e-mail address                  send_email to it, the message as body
 *   the word "sms"                     send_sms to the phone numbers in the message
 *   the word "call"                    make_call to the phone number in the message (none: no "to")
 *   anything else                      qi_search in the area the message names (or the first),
 *                                      for its last word
 * After tool results (or when told tool_choice "none") it answers in text that quotes them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace QIServer
{
    public static class AIModel
    {
        const string Key = "demo-key";

        public static async Task Handle(HttpContext context)
        {
            if (context.Request.Headers.Authorization != "Bearer " + Key)
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { error = new { message = "Invalid API key." } });
                return;
            }
            var request = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
            var messages = request["messages"].AsArray();
            var tools = request["tools"]?.AsArray().Select(t => t["function"]).ToList() ?? new List<JsonNode>();
            var asked = messages.Where(m => (string)m["role"] == "user").Select(m => UserText((string)m["content"])).ToList();
            JsonObject message;
            if (asked.Count > 0 && asked[^1].Contains("what did I ask", StringComparison.OrdinalIgnoreCase))
            {
                message = new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = asked.Count == 1 ? "You have not asked anything yet." : "You asked:\n\n" + string.Join("\n", asked.SkipLast(1).Select(a => "- " + a)),
                };
            }
            else if ((string)messages[^1]["role"] == "tool" || (string)request["tool_choice"] == "none" || tools.Count == 0)
            {
                var results = messages.Skip(messages.Select((m, i) => (string)m["role"] == "assistant" ? i : -1).Max() + 1)
                    .Where(m => (string)m["role"] == "tool").Select(m => (string)m["content"]).ToList();
                message = new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = results.Count == 0 ? "I cannot help with that." : "Here is what I found:\n\n" + string.Join("\n\n", results),
                };
            }
            else
            {
                var (name, arguments) = ToolCall(asked[^1], tools);
                message = new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = null,
                    ["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["id"] = "call_" + Guid.NewGuid().ToString("N"),
                        ["type"] = "function",
                        ["function"] = new JsonObject { ["name"] = name, ["arguments"] = arguments.ToJsonString() },
                    }),
                };
            }
            await context.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["model"] = (string)request["model"],
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = message,
                    ["finish_reason"] = message.ContainsKey("tool_calls") ? "tool_calls" : "stop",
                }),
            });
        }

        /// <summary>The user's own words of a message that carries the form context first.</summary>
        static string UserText(string content)
        {
            const string marker = "User message:\n";
            int at = content.LastIndexOf(marker, StringComparison.Ordinal);
            return at >= 0 ? content.Substring(at + marker.Length) : content;
        }

        static (string Name, JsonObject Arguments) ToolCall(string text, List<JsonNode> tools)
        {
            var update = Regex.Match(text, @"\bset (.+?) of (\d+,\d+) to (.+?)\.?$", RegexOptions.IgnoreCase);
            if (update.Success && Offered(tools, "qi_update"))
            {
                return ("qi_update", new JsonObject
                {
                    ["area"] = Area(tools, "qi_update", text),
                    ["masterId"] = update.Groups[2].Value,
                    ["fields"] = new JsonObject { [update.Groups[1].Value] = update.Groups[3].Value },
                });
            }
            var phones = Regex.Matches(text, @"\+?\d[\d ]{5,}\d").Select(m => (JsonNode)m.Value).ToArray();
            var email = Regex.Match(text, @"[\w.+-]+@[\w-]+(\.[\w-]+)+");
            if (email.Success)
            {
                return ("send_email", new JsonObject { ["to"] = new JsonArray(email.Value), ["subject"] = "Message", ["body"] = text });
            }
            if (Regex.IsMatch(text, @"\bsms\b", RegexOptions.IgnoreCase))
            {
                return ("send_sms", new JsonObject { ["to"] = new JsonArray(phones), ["body"] = text });
            }
            if (Regex.IsMatch(text, @"\bcall\b", RegexOptions.IgnoreCase))
            {
                return ("make_call", phones.Length == 0 ? new JsonObject() : new JsonObject { ["to"] = (string)phones[0] });
            }
            var words = Regex.Matches(text, @"[\p{L}\p{N}]+");
            return ("qi_search", new JsonObject { ["area"] = Area(tools, "qi_search", text), ["query"] = words.Count == 0 ? text : words[^1].Value });
        }

        static bool Offered(List<JsonNode> tools, string name) => tools.Any(t => (string)t["name"] == name);

        /// <summary>The area of the tool's "area" choices that the text names (in the singular too), else the first.</summary>
        static string Area(List<JsonNode> tools, string tool, string text)
        {
            var areas = tools.First(t => (string)t["name"] == tool)["parameters"]["properties"]["area"]["enum"].AsArray().Select(a => (string)a).ToList();
            return areas.FirstOrDefault(a => text.Contains(a.TrimEnd('s'), StringComparison.OrdinalIgnoreCase)) ?? areas.FirstOrDefault();
        }
    }
}
