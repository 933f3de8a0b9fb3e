using System;
using System.Runtime.InteropServices;
using System.Threading;
using GarraDex.Api.Runtime;
using UnityEngine;

/// <summary>
/// Does Unity's part for the runtime: builds the scene's objects and runs frames until stopped.
/// </summary>
public static class PlayerScene
{
    public static void Build(bool demo)
    {
        var camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        new GameObject("Canvas").AddComponent<Canvas>();
        new GameObject("UnityMainThreadDispatcher").AddComponent<UnityMainThreadDispatcher>();
        new GameObject("RunInBackground").AddComponent<RunInBackground>();
        new GameObject("ContentScene").AddComponent<ContentSceneManager>();
        new GameObject("DisplayManager").AddComponent<DisplayManager>();
        new GameObject("GarraDexBridge").AddComponent<GarraDexUnitySendMessageBridge>();
        new GameObject("GarraDexAppManager").AddComponent<GarraDexAppManager>();
        if (demo)
        {
            new GameObject("DemoSpawner").AddComponent<DemoSpawner>();
        }
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        var stop = new ManualResetEventSlim(false);
        // Cancel keeps Ctrl+C from killing the process, so the loop can end and run the shutdown
        // frame.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        // The registration lasts until Main returns. Cancel likewise stops SIGTERM from
        // terminating the process at once.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });

        PlayerScene.Build(Array.IndexOf(args, "--demo") >= 0);

        var frameTime = TimeSpan.FromSeconds(1.0 / 60.0);
        while (!stop.IsSet)
        {
            EngineLoop.RunFrame();
            // The wait follows each frame, so the rate is below 60 per second by the frame's own
            // cost. Stop cuts the wait short.
            stop.Wait(frameTime);
        }

        Console.WriteLine("Stopping...");
        EngineLoop.Quit();
        foreach (var root in UnityEngine.Object.FindObjectsOfType<GameObject>())
        {
            UnityEngine.Object.Destroy(root);
        }
        // One more frame lets Unity carry out the Destroy calls, which take effect at the end of a
        // frame.
        EngineLoop.RunFrame();
        return 0;
    }
}
