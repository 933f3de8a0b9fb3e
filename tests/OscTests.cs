using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarraDex.Api.Models;
using GarraDex.Managers;
using Newtonsoft.Json.Linq;
using uOSC;
using UnityEngine;
using Xunit;

public class OscTests
{
    private static OscTargetDto T(string id, string field, float inMin = 0, float inMax = 1, float outMin = 0, float outMax = 1, bool clamp = true)
        => new OscTargetDto { contentId = id, fieldPath = field, inputMin = inMin, inputMax = inMax, outputMin = outMin, outputMax = outMax, clamp = clamp };

    private static OscMappingDto M(string path, string type, params OscTargetDto[] targets)
        => new OscMappingDto { path = path, valueType = type, targets = targets.ToList() };

    private static OscConfigDto Config(int port, params OscMappingDto[] mappings)
        => new OscConfigDto { enabled = true, port = port, mappings = mappings.ToList() };

    private static void RestoreDefaultConfig() => GarraDexApi.Instance.ControlOscSetConfig(new OscConfigDto { enabled = true, port = 9000 });

    private static uOscServer Server() => GameObject.Find("GarraDexOscServer").GetComponent<uOscServer>();

    // Carries out a mapped command the way the dispatcher does after its licence check.
    private static CommandResult Direct(string command, JObject d)
    {
        var api = GarraDexApi.Instance;
        var id = d.Value<string>("id");
        var result = command switch
        {
            "content.setOpacity" => api.ContentSetOpacity(id, d.Value<float>("opacity")),
            "content.setVisible" => api.ContentSetVisible(id, d.Value<bool>("visible")),
            "content.setTransform" => api.ContentSetTransform(id, d["transform"].ToObject<TransformDto>()),
            "content.setHsl" => api.ContentSetHsl(id, d["hsl"].ToObject<HslDto>()),
            "effect.setParam" => api.EffectSetParam(d.ToObject<EffectSetParamRequest>()),
            "media.setSpeed" => api.MediaSetSpeed(id, d.Value<float>("speed")),
            _ => CommandResult.Fail("Unexpected " + command)
        };
        if (result.ok) api.NotifyOscMutation();
        return result;
    }

    private static byte[] Be(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }

    private static byte[] OscString(string s)
    {
        var b = Encoding.ASCII.GetBytes(s);
        var padded = new byte[(b.Length + 4) & ~3];
        b.CopyTo(padded, 0);
        return padded;
    }

    private static byte[] OscMessage(string address, params object[] args)
    {
        var tags = ",";
        var body = new List<byte>();
        foreach (var a in args)
        {
            switch (a)
            {
                case float f: tags += "f"; body.AddRange(Be(BitConverter.SingleToInt32Bits(f))); break;
                case int i: tags += "i"; body.AddRange(Be(i)); break;
                case bool b: tags += b ? "T" : "F"; break;
            }
        }
        return OscString(address).Concat(OscString(tags)).Concat(body).ToArray();
    }

