// Stand-in for the Unity engine (Application, Debug, SystemInfo, Display, Screen): only the members the scripts call.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Application, Debug, SystemInfo, Display and Screen with fixed values or
    /// calls into .NET.
    /// </summary>
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        // $GARRADEX_DATA_DIR, else Unity's own place for this company/product.
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("GARRADEX_DATA_DIR");
                if (!string.IsNullOrWhiteSpace(env)) return env;
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return Path.Combine(home, "AppData", "LocalLow", companyName, productName);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return Path.Combine(home, "Library", "Application Support", companyName, productName);
                return Path.Combine(home, ".config", "unity3d", companyName, productName);
            }
        }
        /// <summary>
        /// The version is fixed here, whereas Unity returns the one set in the player settings.
        /// </summary>
        public static string version => "1.0.0";
        public static string productName => "GarraDex";
        public static string companyName => "GarraDex";
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        // Only raises EngineLoop.QuitRequested: the player decides when to stop.
        public static void Quit() => EngineLoop.QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Log] " + (message ?? "Null"));
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + (message ?? "Null"));
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + (message ?? "Null"));
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
    }

    public class Display
    {
        /// <summary>
        /// One display of a fixed 1920 by 1080 is reported here, and Screen does the same, unlike
        /// Unity, which reports the real monitors.
        /// </summary>
        public static Display[] displays { get; } = { new Display() };
        public static Display main => displays[0];
        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public int renderingWidth => 1920;
        public int renderingHeight => 1080;
        public bool active { get; private set; } = true;
        public void Activate() => active = true;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
