/*
 * Keeps a static registry of open sockets under generated ids, for sending to one client or to
 * all. Sends go through Send, which holds a per-id semaphore so that writes to one socket never
 * overlap. Broadcast awaits each client in turn, so one slow socket delays the ones after it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fenrivo.WebForms
{
    public static class WebSocketHub
    {
        private static readonly ConcurrentDictionary<string, WebSocket> _clients = new ConcurrentDictionary<string, WebSocket>();
        // A socket takes one send at a time: each id's gate lets the next send wait for the last.
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _sendGates = new ConcurrentDictionary<string, SemaphoreSlim>();

        public static string Register(WebSocket socket)
        {
            // The "N" format gives 32 hex digits with no dashes.
            var id = Guid.NewGuid().ToString("N");
            _clients.TryAdd(id, socket);
            return id;
        }

        public static void Unregister(string id)
        {
            _clients.TryRemove(id, out _);
            // Removes the send gate as well, so a later id never reuses it.
            _sendGates.TryRemove(id, out _);
        }

        public static async Task SendToClient(string id, string message)
        {
            // Unknown ids and sockets that are not open are skipped without an error.
            if (_clients.TryGetValue(id, out var socket) && socket.State == WebSocketState.Open)
            {
                var buffer = Encoding.UTF8.GetBytes(message);
                await Send(id, socket, buffer);
            }
        }

        public static async Task Broadcast(string message)
        {
            var buffer = Encoding.UTF8.GetBytes(message);
            foreach (var kv in _clients)
            {
                var socket = kv.Value;
                if (socket.State == WebSocketState.Open)
                {
                    await Send(kv.Key, socket, buffer);
                }
            }
        }

        private static async Task Send(string id, WebSocket socket, byte[] buffer)
        {
            // The gate is created on first use and allows a single sender at a time.
            var gate = _sendGates.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                // Released in finally so that a failed send does not block later sends to the same
                // id.
                gate.Release();
            }
        }
    }
}