    private static byte[] OscBundle(params byte[][] messages)
        => OscString("#bundle").Concat(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }).Concat(messages.SelectMany(m => Be(m.Length).Concat(m))).ToArray();

    // A mask holding a video, a text and an effect (with an "amount" param), made behind the licence check.
    private static (string mask, string video, string text, string effect) CreateContent(string prefix)
    {
        var api = GarraDexApi.Instance;
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        tex.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 256).ToArray());
        var raster = (AssetRefDto)api.AssetUpload(tex.EncodeToPNG(), prefix + ".png", "image/png").data;
        var ids = (mask: prefix + "_mask", video: prefix + "_video", text: prefix + "_text", effect: prefix + "_effect");
        Assert.True(api.MaskCreate(new MaskCreateRequest { id = ids.mask, rasterMask = raster }).ok);
        var clip = ContentLibrary.Instance.SaveUserMedia(new byte[] { 0, 0, 0, 0x18, 0x66, 0x74, 0x79, 0x70 }, prefix + ".mp4", "video/mp4");
        var fx = ContentLibrary.Instance.SaveUserEffect(new byte[] { 1, 2, 3 }, prefix + "_fx", "macos");
        Assert.True(api.ContentCreateMedia(new ContentCreateMediaRequest { id = ids.video, maskId = ids.mask, sourceId = clip.id }).ok);
        Assert.True(api.ContentCreateText(new ContentCreateTextRequest { id = ids.text, maskId = ids.mask, text = "osc" }).ok);
        Assert.True(api.ContentCreateEffect(new ContentCreateEffectRequest { id = ids.effect, maskId = ids.mask, effectId = fx.id, parameters = new Dictionary<string, object> { ["amount"] = 0.1 } }).ok);
        // The library items go again so that other tests see only their own.
        ContentLibrary.Instance.DeleteUserMedia(clip.id);
        ContentLibrary.Instance.DeleteUserEffect(fx.id);
        return ids;
    }

    private static void Wait(Task task) => Harness.Pump(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));

    private static JObject Receive(ClientWebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        var received = Harness.Pump(socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None));
        return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count));
    }

    private static ContentItemDto Content(string id) => (ContentItemDto)GarraDexApi.Instance.ContentGet(id).data;

    [Fact]
    public void GetConfigGivesTheProjectConfigAndSetConfigStoresItAndDrivesTheListener()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        try
        {
            var initial = (OscConfigDto)Harness.Execute("control.osc.getConfig").data;
            Assert.True(initial.enabled);
            Assert.Equal(9000, initial.port);
            Assert.Equal(9000, Server().port);

            var port = Harness.FreePort();
            Assert.True(api.ControlOscSetConfig(Config(port, M("/a", "float", T("some_content", "opacity")))).ok);
            var stored = (OscConfigDto)Harness.Execute("control.osc.getConfig").data;
            Assert.Equal(port, stored.port);
            Assert.Equal("/a", stored.mappings.Single().path);
            Assert.Equal(port, Server().port);
            Assert.True(Server().isRunning);
            Assert.True(api.ProjectClear().ok);
            Assert.Equal(9000, Server().port);

            // Disabled stops the listener; bad ports fall back to 9000 or clamp to 65535.
            Assert.True(api.ControlOscSetConfig(new OscConfigDto { enabled = false, port = port }).ok);
            Assert.False(Server().isRunning);
            Assert.True(api.ControlOscSetConfig(new OscConfigDto { enabled = false, port = -5 }).ok);
            Assert.Equal(9000, Server().port);
            Assert.True(api.ControlOscSetConfig(new OscConfigDto { enabled = false, port = 70000 }).ok);
            Assert.Equal(65535, Server().port);
            Assert.Equal("Missing OSC config.", api.ControlOscSetConfig(null).error);

            var denied = Harness.Execute("control.osc.setConfig", new OscConfigDto { enabled = false });
            Assert.Equal("LICENSE_REQUIRED", denied.errorCode);
        }
        finally
        {
            RestoreDefaultConfig();
        }
    }

    [Fact]
    public void BindableTargetsListEachContentWithItsFieldPaths()
    {
        Harness.Start();
        var ids = CreateContent("osc_bind");
        var targets = JArray.FromObject(Harness.Execute("control.osc.getBindableTargets").data);
        JToken Of(string id) => targets.Single(t => t.Value<string>("contentId") == id);
        List<string> Fields(string id) => Of(id)["fieldPaths"].ToObject<List<string>>();

        Assert.Equal("media", Of(ids.video).Value<string>("kind"));
        Assert.Equal(ids.mask, Of(ids.video).Value<string>("maskId"));
        Assert.Contains("media.speed", Fields(ids.video));
        Assert.Contains("transform.x", Fields(ids.video));
        Assert.Contains("hsl.hueDeg", Fields(ids.video));
        Assert.Contains("params.amount", Fields(ids.effect));
        Assert.DoesNotContain("media.speed", Fields(ids.effect));
        Assert.Contains("textStyle.fontSizePx", Fields(ids.text));
        Assert.Contains("opacity", Fields(ids.text));
        GarraDexApi.Instance.MaskRemove(ids.mask);
    }

    [Fact]
    public void RealOscMessagesReachTheMappingsOnTheMainThread()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        var ids = CreateContent("osc_udp");
        var port = Harness.FreePort();
        var threads = new List<int>();
        try
        {
            Assert.True(api.ControlOscSetConfig(Config(port,
                M("/u/opacity", "float", T(ids.video, "opacity")),
                M("/u/x", "int", T(ids.video, "transform.x", 0, 127, 0, 100)),
                M("/u/visible", "bool", T(ids.video, "visible")),
                M("/u/xy", "float2", T(ids.text, "transform.x", 0, 1, 0, 10), T(ids.text, "transform.y", 0, 1, 0, 10)),
                M("/u/hue", "float", T(ids.video, "hsl.hueDeg", 0, 1, 0, 360)),
                M("/u/amount", "float", T(ids.effect, "params.amount")),
                M("/u/speed", "float", T(ids.video, "media.speed", 0, 4, 0, 4)))).ok);
            // The listener's messages go to the API's mapping step with the commands carried out
            // behind the licence check.
            OscServerManager.EnsureCreated().Configure(api.ControlOscGetConfig().data as OscConfigDto,
                (path, values) => api.ApplyOscMessage(path, values, (c, d) => { threads.Add(Environment.CurrentManagedThreadId); return Direct(c, d); }));

            using var udp = new UdpClient();
            void Send(byte[] packet) => udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
            Send(OscMessage("/u/opacity", 0.25f));
            Send(OscMessage("/u/x", 64));
            Send(OscMessage("/u/visible", false));
            Send(OscMessage("/u/xy", 0.2f, 0.8f));
            Send(OscBundle(OscMessage("/u/hue", 0.5f), OscMessage("/u/amount", 0.3f), OscMessage("/u/speed", 2f)));

            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (threads.Count < 8 && DateTime.UtcNow < deadline) { Harness.Frames(1); System.Threading.Thread.Sleep(5); }
            Assert.Equal(8, threads.Count);
            Assert.All(threads, t => Assert.Equal(Environment.CurrentManagedThreadId, t));

            var video = (MediaItemDto)Content(ids.video);
            Assert.Equal(0.25f, video.transform.opacity, 3);
            Assert.Equal(64f / 127f * 100f, video.transform.x, 3);
            Assert.False(video.visible);
            Assert.Equal(180f, video.hsl.hueDeg.Value, 3);
            Assert.Equal(2f, video.speed.Value, 3);
            var text = Content(ids.text);
            Assert.Equal(2f, text.transform.x, 3);
            Assert.Equal(8f, text.transform.y, 3);
            var effect = (EffectItemDto)Content(ids.effect);
            Assert.Equal(0.3, Convert.ToDouble(effect.parameters["amount"]), 3);
        }
        finally
        {
            RestoreDefaultConfig();
            api.MaskRemove(ids.mask);
        }
    }

    [Fact]
    public void TestInjectRunsTheMappingsAndTheLicenceRefusesTheirCommands()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        var ids = CreateContent("osc_inject");
        var log = new System.IO.StringWriter();
        var stderr = Console.Error;
        try
        {
            Assert.True(api.ControlOscSetConfig(Config(Harness.FreePort(), M("/i/opacity", "float", T(ids.video, "opacity")))).ok);
            Console.SetError(log);
            var injected = Harness.Execute("control.osc.testInject", new { path = "/i/opacity", values = new object[] { 0.5 } });
            Assert.True(injected.ok);
            Assert.Equal(1f, Content(ids.video).transform.opacity, 3);
            Console.SetError(stderr);
            Assert.Contains("Command 'content.setOpacity' denied by license policy code=LICENSE_REQUIRED", log.ToString());
            Assert.Equal("Missing OSC path.", Harness.Execute("control.osc.testInject", new { values = new object[] { 1 } }).error);
        }
        finally
        {
            Console.SetError(stderr);
            RestoreDefaultConfig();
            api.MaskRemove(ids.mask);
        }
    }

    [Fact]
    public void AppliedChangesAreBroadcastAndLeaveTheAutosavePending()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        var ids = CreateContent("osc_event");
        try
        {
            Assert.True(api.ControlOscSetConfig(Config(Harness.FreePort(), M("/e/opacity", "float", T(ids.video, "opacity")))).ok);
            using var socket = new ClientWebSocket();
            Wait(socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Harness.HttpPort}/ws"), CancellationToken.None));
            var subscribe = "{\"type\":\"event.subscribe\",\"data\":{\"types\":[\"" + GarraDexApi.OscRuntimeValueChangedEventType + "\"]}}";
            Wait(socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(subscribe)), WebSocketMessageType.Text, true, CancellationToken.None));
            Assert.True(Receive(socket).Value<bool>("ok"));

            // Nothing pending: the flush on quit writes nothing.
            api.FlushOscAutosave();
            ProjectAutosaveStore.Instance.Clear();
            api.FlushOscAutosave();
            Assert.False(ProjectAutosaveStore.Instance.TryLoad(out _));

            api.ApplyOscMessage("/e/opacity", new object[] { 0.4f }, Direct);
            var evt = Receive(socket);
            Assert.Equal("content.setOpacity", evt.Value<string>("command"));
            Assert.Equal(ids.video, evt["data"].Value<string>("id"));
            Assert.Equal(0.4f, evt["data"].Value<float>("opacity"), 3);
            Assert.True(DateTime.TryParse(evt.Value<string>("atUtc"), out _));

            Assert.False(ProjectAutosaveStore.Instance.TryLoad(out _));
            api.FlushOscAutosave();
            Assert.True(ProjectAutosaveStore.Instance.TryLoad(out var saved));
            var content = saved.masks.SelectMany(m => m.contents).Single(c => c.id == ids.video);
            Assert.Equal(0.4f, content.transform.opacity, 3);
        }
        finally
        {
            RestoreDefaultConfig();
            api.MaskRemove(ids.mask);
        }
    }

    [Fact]
    public void ValueReadingAndRangeRules()
    {
        Harness.Start();
        var api = GarraDexApi.Instance;
        var sent = new List<(string command, JObject data)>();
        try
        {
            Assert.True(api.ControlOscSetConfig(Config(Harness.FreePort(),
                M("/r/clamp", "float", T("c", "opacity", 0, 127, 0, 1)),
                M("/r/free", "float", T("c", "opacity", 0, 10, 0, 1, clamp: false)),
                M("/r/zero", "float", T("c", "opacity", 5, 5, 0.3f, 1)),
                M("/r/int", "int", T("c", "transform.rotationDeg", 0, 1, 0, 1, clamp: false)),
                M("/r/flip", "float", T("c", "transform.flipX")),
                M("/r/pair", "float2", T("c", "transform.x", 0, 1, 0, 1, clamp: false), T("c", "transform.y", 0, 1, 0, 1, clamp: false)),
                M("/r/bool", "bool", T("c", "visible")),
                M("/r/none", "float", T("c", "unknown.field")),
                new OscMappingDto { path = "/r/off", enabled = false, targets = { T("c", "opacity") } })).ok);

            CommandResult Record(string c, JObject d) { sent.Add((c, d)); return CommandResult.Success(); }
            JObject Last(string path, params object[] values)
            {
                sent.Clear();
                api.ApplyOscMessage(path, values, Record);
                return sent.Count == 0 ? null : sent.Last().data;
            }

            Assert.Equal(0.5f, Last("/r/clamp", 63.5f).Value<float>("opacity"), 3);
            Assert.Equal(1f, Last("/r/clamp", 500f).Value<float>("opacity"), 3);
            Assert.Equal(0f, Last("/r/clamp", -3).Value<float>("opacity"), 3);
            Assert.Equal(2f, Last("/r/free", 20.0).Value<float>("opacity"), 3);
            Assert.Equal(0.3f, Last("/r/zero", 9f).Value<float>("opacity"), 3);
            Assert.Equal(1000.5f, Last("/r/free", "10,005").Value<float>("opacity"), 3);
            Assert.Equal(2f, Last("/r/int", 2.5f)["transform"].Value<float>("rotationDeg"));
            Assert.True(Last("/r/flip", 0.5f)["transform"].Value<bool>("flipX"));
            Assert.Equal(0.7f, Last("/r/pair", 0.7f)["transform"].Value<float>("y"), 3);
            Assert.Equal(0.9f, Last("/r/pair", 0.1f, 0.9f)["transform"].Value<float>("y"), 3);
            Assert.False(Last("/r/bool", 0).Value<bool>("visible"));
            Assert.True(Last("/r/bool", "true").Value<bool>("visible"));

            // Unreadable values, unknown fields, disabled mappings and a disabled config send nothing.
            Assert.Null(Last("/r/clamp", "abc"));
            Assert.Null(Last("/r/pair", 0.1f, "y"));
            Assert.Null(Last("/r/bool", "maybe"));
            Assert.Null(Last("/r/none", 1f));
            Assert.Null(Last("/r/off", 1f));
            Assert.True(api.ControlOscSetConfig(new OscConfigDto { enabled = false, port = Harness.FreePort(), mappings = { M("/r/clamp", "float", T("c", "opacity")) } }).ok);
            Assert.Null(Last("/r/clamp", 1f));
        }
        finally
        {
            RestoreDefaultConfig();
        }
    }
}
