/*
 * Boots the runtime as a Unity component. Awake makes sure a main-thread dispatcher object exists
 * and initialises the API. Start builds an EmbedIO web server with the route controllers under
 * /api and the WebSocket module on /ws, and destroying the component cancels and disposes that
 * server. On quit, any pending OSC changes are autosaved.
 */
using System;
using System.Threading;
using EmbedIO;
using GarraDex.Logging;
using GarraDex.WebSockets;
using UnityEngine;

/// <summary>
/// The start of the runtime: initialises the API and its stores, then serves the HTTP API on /api
/// and the WebSocket channel on /ws until destroyed.
/// </summary>
public class GarraDexAppManager : MonoBehaviour
{
    public const int DefaultHttpPort = 8080;

    public int HttpPort { get; private set; }

    private WebServer _server;
    private CancellationTokenSource _serverCancellation;

    private void Awake()
    {
        // Created in Awake, ahead of the server that Start launches.
        if (UnityMainThreadDispatcher.Instance == null)
        {
            new GameObject("UnityMainThreadDispatcher").AddComponent<UnityMainThreadDispatcher>();
        }

        GarraDexApi.Instance.EnsureInitialized();
    }

    private void Start()
    {
        // GARRADEX_HTTP_PORT overrides the port; an unset or non-integer value falls back to 8080.
        HttpPort = int.TryParse(Environment.GetEnvironmentVariable("GARRADEX_HTTP_PORT"), out var port) ? port : DefaultHttpPort;

        // The wildcard host binds every network interface, not only localhost.
        _server = new WebServer($"http://*:{HttpPort}/")
            .WithWebApi("/api", module => module
                .WithController<CommandRoutes>()
                .WithController<LibraryRoutes>()
                .WithController<ScanRoutes>()
                .WithController<PreviewRoutes>()
                .WithController<LicenseRoutes>())
            .WithModule(new GarraDexWebSocketModule("/ws"));

        _serverCancellation = new CancellationTokenSource();
        try
        {
            // RunAsync is started without being awaited; the catch logs exceptions thrown while
            // starting it.
            _server.RunAsync(_serverCancellation.Token);
            LogManager.Log(LogLevel.Info, $"[GarraDexAppManager] Listening on http://localhost:{HttpPort}/api and ws://localhost:{HttpPort}/ws");
        }
        catch (Exception ex)
        {
            LogManager.Log(LogLevel.Error, $"[GarraDexAppManager] Could not listen on port {HttpPort}: {ex.Message}");
        }
    }

    private void OnApplicationQuit() => GarraDexApi.Instance.FlushOscAutosave();

    private void OnDestroy()
    {
        // Cancellation is signalled before Dispose so the run loop is told to stop first.
        _serverCancellation?.Cancel();
        _server?.Dispose();
        _server = null;
    }
}
