/*
 * Base class for ASP.NET WebSocket handlers. It accepts the upgrade, reassembles incoming frames
 * into whole messages and passes each message to OnMessageReceived if it is text, or to
 * OnBinaryReceived otherwise. The receive loop awaits each handler call before reading further, so
 * messages on one connection are processed in order. SendAsync writes through the same socket as a
 * single text frame.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebSockets;

using Fenrivo.WebForms.QI;

namespace Fenrivo.WebForms
{
    public abstract class WebSocketHandlerBase : IHttpHandler
    {
        protected WebSocket Socket { get; private set; }
        protected HttpContext Context { get; private set; }
        protected Controller Controller { get; private set; }

        public void ProcessRequest(HttpContext context)
        {
            // Requests that are not WebSocket upgrades are ignored with no response body.
            if (!context.IsWebSocketRequest) return;
            Context = context;
            // The controller is resolved while the HttpContext is still the request's context,
            // before the socket handler runs asynchronously.
            Controller = Controller.GetCurrentController(Context, true);
            context.AcceptWebSocketRequest(HandleWebSocket);
        }

        private async Task HandleWebSocket(AspNetWebSocketContext wsContext)
        {
            Socket = wsContext.WebSocket;
            var buffer = new ArraySegment<byte>(new byte[4 * 1024]);

            while (Socket.State == WebSocketState.Open)
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    // Messages larger than 4 KB arrive in several receives and are appended to ms;
                    // for example, a 10 KB message arrives as 4096, 4096 and 2048 bytes.
                    do
                    {
                        result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Answers the client's close frame with a normal closure and ends the
                            // handler.
                            await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                            return;
                        }
                        ms.Write(buffer.Array, buffer.Offset, result.Count);
                    } while (!result.EndOfMessage);

                    // Rewinds so the reader or ToArray sees the whole message from its first byte.
                    ms.Seek(0, SeekOrigin.Begin);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        using (var reader = new StreamReader(ms, Encoding.UTF8))
                        {
                            string message = reader.ReadToEnd();
                            await OnMessageReceived(message);
                        }
                    }
                    else
                    {
                        var data = ms.ToArray();
                        await OnBinaryReceived(data);
                    }
                }
            }
        }

        protected abstract Task OnMessageReceived(string message);
        protected abstract Task OnBinaryReceived(byte[] data);

        public async Task SendAsync(byte[] data)
        {
            await SendAsync(new ArraySegment<byte>(data));
        }

        public async Task SendAsync(ArraySegment<byte> data)
        {
            // Always sends as one complete text frame, even for binary data.
            await Socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
        }



        /// <summary>
        /// False makes ASP.NET create a new handler for each request, so Socket, Context and
        /// Controller belong to a single connection.
        /// </summary>
        public bool IsReusable => false;
    }
}
