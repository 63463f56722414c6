/*
 * Serves AI chat over a WebSocket. Each text message is parsed as JSON and dispatched on its type
 * field. A "request" hands its context and text to Controller.AIChatData and sends the reply back
 * as JSON. "clearChat" clears that chat, and any other text is echoed back with a prefix. Tool
 * output raised by the chat object during a request is pushed to the same socket as it arrives,
 * and binary frames are echoed unchanged.
 */
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Nito.AsyncEx;
using Fenrivo.WebForms.QI;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace Fenrivo.WebForms
{
    public class AIWebSocketHandler : WebSocketHandlerBase
    {
        public AIWebSocketHandler() : base()
        {
            Fenrivo.WebForms.QI.Controller.WriteToLog("AIWebSocketHandler instance created.", true);
        }

        protected override async Task OnMessageReceived(string message)
        {

            // Deserializing to dynamic lets the type field be compared directly, with no message
            // class.
            dynamic json = JsonConvert.DeserializeObject<object>(message);
            if (json.type == "request")
            {
                await HandleRequest(json);
            }
            else if (json.type == "clearChat")
            {
                HandleClearChat();
            }
            else
            {
                byte[] response = Encoding.UTF8.GetBytes("Server received: " + message);
                await SendAsync(new ArraySegment<byte>(response));
            }
        }

        private async Task HandleRequest(dynamic json)
        {
            string context = json.context;
            string request = json.request;

            AIChatData aiChatData = Controller.AIChatData;
            // Set before sending so that tool output produced while SendMessageAsync runs is
            // written to this socket.
            aiChatData.ToolHandler = ToolHandler;

            aiChatData.SetPendingFormContext(context);

            string aiResult = await aiChatData.SendMessageAsync(request);

            // The reply is wrapped as an object, e.g. {"response":"..."}, so the client reads one
            // property.
            string jsonResult = JsonConvert.SerializeObject(new { response = aiResult });

            await SendAsync(Encoding.UTF8.GetBytes(jsonResult));
        }

        private void ToolHandler(JsonNode json)
        {
            try
            {
                var data = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(json);
                // ToolHandler is synchronous, so AsyncContext.Run blocks until the send finishes.
                // Exceptions are logged here and do not propagate to the caller.
                AsyncContext.Run(() => SendAsync(data));
            }
            catch (Exception ex)
            {
                Fenrivo.WebForms.QI.Controller.WriteToLog(ex);
            }
        }

        private void HandleClearChat()
        {
            Controller.AIChatData.ClearChat();
        }

        protected override async Task OnBinaryReceived(byte[] data)
        {
            // Echo back binary data
            await SendAsync(data);
        }
    }
}
