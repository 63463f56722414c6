/*
 * Plain data types for a chat exchange with a tool-calling model. Messages carry a role and text,
 * or a tool-call id, or the tool calls the model asked for. Responses report success, text, error,
 * finish reason, any tool calls and token counts. ToolCall keeps its arguments as a raw JSON
 * string and parses them only when asked.
 */
using System.Collections.Generic;

namespace FENDANIA.Services
{
    public class ChatMessage
    {
        public string Role { get; set; } = "user";
        public string Content { get; set; } = string.Empty;
        public string ToolCallId { get; set; }
        public List<ToolCall> ToolCalls { get; set; }
    }
    public class ToolDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public object Parameters { get; set; }
    }
    public class ToolCall
    {
        public string Id { get; set; }
        public string FunctionName { get; set; }
        public string Arguments { get; set; }

        /// <summary>
        /// Parses Arguments as a JSON object into name-to-element pairs. A null or empty string, or
        /// text that fails to deserialize, yields an empty dictionary rather than an exception, so
        /// callers cannot tell missing arguments from malformed ones.
        /// </summary>
        public Dictionary<string, System.Text.Json.JsonElement> GetArguments()
        {
            if (string.IsNullOrEmpty(Arguments))
                return new Dictionary<string, System.Text.Json.JsonElement>();
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(Arguments);
            }
            catch
            {
                return new Dictionary<string, System.Text.Json.JsonElement>();
            }
        }
    }
    public class ChatResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public string FinishReason { get; set; }
        public bool HasToolCalls { get; set; }
        public List<ToolCall> ToolCalls { get; set; }
        public TokenUsage Usage { get; set; }
    }
    public class TokenUsage
    {
        public int PromptTokens { get; set; }
        public int CompletionTokens { get; set; }
        public int TotalTokens { get; set; }
    }
}
