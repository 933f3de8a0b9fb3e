using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One player scene for the whole test run: repository root as working directory, a fresh data
/// folder, free ports, and frames pumped on the test thread (which plays Unity's main thread).
/// </summary>
public static class Harness
{
    public static readonly string RepoRoot;
    public static readonly string DataDir;
    public static readonly int HttpPort;

    static Harness()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "GarraDex.sln"))) dir = Path.GetDirectoryName(dir);
        RepoRoot = dir;
        Directory.SetCurrentDirectory(RepoRoot);
        DataDir = Path.Combine(Path.GetTempPath(), "garradex-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("GARRADEX_DATA_DIR", DataDir);
        HttpPort = FreePort();
        Environment.SetEnvironmentVariable("GARRADEX_HTTP_PORT", HttpPort.ToString());
        PlayerScene.Build(false);
        Frames(2);
    }

    public static void Start() { }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }

    /// <summary>Runs frames until the task completes, as the player's loop would.</summary>
    public static T Pump<T>(Task<T> task, int timeoutMs = 30000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Task did not complete.");
            EngineLoop.RunFrame();
            Thread.Sleep(2);
        }
        return task.GetAwaiter().GetResult();
    }

    public static CommandResult Execute(string command, object data = null)
    {
        Start();
        var json = data == null ? new JObject() : JObject.FromObject(data);
        return GarraDexCommandDispatcher.Execute(command, json, new CommandContext { transport = "test" });
    }

    public static HttpClient Http()
    {
        Start();
        return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}/") };
    }

    public static (HttpStatusCode status, JObject body) Post(string path, string json)
    {
        using var http = Http();
        var response = Pump(http.PostAsync(path, new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json")));
        var text = Pump(response.Content.ReadAsStringAsync());
        return (response.StatusCode, string.IsNullOrEmpty(text) ? null : JObject.Parse(text));
    }

    public static (HttpStatusCode status, byte[] body, string contentType) Get(string path)
    {
        using var http = Http();
        var response = Pump(http.GetAsync(path));
        return (response.StatusCode, Pump(response.Content.ReadAsByteArrayAsync()), response.Content.Headers.ContentType?.MediaType);
    }
}
