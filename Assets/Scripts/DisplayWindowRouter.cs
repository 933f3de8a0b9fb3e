using System.Runtime.InteropServices;
using UnityEngine;


/// キオスク用: AR にならないようウィンドウを外部ディスプレイへ移す（macOS）。
public static class DisplayWindowRouter
{
    private static IDisplayWindowRouter _instance;

    public static IDisplayWindowRouter Instance
    {
        get
        {
            if (_instance == null)
                _instance = Create();
            return _instance;
        }
    }

    private static IDisplayWindowRouter Create()
    {
        #if UNITY_EDITOR_WIN || UNITY_STANDALONE_WIN
        return new WindowsDisplayWindowRouter();
        #elif UNITY_EDITOR_OSX || UNITY_STANDALONE_OSX
        return new MacDisplayWindowRouter();
        #else
        return new NoOpDisplayWindowRouter();
        #endif
    }
}

internal sealed class NoOpDisplayWindowRouter : IDisplayWindowRouter
{
    public bool IsSupported => false;

    public bool TryRouteMainWindowToDisplay(int displayIndex) => false;
}

internal sealed class WindowsDisplayWindowRouter : IDisplayWindowRouter
{
    public bool IsSupported => false;

    public bool TryRouteMainWindowToDisplay(int displayIndex) => false;
}

internal sealed class MacDisplayWindowRouter : IDisplayWindowRouter
{
    public bool IsSupported => true;

    public bool TryRouteMainWindowToDisplay(int displayIndex)
    {
        try
        {
            return GBMoveMainWindowToDisplay(displayIndex) == 1;
        }
        catch (System.DllNotFoundException e)
        {
            Debug.LogWarning($"[DisplayWindowRouter] macOS plugin not found: {e.Message}");
            return false;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[DisplayWindowRouter] macOS routing failed: {e.Message}");
            return false;
        }
    }

    [DllImport("GarraDexDisplayRouter", EntryPoint = "GBMoveMainWindowToDisplay")]
    private static extern int GBMoveMainWindowToDisplay(int displayIndex);
}
