/*
 * Hosts a WebSocket endpoint that turns each text frame into a command, runs it on Unity's main
 * thread and replies with a JSON envelope that echoes the request's id. The static BroadcastAsync
 * reaches the module through a static field that holds the most recently constructed instance.
 * Until an instance exists, broadcasts are skipped without error. Each connection's subscriptions
 * are kept in a static dictionary keyed by connection id. Subscribe and Unsubscribe fill it,
 * disconnect clears the entry, and each broadcast filters its recipients against it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using EmbedIO.WebSockets;
using GarraDex.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarraDex.WebSockets
{
    /// <summary>
    /// The /ws channel: each text message is a command run on Unity's main thread through
    /// WebSocketCommandRouter and answered as the SendMessage bridge answers; broadcasts go to the
    /// clients subscribed to their type or to "*".
    /// </summary>
    public class GarraDexWebSocketModule : WebSocketModule
    {
        /// <summary>
        /// Each construction overwrites this field, so only the latest module receives broadcasts.
        /// BroadcastAsync copies it to a local once, so the null check and the use see the same
        /// value.
        /// </summary>
        private static GarraDexWebSocketModule _instance;
        /// <summary>
        /// Keyed by IWebSocketContext.Id, not by the clientId query value. The dictionary handles
        /// concurrent adds and removals. Each HashSet is locked on its own because HashSet is not
        /// thread-safe.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> Subscriptions = new ConcurrentDictionary<string, HashSet<string>>();

        public GarraDexWebSocketModule(string urlPath) : base(urlPath, true)
        {
            _instance = this;
        }

        public static Task BroadcastAsync(string type, object payload)
        {
            var module = _instance;
            if (module == null)
            {
                return Task.CompletedTask;
            }

            // The payload is serialized once, and the same text goes to every matching client.
            return module.SendToSubscribersAsync(type, JsonConvert.SerializeObject(payload));
        }

        private Task SendToSubscribersAsync(string type, string json) => base.BroadcastAsync(json, context => IsSubscribed(context, type));

        public static void Subscribe(IWebSocketContext context, string[] types)
        {
            // Types compare case-insensitively, so a subscription to "Scene" also matches "scene".
            // Blank entries are skipped and the others are trimmed.
            var set = Subscriptions.GetOrAdd(context.Id, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            lock (set)
            {
                foreach (var type in types)
                {
                    if (!string.IsNullOrWhiteSpace(type)) set.Add(type.Trim());
                }
            }
        }

        // Without types every subscription of the client is dropped.
        public static void Unsubscribe(IWebSocketContext context, string[] types)
        {
            if (types == null || types.Length == 0)
            {
                Subscriptions.TryRemove(context.Id, out _);
                return;
            }

            // Removing types leaves the entry in place even when its set becomes empty. An empty
            // set matches no broadcast.
            if (Subscriptions.TryGetValue(context.Id, out var set))
            {
                lock (set)
                {
                    foreach (var type in types)
                    {
                        if (type != null) set.Remove(type.Trim());
                    }
                }
            }
        }

        public static string GetClientId(IWebSocketContext context)
        {
            if (context == null)
            {
                return null;
            }

            // ParseQueryString decodes the value before it is trimmed. For example,
            // ?clientId=%20kiosk-1 gives "kiosk-1". A missing or blank clientId falls back to the
            // connection id.
            var clientId = context.RequestUri == null ? null : HttpUtility.ParseQueryString(context.RequestUri.Query)["clientId"];
            return string.IsNullOrWhiteSpace(clientId) ? context.Id : clientId.Trim();
        }

        private static bool IsSubscribed(IWebSocketContext context, string type)
        {
            if (!Subscriptions.TryGetValue(context.Id, out var set))
            {
                return false;
            }

            lock (set)
            {
                // A "*" entry makes the client receive every broadcast, including one with a null
                // type.
                return set.Contains("*") || (type != null && set.Contains(type));
            }
        }

        protected override async Task OnMessageReceivedAsync(IWebSocketContext context, byte[] buffer, IWebSocketReceiveResult result)
        {
            // Binary frames get no reply at all.
            if (result.MessageType != (int)System.Net.WebSockets.WebSocketMessageType.Text)
            {
                return;
            }

            // Only the first result.Count bytes of the buffer are decoded as the message text.
            var json = Encoding.GetString(buffer, 0, result.Count);
            CommandResult commandResult;
            try
            {
                // Any exception from the handler or from the hop to the main thread becomes a
                // failed result, so the client still gets a reply.
                commandResult = await UnityThreadRunner.RunAsync(() => WebSocketCommandRouter.HandleMessage(json, context));
            }
            catch (Exception ex)
            {
                LogManager.Log(LogLevel.Error, $"[WebSocket] Command failed: {ex.Message}");
                commandResult = CommandResult.Fail(ex.Message);
            }

            // The echoed id lets the client pair the reply with its request. When the message has
            // no id or is not valid JSON, a fresh GUID is sent that no request can match. error is
            // sent as null whenever ok is true.
            await SendAsync(context, JsonConvert.SerializeObject(new
            {
                type = "response",
                id = ReadRequestId(json) ?? Guid.NewGuid().ToString(),
                ok = commandResult.ok,
                error = commandResult.ok ? null : commandResult.error,
                result = commandResult.data
            }));
        }

        protected override Task OnClientConnectedAsync(IWebSocketContext context)
        {
            LogManager.Log(LogLevel.Info, $"[WebSocket] Client connected: {GetClientId(context)}");
            return Task.CompletedTask;
        }

        protected override Task OnClientDisconnectedAsync(IWebSocketContext context)
        {
            // Dropping the entry here keeps dead connection ids from piling up in the static
            // dictionary.
            Subscriptions.TryRemove(context.Id, out _);
            LogManager.Log(LogLevel.Info, $"[WebSocket] Client disconnected: {GetClientId(context)}");
            return Task.CompletedTask;
        }

        private static string ReadRequestId(string json)
        {
            try
            {
                // Any parse failure gives null instead of throwing, because this runs after the
                // command result is already settled.
                return JObject.Parse(json).Value<string>("id");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
