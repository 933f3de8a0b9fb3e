/*
 * Drives the WebSocket endpoint and the Unity SendMessage bridge end to end. The nested Client
 * connects with a clientId in the query string, sends text frames and rebuilds each reply from its
 * frames. Every task goes through Wait or Harness.Pump, which keeps the harness running until the
 * task finishes. The tests cover command replies and errors, broadcasts filtered by each client's
 * subscriptions, client id resolution on a FakeContext, and bridge replies read from
 * LastResponseJson or from a callback receiver.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.WebSockets;
using GarraDex.WebSockets;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class WebSocketTests
{
    /// <summary>
    /// The continuation turns a plain Task into a Task&lt;int&gt; for Harness.Pump. GetResult
    /// rethrows the original exception, so a failed send or connect fails the test with that error.
    /// </summary>
    private static void Wait(Task task) => Harness.Pump(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));

    private sealed class Client : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        public Client(string clientId)
        {
            Harness.Start();
            // The clientId query parameter is what GetClientId reads, as the last assertions of
            // the subscription test show.
            Wait(_socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Harness.HttpPort}/ws?clientId={clientId}"), CancellationToken.None));
        }

        public JObject Ask(string json)
        {
            Wait(_socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None));
            return Next();
        }

        public JObject Next()
        {
            // A reply longer than the 64 KiB buffer takes several receives. For example, a 100 KiB
            // message arrives as 64 KiB plus 36 KiB, both appended to the stream, and it is parsed
            // only once EndOfMessage is set.
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var received = Harness.Pump(_socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None));
                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage) return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            }
        }

        // The ping's response comes next only when no broadcast was queued for this client before it.
        public void AssertNothingPending()
        {
            var next = Ask("{\"type\":\"command\",\"action\":\"system.ping\",\"id\":\"sentinel\"}");
            Assert.Equal("response", next.Value<string>("type"));
            // Checking the id as well confirms that the reply belongs to this sentinel and not to
            // an earlier request.
            Assert.Equal("sentinel", next.Value<string>("id"));
        }

        public void Dispose() => _socket.Dispose();
    }

    /// <summary>
    /// Only Id and RequestUri carry values; every other member returns null, None or a new empty
    /// collection, which is all that GetClientId needs in the calls below.
    /// </summary>
    private sealed class FakeContext : IWebSocketContext
    {
        public string Id { get; set; }
        public Uri RequestUri { get; set; }
        public NameValueCollection Headers => new NameValueCollection();
        public string Origin => null;
        public IPEndPoint RemoteEndPoint => null;
        public IPEndPoint LocalEndPoint => null;
        public IWebSocket WebSocket => null;
        public CancellationToken CancellationToken => CancellationToken.None;
    }

    /// <summary>
    /// Target for bridge callbacks. OnResponse keeps only the latest string so the test can compare
    /// it with LastResponseJson.
    /// </summary>
    public class Receiver : MonoBehaviour
    {
        public string Received;
        public void OnResponse(string json) => Received = json;
    }

    [Fact]
    public void CommandsAreAnsweredOverTheSocket()
    {
        using var client = new Client("c1");
        var ping = client.Ask("{\"type\":\"command\",\"action\":\"system.ping\",\"id\":\"7\"}");
        Assert.Equal("response", ping.Value<string>("type"));
        Assert.Equal("7", ping.Value<string>("id"));
        Assert.True(ping.Value<bool>("ok"));
        // A successful reply carries "error" as an explicit JSON null rather than leaving the
        // field out.
        Assert.Equal(JTokenType.Null, ping["error"].Type);
        Assert.True(ping["result"].Value<bool>("pong"));

        // Malformed JSON still gets a reply on the same socket, and the connection stays usable
        // for the next request.
        var invalid = client.Ask("{");
        Assert.False(invalid.Value<bool>("ok"));
        Assert.Equal("Invalid JSON payload.", invalid.Value<string>("error"));

        // The id is echoed even when the request is rejected for having neither type nor action.
        var missing = client.Ask("{\"data\":{},\"id\":\"8\"}");
        Assert.Equal("8", missing.Value<string>("id"));
        Assert.Equal("Missing command type.", missing.Value<string>("error"));

        var denied = client.Ask("{\"type\":\"command\",\"action\":\"display.clear\",\"id\":\"9\"}");
        Assert.False(denied.Value<bool>("ok"));
        // On the socket the refusal code sits under "result", where the HTTP reply puts it under
        // "data".
        Assert.Equal("LICENSE_REQUIRED", denied["result"].Value<string>("errorCode"));
    }

    [Fact]
    public void SubscribersReceiveBroadcastsOfTheirTypes()
    {
        using var one = new Client("ws-sub-1");
        using var all = new Client("ws-sub-all");
        using var none = new Client("ws-sub-none");
        // Subscribing works in two forms: a bare event.subscribe with top-level "types", or a
        // command with "data.types". The "*" entry subscribes to every type.
        Assert.True(one.Ask("{\"type\":\"event.subscribe\",\"types\":[\"state.changed\"]}")["result"].Value<bool>("subscribed"));
        all.Ask("{\"type\":\"command\",\"action\":\"event.subscribe\",\"data\":{\"types\":[\"*\"]}}");

        // The shape the routes and the router broadcast after a mutating command.
        Wait(GarraDexWebSocketModule.BroadcastAsync("state.changed", new { type = "state.changed", command = "mask.create", revision = 41, originClientId = "c1" }));
        foreach (var client in new[] { one, all })
        {
            var evt = client.Next();
            Assert.Equal("state.changed", evt.Value<string>("type"));
            Assert.Equal(41, evt.Value<int>("revision"));
            Assert.Equal("c1", evt.Value<string>("originClientId"));
        }
        // The client that never subscribed must have received nothing, so its ping reply comes
        // first.
        none.AssertNothingPending();

        // Only the "*" subscriber gets a type that "one" never asked for.
        Wait(GarraDexWebSocketModule.BroadcastAsync("scanUpdated", new { type = "scanUpdated", revision = 42 }));
        Assert.Equal("scanUpdated", all.Next().Value<string>("type"));
        one.AssertNothingPending();

        // Unsubscribing answers subscribed=false, and after that revision 43 reaches only the
        // wildcard client.
        Assert.False(one.Ask("{\"type\":\"event.unsubscribe\",\"types\":[\"state.changed\"]}")["result"].Value<bool>("subscribed"));
        Wait(GarraDexWebSocketModule.BroadcastAsync("state.changed", new { type = "state.changed", revision = 43 }));
        Assert.Equal(43, all.Next().Value<int>("revision"));
        one.AssertNothingPending();

        // The clientId query parameter wins when it is present. Without it, the connection Id
        // "conn-1" is used.
        Assert.Equal("c1", GarraDexWebSocketModule.GetClientId(new FakeContext { Id = "conn-1", RequestUri = new Uri("ws://127.0.0.1/ws?clientId=c1") }));
        Assert.Equal("conn-1", GarraDexWebSocketModule.GetClientId(new FakeContext { Id = "conn-1", RequestUri = new Uri("ws://127.0.0.1/ws") }));
    }

    [Fact]
    public void BridgeAnswersThroughSendMessage()
    {
        Harness.Start();
        var bridgeObject = GameObject.Find("GarraDexBridge");
        var bridge = bridgeObject.GetComponent<GarraDexUnitySendMessageBridge>();
        var receiver = new GameObject("BridgeTestReceiver").AddComponent<Receiver>();
        try
        {
            // Unity's SendMessage calls the method synchronously, so LastResponseJson is already
            // set when the next line reads it.
            bridgeObject.SendMessage("Command", "{\"type\":\"command\",\"action\":\"system.ping\",\"id\":\"b1\"}");
            var ping = JObject.Parse(bridge.LastResponseJson);
            Assert.Equal("b1", ping.Value<string>("id"));
            Assert.True(ping["result"].Value<bool>("pong"));

            bridgeObject.SendMessage("CommandWithCallback", "{\"type\":\"command\",\"action\":\"system.ping\",\"id\":\"b2\",\"callback\":{\"gameObject\":\"BridgeTestReceiver\",\"method\":\"OnResponse\"}}");
            Assert.Equal("b2", JObject.Parse(receiver.Received).Value<string>("id"));
            Assert.Equal(bridge.LastResponseJson, receiver.Received);

            // The flat callbackGameObject and callbackMethod fields work like the nested callback
            // object, and a refused command is still delivered to the callback.
            bridgeObject.SendMessage("CommandWithCallback", "{\"command\":\"display.clear\",\"id\":\"b3\",\"callbackGameObject\":\"BridgeTestReceiver\",\"callbackMethod\":\"OnResponse\"}");
            var denied = JObject.Parse(receiver.Received);
            Assert.Equal("b3", denied.Value<string>("id"));
            Assert.False(denied.Value<bool>("ok"));

            // The bridge uses its own error texts, for example "Invalid JSON." where the socket
            // says "Invalid JSON payload.".
            foreach (var (json, error) in new[] { ("", "Empty command."), ("{", "Invalid JSON."), ("{\"id\":\"b4\"}", "Missing command.") })
            {
                bridgeObject.SendMessage("Command", json);
                Assert.Equal(error, JObject.Parse(bridge.LastResponseJson).Value<string>("error"));
            }
        }
        finally
        {
            // Destroy takes effect at the end of a frame, so one frame is advanced here to remove
            // the receiver before other code looks objects up by name.
            UnityEngine.Object.Destroy(receiver.gameObject);
            Harness.Frames(1);
        }
    }
}
