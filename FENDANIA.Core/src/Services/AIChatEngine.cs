/*
 * The AI assistant's conversation with an OpenAI-style chat-completions server (the address, key
 * and model come from the QI server's configuration). The tools the model may call are built from
 * the QI server's "AI areas" form: searches and writes go through QISession, e-mail, SMS and calls
 * through the platform bridge, and every write waits for the user's confirmation. Answers are
 * Markdown; records are linked with the MarkdownLinkBuilder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.DataModel;
using FENDANIA.Services.Navigation;

namespace FENDANIA.Services
{
    /// <summary>
    /// One user's chat with the assistant. The conversation starts with the system message built
    /// by <see cref="InitializeAsync"/>; each <see cref="SendMessageAsync"/> adds the user's
    /// message, runs the tool calls the model asks for and returns the model's final answer.
    /// </summary>
    public class AIChatEngine
    {
        /// <summary>
        /// The QI server's "AI areas" form: one record per area the assistant may use.
        /// </summary>
        public const string AreasFunctionId = "130,11241";

        /// <summary>
        /// Each SendMessageAsync posts at most this many requests to the AI server. The last of
        /// them is sent with tool_choice "none", so the model is asked for a plain answer instead
        /// of more tool calls.
        /// </summary>
        private const int MaxRounds = 8;
        /// <summary>
        /// qi_search lists at most this many records. Any records beyond it are only counted in a
        /// closing line that asks for more specific keywords.
        /// </summary>
        private const int MaxListedRecords = 30;
        /// <summary>
        /// Each visible field value in a search result is cut to this many characters, and "…" is
        /// added after the cut.
        /// </summary>
        private const int MaxValueLength = 200;

        /// <summary>
        /// One client is shared by every engine. When the 5-minute timeout runs out, the request
        /// fails with a TaskCanceledException while the caller's token is not cancelled, so
        /// PostAsync reports it as "did not answer in time".
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        private readonly QISession session;
        private readonly IAIPlatformBridge bridge;
        private readonly Func<bool> isDebug;
        private readonly MarkdownLinkBuilder linkBuilder;
        /// <summary>
        /// After InitializeAsync, index 0 holds the system message. User, assistant and tool
        /// messages follow in the order they are sent to the server, and Clear keeps only index 0.
        /// </summary>
        private readonly List<ChatMessage> conversation = new List<ChatMessage>();
        /// <summary>
        /// Form definitions cached by area function id, filled by LoadDefinitionAsync.
        /// InitializeAsync empties the cache so that reloaded areas fetch fresh definitions.
        /// </summary>
        private readonly Dictionary<string, Form> definitions = new Dictionary<string, Form>();
        /// <summary>
        /// Lets only one SendMessageAsync turn run at a time, because each turn appends to the
        /// shared conversation and reads the context fields.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Rebuilt from the loaded areas by each InitializeAsync. RunToolAsync only runs tools
        /// whose name is in this list.
        /// </summary>
        private List<ToolDefinition> tools = new List<ToolDefinition>();
        /// <summary>
        /// Set at the end of InitializeAsync. SendMessageAsync checks it and initializes on first
        /// use.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Context given by SetPendingFormContext but not yet sent. The next user message takes it
        /// over, and a failed turn with no tool run puts it back.
        /// </summary>
        private string pendingContext;
        // The latest form context travels with the user message it came with; older ones are dropped.
        private ChatMessage contextMessage;
        /// <summary>
        /// Prepended to contextMessage's content each time the request body is written. The stored
        /// message content never includes it, so moving contextMessage to a newer message removes
        /// the context from the older one in all later requests.
        /// </summary>
        private string contextText;

        public AIChatEngine(QISession session, IAIPlatformBridge bridge, Func<bool> isDebug, MarkdownLinkBuilder linkBuilder)
        {
            // The session and the bridge are required. The debug switch and the link builder have
            // defaults below.
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            // With no debug switch, answers never carry the debug line.
            this.isDebug = isDebug ?? (() => false);
            // Without a link builder, a builder with an empty string and null is used, so link
            // building still has an object to call.
            this.linkBuilder = linkBuilder ?? new MarkdownLinkBuilder(string.Empty, null);
        }

        /// <summary>
        /// The areas loaded by <see cref="InitializeAsync"/>; empty until then or when loading failed.
        /// </summary>
        public QiAiConfig Config { get; private set; } = new QiAiConfig();

        /// <summary>
        /// Function id of the area last searched or written.
        /// </summary>
        public string LastFunctionId { get; private set; }

        /// <summary>
        /// View function id of that area; null when the area has none.
        /// </summary>
        public string LastViewFunctionId { get; private set; }

        /// <summary>
        /// Null when the session has no configuration. Callers then treat the AI server as not set
        /// up or skip the user's details.
        /// </summary>
        private Configuration SessionConfiguration => session.Configuration?.SessionConfiguration;

        /// <summary>
        /// Loads the areas from the QI server and builds the system message from the platform's
        /// prompt, the server's AISystemPrompt and the runtime context. The conversation starts
        /// over.
        /// </summary>
        public async Task InitializeAsync()
        {
            // LoadConfigAsync catches its own failures and returns an empty config. Initialization
            // therefore goes on with no areas, and the system prompt then says that QI data cannot
            // be searched or changed.
            Config = await LoadConfigAsync();
            // Tools are built from the same config that the system prompt lists, so the model sees
            // only tools for the areas it is told about.
            tools = ToolDefinitionBuilder.BuildMobileTools(Config);
            // Cached definitions may belong to areas that are no longer configured, so they are
            // dropped here and loaded again when needed.
            definitions.Clear();

            string superPrompt = null;
            // A failure here is logged and the platform prompt is left out. The system message is
            // still built from the rest.
            try
            {
                superPrompt = await bridge.LoadSuperSystemPromptAsync();
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine("[AIChatEngine] System prompt load error: " + ex.Message);
            }

            AIRuntimeContext runtime = null;
            // A failure here only drops the device, app, network and location lines from the
            // Context section.
            try
            {
                runtime = await bridge.GetRuntimeContextAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine("[AIChatEngine] Runtime context error: " + ex.Message);
            }

            // The whole conversation is replaced, so calling InitializeAsync in the middle of a
            // chat starts the chat over.
            conversation.Clear();
            conversation.Add(new ChatMessage { Role = "system", Content = BuildSystemPrompt(superPrompt, runtime) });
            // Context from before initialization would point at messages that are now gone, so all
            // three context fields are reset.
            pendingContext = null;
            contextMessage = null;
            contextText = null;
            initialized = true;
        }

        /// <summary>
        /// Drops the conversation back to the system message and forgets any pending form context.
        /// </summary>
        public void Clear()
        {
            // The count is 0 only before the first InitializeAsync. In that case nothing is
            // removed, and the next send initializes anyway.
            if (conversation.Count > 1)
            {
                conversation.RemoveRange(1, conversation.Count - 1);
            }
            pendingContext = null;
            contextMessage = null;
            contextText = null;
        }

        /// <summary>
        /// Text describing what the user sees (e.g. from FormContextBuilder), sent with the next
        /// user message only. Empty text clears it.
        /// </summary>
        public void SetPendingFormContext(string context)
        {
            // Whitespace-only text clears the context, and other text is stored trimmed. A later
            // call replaces context that has not been sent yet.
            pendingContext = string.IsNullOrWhiteSpace(context) ? null : context.Trim();
        }

        /// <summary>
        /// Sends the user's message and returns the assistant's Markdown answer, after running the
        /// tools the model calls (at most 8 rounds). Failures return a text starting with "Error:".
        /// </summary>
        public async Task<string> SendMessageAsync(string message, CancellationToken ct)
        {
            // Blank input returns at once, without waiting for the lock or changing the
            // conversation.
            if (string.IsNullOrWhiteSpace(message))
            {
                return string.Empty;
            }

            // If the token is cancelled while waiting, the wait throws before the try block. The
            // lock is then never taken, so it is not released either.
            await sendLock.WaitAsync(ct);
            try
            {
                // Initialization happens inside the lock, so two first messages sent together do
                // not build the conversation twice.
                if (!initialized)
                {
                    await InitializeAsync();
                }

                var configuration = SessionConfiguration;
                // This check runs before the user message is added, so when the server is not set
                // up the conversation stays as it was.
                if (configuration == null || string.IsNullOrEmpty(configuration.AIServerURL) || string.IsNullOrEmpty(configuration.AIModelName))
                {
                    return "Error: the AI assistant is not set up on the QI server (AIServerURL and AIModelName are needed).";
                }

                // Index where this turn's messages begin. A failure before any tool runs removes
                // everything from here on.
                int turnStart = conversation.Count;
                // The earlier context owner and its text are kept so an undone turn can restore
                // them.
                var previousContextMessage = contextMessage;
                var previousContextText = contextText;
                var userMessage = new ChatMessage { Role = "user", Content = message };
                conversation.Add(userMessage);
                // When context is pending, this message becomes its only carrier. The message that
                // carried context before loses it in every later request.
                if (pendingContext != null)
                {
                    contextMessage = userMessage;
                    contextText = pendingContext;
                    pendingContext = null;
                }

                var toolsRun = new List<string>();
                int tokens = 0;
                // Each round posts the whole conversation. A plain answer ends the turn. Tool
                // calls add an assistant message and one tool message per call, and the loop goes
                // on.
                for (int round = 0; round < MaxRounds; round++)
                {
                    bool lastRound = round == MaxRounds - 1;
                    // Cancellation by the caller is rethrown by PostAsync and passes through here.
                    // The user message and any tool results already added stay in the
                    // conversation.
                    var response = await PostAsync(configuration, lastRound, ct);
                    if (!response.Success)
                    {
                        // With no tool run yet the turn is undone, so asking again does not repeat it.
                        if (toolsRun.Count == 0)
                        {
                            // With no tool run, the only message this turn added is the user
                            // message, so removing from turnStart restores the conversation. Once
                            // a tool has run, the failure leaves the turn in place, with tool
                            // results but no closing assistant answer.
                            conversation.RemoveRange(turnStart, conversation.Count - turnStart);
                            // The context that came with the removed message goes back to pending,
                            // so the next attempt sends it again. The earlier owner gets its
                            // context back.
                            if (contextMessage == userMessage)
                            {
                                pendingContext = contextText;
                                contextMessage = previousContextMessage;
                                contextText = previousContextText;
                            }
                        }
                        return "Error: " + response.ErrorMessage;
                    }
                    // A response without usage adds 0. The sum appears only in the debug line.
                    tokens += response.Usage?.TotalTokens ?? 0;

                    if (!response.HasToolCalls)
                    {
                        string answer = response.Message ?? string.Empty;
                        // A whitespace-only answer returns an error and is not stored. The
                        // conversation then ends with the user or tool messages of this turn.
                        if (answer.Trim().Length == 0)
                        {
                            return "Error: the AI server returned an empty answer (finish reason: " + (response.FinishReason ?? "none") + ").";
                        }
                        // "length" means the server cut the answer off. The stored and returned
                        // text gets " …" so the cut is visible.
                        if (response.FinishReason == "length")
                        {
                            answer += " …";
                        }
                        conversation.Add(new ChatMessage { Role = "assistant", Content = answer });
                        // The debug line goes only to the caller. The stored assistant message
                        // keeps the plain answer.
                        return answer + DebugLine(round + 1, toolsRun, tokens);
                    }
                    // On the last round tool_choice was "none". If the model still asks for tools,
                    // those calls are neither stored nor run, and the loop ends with the rounds
                    // error.
                    if (lastRound)
                    {
                        break;
                    }

                    // The assistant message carrying the tool calls must come before the tool
                    // messages. Each tool message refers back to its call through tool_call_id.
                    conversation.Add(new ChatMessage { Role = "assistant", Content = response.Message ?? string.Empty, ToolCalls = response.ToolCalls });
                    foreach (var call in response.ToolCalls)
                    {
                        // Calls run one after another in the order the model gave. RunToolAsync
                        // turns every failure except caller cancellation into a text for the
                        // model.
                        string result = await RunToolAsync(call, ct);
                        conversation.Add(new ChatMessage { Role = "tool", ToolCallId = call.Id, Content = result });
                        toolsRun.Add(call.FunctionName);
                    }
                }
                // Reached only through the break on the last round, when the model asked for tools
                // even though tool_choice was "none".
                return "Error: the assistant did not finish its answer after " + MaxRounds + " rounds of tool calls." + DebugLine(MaxRounds, toolsRun, tokens);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private string DebugLine(int rounds, List<string> toolsRun, int tokens)
        {
            bool debug;
            try
            {
                // A throwing debug switch counts as off, so it cannot break an answer that has
                // already arrived.
                debug = isDebug();
            }
            catch
            {
                debug = false;
            }
            if (!debug)
            {
                return string.Empty;
            }
            // Example: 2 rounds, tools ["qi_search"] and 1530 tokens give "\n\n_debug: rounds 2;
            // tools: qi_search; tokens: 1530_", an italic Markdown line after a blank line.
            string toolText = toolsRun.Count == 0 ? "none" : string.Join(", ", toolsRun);
            return "\n\n_debug: rounds " + rounds + "; tools: " + toolText + "; tokens: " + tokens + "_";
        }

        #region Setup

        private async Task<QiAiConfig> LoadConfigAsync()
        {
            try
            {
                // Reads the areas form by its fixed function id. Every failure path below returns
                // an empty config instead of throwing.
                var result = await session.GetFormAsync(AreasFunctionId, null, false, true);
                if (!result.IsOK() || result.Form == null)
                {
                    CorePCL.Log.WriteLine("[AIChatEngine] AI areas not loaded: " + ServerError(result));
                    return new QiAiConfig();
                }
                // FromForm turns the form's records into the areas. Its count is logged so a
                // missing setup shows up in the log.
                var config = QiAiConfig.FromForm(result.Form);
                CorePCL.Log.WriteLine("[AIChatEngine] AI areas loaded: " + config.Areas.Count);
                return config;
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine("[AIChatEngine] AI areas not loaded: " + ex);
                return new QiAiConfig();
            }
        }

        /// <summary>
        /// The system message is built in this order: platform prompt, server prompt, a "##
        /// Context" section and a "## QI areas" section. Any empty prompt is skipped.
        /// </summary>
        private string BuildSystemPrompt(string superPrompt, AIRuntimeContext runtime)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(superPrompt))
            {
                sb.AppendLine(superPrompt.Trim()).AppendLine();
            }
            var configuration = SessionConfiguration;
            if (!string.IsNullOrWhiteSpace(configuration?.AISystemPrompt))
            {
                sb.AppendLine(configuration.AISystemPrompt.Trim()).AppendLine();
            }

            sb.AppendLine("## Context");
            // The invariant culture keeps the format fixed, and the weekday in parentheses is its
            // English name.
            sb.Append("- Current local time: ").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm (dddd)", CultureInfo.InvariantCulture));
            // AppendLine skips empty values, so fields that are missing do not appear as blank
            // bullets.
            AppendLine(sb, "User", configuration?.UserName);
            AppendLine(sb, "Organization", configuration?.OrganizationName);
            AppendLine(sb, "QI language", configuration?.Language);
            if (runtime != null)
            {
                AppendLine(sb, "Culture", runtime.SystemCulture);
                // Join leaves out empty parts. Example: ("a", " b ", "") gives "a b", and if every
                // part is empty the whole line is dropped.
                AppendLine(sb, "Platform", Join(runtime.DevicePlatform, runtime.DeviceVersion, runtime.DeviceIdiom));
                AppendLine(sb, "Device", Join(runtime.DeviceManufacturer, runtime.DeviceModel, runtime.DeviceName));
                AppendLine(sb, "App", Join(runtime.AppName, runtime.AppVersion, runtime.AppBuild));
                AppendLine(sb, "Network", Join(runtime.NetworkAccess, runtime.NetworkProfiles));
                // A location is written only when both coordinates are present. The "0.######"
                // format keeps up to six decimals and drops trailing zeros, so 12.500000 becomes
                // "12.5".
                if (runtime.LocationLatitude.HasValue && runtime.LocationLongitude.HasValue)
                {
                    string location = runtime.LocationLatitude.Value.ToString("0.######", CultureInfo.InvariantCulture) + ", "
                        + runtime.LocationLongitude.Value.ToString("0.######", CultureInfo.InvariantCulture);
                    if (runtime.LocationAccuracyMeters.HasValue)
                    {
                        // Accuracy is rounded to whole metres. Example: 14.6 gives "(±15 m)".
                        location += " (±" + Math.Round(runtime.LocationAccuracyMeters.Value).ToString(CultureInfo.InvariantCulture) + " m)";
                    }
                    if (runtime.LocationTimestamp.HasValue)
                    {
                        location += " at " + runtime.LocationTimestamp.Value.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture);
                    }
                    AppendLine(sb, "Location", location);
                }
                else
                {
                    // With no coordinates, the reason is listed instead, and only if the runtime
                    // gave one.
                    AppendLine(sb, "Location unavailable", runtime.LocationUnavailableReason);
                }
            }

            sb.AppendLine().AppendLine("## QI areas");
            // With no areas the model is told plainly that QI data is out of reach, and no area
            // list or link instructions follow.
            if (Config.Areas.Count == 0)
            {
                sb.AppendLine("No QI areas are available: you cannot search or change QI data.");
            }
            else
            {
                foreach (var area in Config.Areas)
                {
                    // Search is listed for every area. Insert, update and delete are listed only
                    // where the area's flags allow them, matching the checks in WriteAsync.
                    var can = new List<string> { "search" };
                    if (area.CanInsert) can.Add("insert");
                    if (area.CanUpdate) can.Add("update");
                    if (area.CanDelete) can.Add("delete");
                    sb.Append("- ").Append(area.Name);
                    if (!string.IsNullOrWhiteSpace(area.Description))
                    {
                        // Descriptions are flattened to one line so they do not break the bullet
                        // list.
                        sb.Append(": ").Append(OneLine(area.Description));
                    }
                    sb.Append(" (").Append(string.Join(", ", can)).AppendLine(")");
                }
                // The label named here must be the one RecordLink writes, so the model can
                // recognize the links in search results and copy them unchanged.
                sb.Append("qi_search lists each record with its masterId and a Markdown link labelled \"").Append(linkBuilder.Label)
                  .AppendLine("\". When you mention a record, copy its link unchanged; use the masterId for qi_update and qi_delete.");
            }
            // Removes the final line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static void AppendLine(StringBuilder sb, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                sb.Append("- ").Append(name).Append(": ").AppendLine(OneLine(value));
            }
        }

        private static string Join(params string[] parts) =>
            string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

        #endregion

        #region Chat-completions request

        private async Task<ChatResponse> PostAsync(Configuration configuration, bool lastRound, CancellationToken ct)
        {
            // Trailing slashes are removed before the path is added. Example: a base ending in
            // "/v1/" becomes ".../v1/chat/completions".
            string url = configuration.AIServerURL.Trim().TrimEnd('/') + "/chat/completions";
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    // Without a key the request goes out with no Authorization header.
                    if (!string.IsNullOrEmpty(configuration.AIAPIKey))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", configuration.AIAPIKey);
                    }
                    // The body is built from the whole conversation at the moment of this round,
                    // as UTF-8 JSON bytes.
                    var content = new ByteArrayContent(BuildRequestBody(configuration.AIModelName, lastRound));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                    request.Content = content;

                    using (var response = await httpClient.SendAsync(request, ct))
                    {
                        // The body is read even on failure, so the server's error text can go into
                        // the message.
                        string text = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                        {
                            // Example: status 401 with the body {"error":{"message":"bad key"}}
                            // gives "the AI server answered HTTP 401 Unauthorized: bad key".
                            string error = "the AI server answered HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ErrorDetail(text);
                            CorePCL.Log.WriteLine("[AIChatEngine] " + url + ": " + error);
                            return new ChatResponse { Success = false, ErrorMessage = error };
                        }
                        // ParseResponse throws JsonException on a body that is not JSON. The catch
                        // below turns that into a readable error.
                        var parsed = ParseResponse(text);
                        if (!parsed.Success)
                        {
                            CorePCL.Log.WriteLine("[AIChatEngine] " + url + ": " + parsed.ErrorMessage);
                        }
                        return parsed;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine("[AIChatEngine] " + url + ": " + ex);
                // Exception types become short sentences for the user. For connection failures,
                // the innermost exception usually holds the concrete network reason.
                string error = ex is TaskCanceledException ? "the AI server did not answer in time."
                    : ex is JsonException ? "the AI server's answer is not valid JSON (" + ex.Message + ")."
                    : ex is HttpRequestException ? "the AI server could not be reached (" + Innermost(ex).Message + ")."
                    : ex.GetType().Name + ": " + ex.Message;
                return new ChatResponse { Success = false, ErrorMessage = error };
            }
        }

        private static Exception Innermost(Exception ex)
        {
            // Follows InnerException to the end of the chain and returns the last exception.
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        /// <summary>
        /// The error message of an OpenAI-style error body ({"error":{"message":…}}), or the start
        /// of the body.
        /// </summary>
        private static string ErrorDetail(string body)
        {
            // An empty body adds nothing to the HTTP error text.
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }
            try
            {
                using (var doc = JsonDocument.Parse(body))
                {
                    if (TryGet(doc.RootElement, "error", out var error))
                    {
                        // "error" may be a plain string, an object with a string "message", or
                        // anything else, which is written as its raw JSON.
                        string message = error.ValueKind == JsonValueKind.String ? error.GetString()
                            : TryGet(error, "message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()
                            : error.GetRawText();
                        return ": " + message;
                    }
                }
            }
            catch (JsonException)
            {
            }
            // This is reached when the body is not JSON or has no "error" property. Example: a
            // 500-character HTML page becomes its first 300 characters on one line, followed by
            // "…".
            body = OneLine(body);
            return ": " + (body.Length > 300 ? body.Substring(0, 300) + "…" : body);
        }

        /// <summary>
        /// {"model","messages":[…],"tools":[…]}; on the last round tool_choice "none" asks for a
        /// plain answer.
        /// </summary>
        private byte[] BuildRequestBody(string model, bool lastRound)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    writer.WriteStartObject();
                    writer.WriteString("model", model);
                    writer.WriteStartArray("messages");
                    foreach (var message in conversation)
                    {
                        WriteMessage(writer, message);
                    }
                    writer.WriteEndArray();
                    // Tools are omitted when there are none. tool_choice is only written inside
                    // this block, so it never appears without tools.
                    if (tools.Count > 0)
                    {
                        writer.WriteStartArray("tools");
                        foreach (var tool in tools)
                        {
                            writer.WriteStartObject();
                            writer.WriteString("type", "function");
                            writer.WriteStartObject("function");
                            writer.WriteString("name", tool.Name);
                            writer.WriteString("description", tool.Description ?? string.Empty);
                            writer.WritePropertyName("parameters");
                            // Parameters are serialized by their runtime type, so all their
                            // properties are written. A tool without parameters gets
                            // {"type":"object"}.
                            JsonSerializer.Serialize(writer, tool.Parameters ?? new Dictionary<string, object> { ["type"] = "object" }, tool.Parameters?.GetType() ?? typeof(Dictionary<string, object>));
                            writer.WriteEndObject();
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                        // On the last round the server is asked not to call tools, so
                        // SendMessageAsync can still get a final answer.
                        if (lastRound)
                        {
                            writer.WriteString("tool_choice", "none");
                        }
                    }
                    writer.WriteEndObject();
                }
                return stream.ToArray();
            }
        }

        private void WriteMessage(Utf8JsonWriter writer, ChatMessage message)
        {
            writer.WriteStartObject();
            writer.WriteString("role", message.Role);
            string content = message.Content ?? string.Empty;
            // Example: contextText "Order 12 open" and content "ship it" are sent as "Context –
            // what the user sees in the app now:\nOrder 12 open\n\nUser message:\nship it". The
            // stored content stays "ship it".
            if (message == contextMessage && contextText != null)
            {
                content = "Context – what the user sees in the app now:\n" + contextText + "\n\nUser message:\n" + content;
            }
            bool hasToolCalls = message.ToolCalls != null && message.ToolCalls.Count > 0;
            // An assistant message that only calls tools and has no text is sent with content null
            // instead of an empty string.
            if (hasToolCalls && content.Length == 0)
            {
                writer.WriteNull("content");
            }
            else
            {
                writer.WriteString("content", content);
            }
            // Only tool messages have a ToolCallId. It links each result to the call it answers.
            if (message.ToolCallId != null)
            {
                writer.WriteString("tool_call_id", message.ToolCallId);
            }
            if (hasToolCalls)
            {
                writer.WriteStartArray("tool_calls");
                foreach (var call in message.ToolCalls)
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", call.Id);
                    writer.WriteString("type", "function");
                    writer.WriteStartObject("function");
                    writer.WriteString("name", call.FunctionName);
                    // Calls with no arguments are sent back as "{}", so the arguments field is
                    // always a JSON object text.
                    writer.WriteString("arguments", string.IsNullOrEmpty(call.Arguments) ? "{}" : call.Arguments);
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Reads choices[0].message.content (a string, or an array of {"text"} parts),
        /// choices[0].message.tool_calls, choices[0].finish_reason and usage.
        /// </summary>
        private static ChatResponse ParseResponse(string json)
        {
            // Throws JsonException on a body that is not JSON. PostAsync catches it.
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                // A body with "error" and without "choices" counts as a failure even when the HTTP
                // status was a success.
                if (TryGet(root, "error", out _) && !TryGet(root, "choices", out _))
                {
                    return new ChatResponse { Success = false, ErrorMessage = "the AI server reported an error" + ErrorDetail(json) };
                }
                if (!TryGet(root, "choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                {
                    return new ChatResponse { Success = false, ErrorMessage = "the AI server's answer has no choices." };
                }
                // Only the first choice is read. Any other choices are ignored.
                var choice = choices[0];
                // ToolCalls starts as an empty list, never null, so callers can loop over it
                // without a check.
                var response = new ChatResponse { Success = true, ToolCalls = new List<ToolCall>() };
                if (TryGet(choice, "finish_reason", out var finish) && finish.ValueKind == JsonValueKind.String)
                {
                    response.FinishReason = finish.GetString();
                }
                if (TryGet(choice, "message", out var message))
                {
                    if (TryGet(message, "content", out var content))
                    {
                        // A null content fails TryGet and leaves Message null. SendMessageAsync
                        // then uses an empty string.
                        response.Message = ContentText(content);
                    }
                    if (TryGet(message, "tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
                    {
                        int index = 0;
                        foreach (var call in calls.EnumerateArray())
                        {
                            // The counter goes up before the checks below, so fallback ids follow
                            // the position in the array. Example: the third entry without an id
                            // gets "call_3".
                            index++;
                            // Entries without a function name are skipped, because there would be
                            // nothing to run.
                            if (!TryGet(call, "function", out var function) || !TryGet(function, "name", out var name) || name.ValueKind != JsonValueKind.String)
                            {
                                continue;
                            }
                            string arguments = null;
                            if (TryGet(function, "arguments", out var args))
                            {
                                // Arguments given as a string are kept as they are. An object is
                                // kept as its raw JSON text. JSON null stays null, which is later
                                // written as "{}".
                                arguments = args.ValueKind == JsonValueKind.String ? args.GetString()
                                    : args.ValueKind == JsonValueKind.Null ? null
                                    : args.GetRawText();
                            }
                            // An empty or missing id falls back to "call_" plus the position, so
                            // every tool message still has a tool_call_id.
                            string id = TryGet(call, "id", out var idElement) && idElement.ValueKind == JsonValueKind.String ? idElement.GetString() : null;
                            response.ToolCalls.Add(new ToolCall
                            {
                                Id = string.IsNullOrEmpty(id) ? "call_" + index.ToString(CultureInfo.InvariantCulture) : id,
                                FunctionName = name.GetString(),
                                Arguments = arguments,
                            });
                        }
                    }
                }
                // Tool calls are counted only after the skips above, so a response whose entries
                // are all invalid is treated as a plain answer.
                response.HasToolCalls = response.ToolCalls.Count > 0;
                // Without usage, Usage stays null and the turn's token count adds nothing.
                if (TryGet(root, "usage", out var usage))
                {
                    response.Usage = new TokenUsage
                    {
                        PromptTokens = IntOf(usage, "prompt_tokens"),
                        CompletionTokens = IntOf(usage, "completion_tokens"),
                        TotalTokens = IntOf(usage, "total_tokens"),
                    };
                }
                return response;
            }
        }

        private static string ContentText(JsonElement content)
        {
            // Content may be a string or an array of parts. Any other kind, such as a number,
            // reads as empty text.
            switch (content.ValueKind)
            {
                case JsonValueKind.String:
                    return content.GetString();
                case JsonValueKind.Array:
                    var sb = new StringBuilder();
                    // Parts may be plain strings or objects with a string "text". Other parts are
                    // skipped, and the texts are joined with no separator.
                    foreach (var part in content.EnumerateArray())
                    {
                        if (part.ValueKind == JsonValueKind.String)
                        {
                            sb.Append(part.GetString());
                        }
                        else if (TryGet(part, "text", out var text) && text.ValueKind == JsonValueKind.String)
                        {
                            sb.Append(text.GetString());
                        }
                    }
                    return sb.ToString();
                default:
                    return string.Empty;
            }
        }

        private static bool TryGet(JsonElement element, string name, out JsonElement value)
        {
            // A property holding JSON null counts as missing. A non-object element never has
            // properties, so the call returns false instead of throwing.
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null)
            {
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Returns 0 when the property is missing, not a number, or too large for an int.
        /// </summary>
        private static int IntOf(JsonElement element, string name) =>
            TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) ? number : 0;

        #endregion

        #region Tools

        /// <summary>
        /// Every outcome, including errors, goes back to the model as the tool message text. Only
        /// cancellation by the caller's token goes up to SendMessageAsync.
        /// </summary>
        private async Task<string> RunToolAsync(ToolCall call, CancellationToken ct)
        {
            // Tool names must match exactly, case included. An unknown name gets the list of
            // available tools so the model can correct itself.
            var tool = tools.FirstOrDefault(t => t.Name == call.FunctionName);
            if (tool == null)
            {
                string available = tools.Count == 0 ? "none" : string.Join(", ", tools.Select(t => t.Name));
                return "Unknown tool \"" + call.FunctionName + "\". Available tools: " + available + ". Nothing was done.";
            }
            // A non-null text from the validator is returned to the model as it is, and the tool
            // is not run.
            string invalid = ToolArgs.Validate(call.FunctionName, call.Arguments, tool.Parameters);
            if (invalid != null)
            {
                return invalid;
            }

            // Arguments that cannot be read give an empty dictionary, so the checks below report
            // missing values instead of failing on null.
            var args = call.GetArguments() ?? new Dictionary<string, JsonElement>();
            try
            {
                // A tool that is in the list but has no case here falls to the default and does
                // nothing.
                switch (call.FunctionName)
                {
                    case "qi_search":
                        return await SearchAsync(args);
                    case "send_email":
                    {
                        // Every messaging tool needs at least one recipient from Recipients. A
                        // missing or empty "to" is reported back without calling the bridge.
                        var to = Recipients(args);
                        if (to.Count == 0)
                        {
                            return "send_email needs at least one recipient address in \"to\". Nothing was done.";
                        }
                        // A null result from the bridge is sent to the model as empty text.
                        return await bridge.ComposeEmailAsync(to, Text(args, "subject"), Text(args, "body")) ?? string.Empty;
                    }
                    case "send_sms":
                    {
                        var to = Recipients(args);
                        if (to.Count == 0)
                        {
                            return "send_sms needs at least one phone number in \"to\". Nothing was done.";
                        }
                        return await bridge.ComposeSmsAsync(to, Text(args, "body")) ?? string.Empty;
                    }
                    case "make_call":
                    {
                        var to = Recipients(args);
                        if (to.Count == 0)
                        {
                            return "make_call needs a phone number in \"to\". Nothing was done.";
                        }
                        // Only the first number is dialed, even when "to" lists several.
                        return bridge.OpenPhoneDialer(to[0]) ?? string.Empty;
                    }
                    case "qi_insert":
                        return await WriteAsync(WriteOperation.Insert, call.FunctionName, args);
                    case "qi_update":
                        return await WriteAsync(WriteOperation.Update, call.FunctionName, args);
                    case "qi_delete":
                        return await WriteAsync(WriteOperation.Delete, call.FunctionName, args);
                    default:
                        return "The tool \"" + call.FunctionName + "\" cannot be run here. Nothing was done.";
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine("[AIChatEngine] Tool " + call.FunctionName + " failed: " + ex);
                // The exception type and message go back to the model, and the full exception goes
                // to the log.
                return call.FunctionName + " failed: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// qi_search: the records of the area's first dataset whose visible text contains the
        /// query.
        /// </summary>
        private async Task<string> SearchAsync(Dictionary<string, JsonElement> args)
        {
            // An unknown area name gets the list of all areas, because every area allows search.
            var area = Config.FindArea(Text(args, "area"));
            if (area == null)
            {
                return UnknownArea(Text(args, "area"), Config.Areas, "search");
            }
            // The query is made one line, because it is sent inside the search filter.
            string query = OneLine(Text(args, "query")).Trim();
            if (query.Length == 0)
            {
                return "The query is empty; give keywords to search for. Nothing was searched.";
            }

            var definition = await LoadDefinitionAsync(area);
            if (definition.Error != null)
            {
                return definition.Error;
            }
            var datasetDef = definition.Dataset;

            // The filter uses the id of the definition's first dataset, so the matching dataset is
            // the one searched.
            var found = await QueryAsync(area, datasetDef.DSPFID, query);
            if (found.Error != null)
            {
                return found.Error;
            }
            // The last area is recorded on every successful query, even one that finds nothing.
            LastFunctionId = area.FunctionId;
            LastViewFunctionId = area.ViewFunctionId;

            var fieldDefs = datasetDef.Header.FieldDefs;
            var records = found.Dataset.Records ?? new List<Record>();
            // The larger of the server's count and the records returned is used. Example: a count
            // of 120 with no records sent gives the "too many to list" answer.
            int total = Math.Max(found.Dataset.RecordCount, records.Count);

            if (total == 0)
            {
                return "No records found.";
            }
            if (records.Count == 0)
            {
                return total + " records match \"" + query + "\" in area \"" + area.Name
                    + "\", too many to list. Search again with more specific keywords.";
            }

            // Links open the area's view form when it has one, and the area's own form otherwise.
            string viewFunctionId = area.ViewFunctionId ?? area.FunctionId;
            var sb = new StringBuilder();
            sb.Append("Found ").Append(total).Append(" record(s) in area \"").Append(area.Name).Append("\" for \"").Append(query).AppendLine("\":");
            int number = 0;
            foreach (var record in records.Take(MaxListedRecords))
            {
                number++;
                // Only visible, non-empty, non-blob values appear, each shown as "Label: caption".
                // A record with none of them shows "(no visible values)".
                var values = VisibleValues(record, fieldDefs).Select(v => v.Label + ": " + v.Value).ToList();
                sb.Append(number).Append(". ").Append(values.Count == 0 ? "(no visible values)" : string.Join("; ", values));
                if (!string.IsNullOrEmpty(record.RecID))
                {
                    // Records without a RecID are listed with no masterId and no link, so the
                    // model cannot update or delete them.
                    sb.Append(" — masterId: ").Append(record.RecID).Append(" — ").Append(linkBuilder.RecordLink(viewFunctionId, record.RecID));
                }
                sb.AppendLine();
            }
            // This compares against the records actually returned, not the server's total, which
            // was given in the first line.
            if (records.Count > MaxListedRecords)
            {
                sb.Append("Showing the first ").Append(MaxListedRecords).Append(" of ").Append(records.Count).AppendLine(" records; search with more specific keywords to see others.");
            }
            return sb.ToString().TrimEnd();
        }

        private async Task<(Dataset Dataset, string Error)> QueryAsync(QiArea area, string dspfid, string text)
        {
            // The filter is "DSPFID=text". On success the dataset with that id is used, then the
            // first dataset, and finally an empty Dataset, which reads as no records.
            var result = await session.GetFormAsync(area.FunctionId, null, false, true, dspfid + "=" + text);
            if (!result.IsOK() || result.Form == null)
            {
                return (null, "The search in area \"" + area.Name + "\" failed: " + ServerError(result));
            }
            var datasets = result.Form.DataModule?.Datasets ?? new List<Dataset>();
            return (datasets.Find(d => d.DSPFID == dspfid) ?? datasets.FirstOrDefault() ?? new Dataset(), null);
        }

        /// <summary>
        /// The area's form definition (loaded once per function id) and its first dataset, which
        /// must have a header.
        /// </summary>
        private async Task<(Form Form, Dataset Dataset, string Error)> LoadDefinitionAsync(QiArea area)
        {
            // Only successful loads are cached, so an area whose form failed to load is tried
            // again on its next call.
            if (!definitions.TryGetValue(area.FunctionId, out var form))
            {
                var result = await session.GetFormAsync(area.FunctionId, null, true, false);
                if (!result.IsOK() || result.Form == null)
                {
                    return (null, null, "The form of area \"" + area.Name + "\" (" + area.FunctionId + ") could not be loaded: " + ServerError(result));
                }
                form = result.Form;
                definitions[area.FunctionId] = form;
            }
            // Only the first dataset is used. It needs both a header, for field definitions, and a
            // DSPFID, for queries and for finding it again when saving.
            var dataset = form.DataModule?.Datasets?.FirstOrDefault();
            if (dataset?.Header == null || string.IsNullOrEmpty(dataset.DSPFID))
            {
                return (form, null, "The form of area \"" + area.Name + "\" (" + area.FunctionId + ") has no dataset to work with.");
            }
            return (form, dataset, null);
        }

        /// <summary>
        /// qi_insert, qi_update and qi_delete: checks the area and fields, asks the user through the
        /// bridge, then saves through QISession.
        /// </summary>
        private async Task<string> WriteAsync(WriteOperation operation, string toolName, Dictionary<string, JsonElement> args)
        {
            // Example: for Update, verb is "update" and allows checks CanUpdate. The same choice
            // drives the error texts and the final answer.
            string verb = operation == WriteOperation.Insert ? "insert" : operation == WriteOperation.Update ? "update" : "delete";
            Func<QiArea, bool> allows = a => operation == WriteOperation.Insert ? a.CanInsert : operation == WriteOperation.Update ? a.CanUpdate : a.CanDelete;
            var area = Config.FindArea(Text(args, "area"));
            // An area that exists but does not allow this operation gets the same answer as an
            // unknown one, listing only the areas that allow it.
            if (area == null || !allows(area))
            {
                return UnknownArea(Text(args, "area"), Config.Areas.Where(allows), verb);
            }
            // Text never returns null, so Trim is always safe here. Insert has no masterId.
            string masterId = operation == WriteOperation.Insert ? null : Text(args, "masterId").Trim();
            if (operation != WriteOperation.Insert && masterId.Length == 0)
            {
                return toolName + " needs the record's masterId from qi_search. Nothing was done.";
            }

            var definition = await LoadDefinitionAsync(area);
            if (definition.Error != null)
            {
                return definition.Error + " Nothing was done.";
            }

            var changes = new List<(FieldDef FieldDef, string Label, string Value)>();
            // Delete needs no fields, so its changes list stays empty and the confirmation shows
            // no values.
            if (operation != WriteOperation.Delete)
            {
                if (!ToolArgs.TryReadFields(args, "fields", out var given))
                {
                    return "\"fields\" must be a JSON object mapping field label to value. Nothing was done.";
                }
                // An area without a definition for this operation gets an empty one. Every given
                // field is then unknown and the allowed list reads "none".
                var operationDef = (operation == WriteOperation.Insert ? area.InsertDef : area.UpdateDef) ?? new QiOperationDef();
                string allowed = operationDef.Fields.Count == 0 ? "none" : string.Join(", ", operationDef.Fields.Select(f => f.Label));
                // All unknown keys are reported together, with the allowed labels, before anything
                // is written.
                var unknown = given.Keys.Where(k => operationDef.FindField(k) == null).ToList();
                if (unknown.Count > 0)
                {
                    return "Unknown field(s) for " + toolName + " in area \"" + area.Name + "\": " + string.Join(", ", unknown.Select(k => "\"" + k + "\""))
                        + ". Allowed fields: " + allowed + ". Nothing was done.";
                }
                var values = new Dictionary<QiOperationField, string>();
                foreach (var pair in given)
                {
                    // If two given keys resolve to the same field, the one enumerated later wins.
                    values[operationDef.FindField(pair.Key)] = pair.Value;
                }
                if (operation == WriteOperation.Insert)
                {
                    // Only inserts check required fields, and a whitespace-only value counts as
                    // missing. Updates change only the fields that are given.
                    var missing = operationDef.Fields.Where(f => f.Required && (!values.TryGetValue(f, out var v) || string.IsNullOrWhiteSpace(v))).ToList();
                    if (missing.Count > 0)
                    {
                        return "Missing required field(s) for " + toolName + " in area \"" + area.Name + "\": " + string.Join(", ", missing.Select(f => f.Label)) + ". Nothing was done.";
                    }
                }
                // An empty "fields" object is rejected so the user is never asked to confirm a
                // write that changes nothing.
                if (values.Count == 0)
                {
                    return toolName + " got no fields to write. Allowed fields: " + allowed + ". Nothing was done.";
                }
                foreach (var pair in values)
                {
                    // The operation field's label is matched against the form header. A match
                    // fails when the area's definition and the QI form disagree.
                    var fieldDef = FindFieldDef(definition.Dataset.Header, pair.Key.Label);
                    if (fieldDef == null)
                    {
                        return "The field \"" + pair.Key.Label + "\" of area \"" + area.Name + "\" is not in its QI form " + area.FunctionId + ". Nothing was done.";
                    }
                    // Enum captions are turned into stored values here, so the confirmation shows
                    // exactly what will be saved.
                    changes.Add((fieldDef, pair.Key.Label, StoredValue(fieldDef, pair.Value)));
                }
            }

            // The user confirms the values that are actually stored, after enum conversion, each
            // shown with its label.
            var request = new WriteConfirmationRequest
            {
                Operation = operation,
                AreaName = area.Name,
                MasterId = masterId,
                Fields = changes.Select(c => (c.Label, c.Value)).ToList(),
            };
            bool confirmed;
            try
            {
                // The write happens only after the user says yes. A bridge that fails to ask is
                // treated as a refusal.
                confirmed = await bridge.ConfirmWriteAsync(request);
            }
            catch (Exception ex)
            {
                CorePCL.Log.WriteLine("[AIChatEngine] Write confirmation failed: " + ex);
                return "The " + verb + " could not be confirmed by the user here (" + ex.GetType().Name + "), so it was NOT done. Tell the user to make the change in the form.";
            }
            if (!confirmed)
            {
                return "The user did not confirm the " + verb + "; it was NOT done.";
            }

            // The form is loaded again after the user confirms, for the record (masterId) or with
            // null for a new one, and the save then sends this fresh copy.
            var loaded = await session.GetFormAsync(area.FunctionId, masterId, true, true);
            if (!loaded.IsOK() || loaded.Form?.DataModule == null)
            {
                return "The form of area \"" + area.Name + "\" could not be loaded: " + ServerError(loaded) + ". Nothing was written.";
            }
            var form = loaded.Form;
            // The dataset is matched by the id of the definition's dataset, so the changes go to
            // the same dataset the fields were checked against.
            var dataset = form.DataModule.Datasets.Find(d => d.DSPFID == definition.Dataset.DSPFID);
            if (dataset == null)
            {
                return "The form of area \"" + area.Name + "\" came without its dataset " + definition.Dataset.DSPFID + ". Nothing was written.";
            }
            if (dataset.Header == null)
            {
                // When the loaded dataset comes without a header, the cached definition's header
                // fills it in.
                dataset.Header = definition.Dataset.Header;
            }

            Record record;
            if (operation == WriteOperation.Insert)
            {
                // FormHelper makes the new record for this dataset. The field values are set on it
                // below.
                record = FormHelper.InsertRecord(null, dataset);
            }
            else
            {
                // The update or delete targets the loaded record with the given masterId.
                record = dataset.Records.Find(r => r.RecID == masterId);
                if (record == null)
                {
                    // Not among the loaded records (e.g. a list too long to send): the save names it by RecID.
                    record = new Record { RecID = masterId, MasterIDParent = dataset.MasterIDParent, Update = 1, Delete = 1 };
                    dataset.Records.Add(record);
                }
            }
            if (operation == WriteOperation.Delete)
            {
                // A delete only marks the record's event. No field values are changed.
                record.Event = Record.RecordEventEnum.Delete;
            }
            else
            {
                foreach (var change in changes)
                {
                    // Each change is written through its form field definition, and this is
                    // expected to update the record's Event.
                    record.SetFieldValue(change.FieldDef, change.Value);
                }
                // An Event still at None means no value differed from what is stored, so the save
                // is skipped.
                if (record.Event == Record.RecordEventEnum.None)
                {
                    return "Record " + masterId + " in area \"" + area.Name + "\" already has these values; nothing was changed.";
                }
            }

            // The whole reloaded form is sent, and the marked record carries the change.
            var saved = await session.SetDataAsync(form);
            if (!saved.IsOK())
            {
                return "QI did not " + verb + " the record: " + ServerError(saved);
            }
            // The last area changes only after a successful save. A refused or failed write leaves
            // it as it was.
            LastFunctionId = area.FunctionId;
            LastViewFunctionId = area.ViewFunctionId;

            string viewFunctionId = area.ViewFunctionId ?? area.FunctionId;
            string changed = string.Join("; ", changes.Select(c => c.Label + " = " + c.Value));
            switch (operation)
            {
                case WriteOperation.Insert:
                    // The new masterId is taken from the first record of the matching dataset in
                    // the server's answer. When it is missing, the answer has no id and no link.
                    string newId = saved.Form?.DataModule?.Datasets?.Find(d => d.DSPFID == dataset.DSPFID)?.Records?.FirstOrDefault()?.RecID;
                    return "Inserted a new record into area \"" + area.Name + "\""
                        + (string.IsNullOrEmpty(newId) ? string.Empty : " — masterId: " + newId + " — " + linkBuilder.RecordLink(viewFunctionId, newId))
                        + ". Values: " + changed;
                case WriteOperation.Update:
                    // Updates link the changed record, so the model can pass the link on as it is.
                    return "Updated record " + masterId + " in area \"" + area.Name + "\" — " + linkBuilder.RecordLink(viewFunctionId, masterId) + ". Changed: " + changed;
                default:
                    return "Deleted record " + masterId + " from area \"" + area.Name + "\".";
            }
        }

        private static FieldDef FindFieldDef(Header header, string label)
        {
            var fieldDefs = header?.FieldDefs ?? new List<FieldDef>();
            string wanted = label?.Trim();
            // The form label is matched first, trimmed and without regard to case. If none
            // matches, the field name is tried the same way.
            return fieldDefs.Find(fd => string.Equals(fd.Label?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                ?? fieldDefs.Find(fd => string.Equals(fd.Name, wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// For an enum field a caption given instead of a stored value is turned into that value;
        /// everything else is stored as given.
        /// </summary>
        private static string StoredValue(FieldDef fieldDef, string value)
        {
            // Example: Values "1,2,3" and DisplayValues "Low,Medium,High". "high" gives "3", "2"
            // stays "2", and "Urgent" matches neither and is kept as given.
            value = value ?? string.Empty;
            // Only enum fields with both lists are converted. All other values are stored exactly
            // as the model gave them.
            if (fieldDef.Type != FieldDef.DataTypeEnum.Enumerator || string.IsNullOrEmpty(fieldDef.Values) || string.IsNullOrEmpty(fieldDef.DisplayValues))
            {
                return value;
            }
            var stored = fieldDef.Values.Split(',');
            // Stored values are compared as split, without trimming, so a list like "1, 2" only
            // matches "1".
            if (stored.Contains(value.Trim()))
            {
                return value.Trim();
            }
            var captions = fieldDef.DisplayValues.Split(',');
            int index = Array.FindIndex(captions, c => string.Equals(c.Trim(), value.Trim(), StringComparison.CurrentCultureIgnoreCase));
            // A caption at a position with no stored value keeps the given text.
            return index >= 0 && index < stored.Length ? stored[index] : value;
        }

        private static string UnknownArea(string name, IEnumerable<QiArea> areas, string verb)
        {
            // Example: name "Tasks", verb "delete" and no deletable areas give "Area \"Tasks\" is
            // not one where you can delete. Areas that allow it: none. Nothing was done."
            var names = areas.Select(a => a.Name).ToList();
            return "Area \"" + name + "\" is not one where you can " + verb + ". Areas that allow it: "
                + (names.Count == 0 ? "none" : string.Join(", ", names)) + ". Nothing was done.";
        }

        /// <summary>
        /// The record's non-empty values of the fields a user sees, as (label, display text).
        /// </summary>
        private static IEnumerable<(string Label, string Value)> VisibleValues(Record record, List<FieldDef> fieldDefs)
        {
            foreach (var fieldDef in fieldDefs ?? new List<FieldDef>())
            {
                // Hidden fields, blob fields and fields without a name are never shown to the
                // model.
                if (fieldDef == null || fieldDef.Hidden != 0 || fieldDef.Type == FieldDef.DataTypeEnum.Blob || string.IsNullOrEmpty(fieldDef.Name))
                {
                    continue;
                }
                // A field is skipped only when the record reports its value as not visible.
                if (record.IsFieldValueVisible(fieldDef.Name) == false)
                {
                    continue;
                }
                // The stored value becomes its caption, is flattened to one line and trimmed.
                // Empty results are skipped.
                string value = OneLine(Display(fieldDef, record.GetFieldValue(fieldDef.Name))).Trim();
                if (value.Length == 0)
                {
                    continue;
                }
                if (value.Length > MaxValueLength)
                {
                    value = value.Substring(0, MaxValueLength) + "…";
                }
                // The label is used when there is one, otherwise the field name.
                yield return (string.IsNullOrEmpty(fieldDef.Label) ? fieldDef.Name : fieldDef.Label, value);
            }
        }

        /// <summary>
        /// The text a user sees for a stored value: enum values and set bits become their captions.
        /// </summary>
        private static string Display(FieldDef fieldDef, string value)
        {
            // Without a value or without both lists, the value is shown as stored, and null
            // becomes empty.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(fieldDef.Values) || string.IsNullOrEmpty(fieldDef.DisplayValues))
            {
                return value ?? string.Empty;
            }
            var stored = fieldDef.Values.Split(',');
            var captions = fieldDef.DisplayValues.Split(',');
            // Each stored value names a bit position. Example: Values "0,2", DisplayValues "A,C"
            // and value "5" (binary 101) give "A, C". Positions outside 0 to 62 are ignored.
            if (fieldDef.Type == FieldDef.DataTypeEnum.Set && long.TryParse(value, out long bits))
            {
                var set = new List<string>();
                for (int i = 0; i < stored.Length && i < captions.Length; i++)
                {
                    if (int.TryParse(stored[i], out int bit) && bit >= 0 && bit < 63 && (bits & (1L << bit)) != 0)
                    {
                        set.Add(captions[i]);
                    }
                }
                return string.Join(", ", set);
            }
            // A set value that is not a number falls through to this check and, since it is not an
            // enumerator, is shown as stored.
            if (fieldDef.Type == FieldDef.DataTypeEnum.Enumerator)
            {
                // Matched exactly, without trimming. Example: Values "1,2,3" with captions
                // "Low,Medium,High" show "2" as "Medium".
                int index = Array.IndexOf(stored, value);
                return index >= 0 && index < captions.Length ? captions[index] : value;
            }
            return value;
        }

        /// <summary>
        /// "to" as a list: an array of strings, or one string holding addresses separated by
        /// commas or semicolons.
        /// </summary>
        private static List<string> Recipients(Dictionary<string, JsonElement> args)
        {
            var result = new List<string>();
            if (!args.TryGetValue("to", out var to))
            {
                return result;
            }
            // Array elements that are not strings are used as raw JSON text. A single number is
            // used as its text, and other kinds, such as an object, give no recipient.
            IEnumerable<string> items = to.ValueKind == JsonValueKind.Array
                ? to.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText())
                : new[] { to.ValueKind == JsonValueKind.String ? to.GetString() : to.ValueKind == JsonValueKind.Number ? to.GetRawText() : null };
            foreach (var item in items.Where(i => i != null))
            {
                // Example: "a, b;c" gives ["a", "b", "c"]. Empty pieces between separators are
                // dropped.
                result.AddRange(item.Split(',', ';').Select(s => s.Trim()).Where(s => s.Length > 0));
            }
            return result;
        }

        /// <summary>
        /// A string argument; numbers and booleans as their JSON text; empty when absent or null.
        /// </summary>
        private static string Text(Dictionary<string, JsonElement> args, string key)
        {
            // A missing key and JSON null both give an empty string, so callers can trim or test
            // length without a null check.
            if (!args.TryGetValue(key, out var value))
            {
                return string.Empty;
            }
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString() ?? string.Empty;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return string.Empty;
                default:
                    // Numbers, booleans, objects and arrays come back as their raw JSON text, for
                    // example 42 as "42".
                    return value.GetRawText();
            }
        }

        private static string ServerError(QISession.Result result)
        {
            // A missing result is reported as "no answer".
            if (result == null)
            {
                return "no answer";
            }
            string message = result.Exception?.Message;
            // The exception message comes with the status in parentheses. Without a message, the
            // status alone is used.
            return string.IsNullOrEmpty(message) ? result.Status.ToString() : message + " (" + result.Status + ")";
        }

        /// <summary>
        /// "\r\n" becomes one space, not two, and any lone "\r" or "\n" also becomes a space. Null
        /// becomes empty.
        /// </summary>
        private static string OneLine(string text) =>
            (text ?? string.Empty).Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

        #endregion
    }
}
