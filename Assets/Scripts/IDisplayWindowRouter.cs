/// <summary>
/// Routes the main window to a display chosen by index; IsSupported reports whether this can be
/// done here.
/// </summary>
public interface IDisplayWindowRouter
{
    bool IsSupported { get; }
    bool TryRouteMainWindowToDisplay(int displayIndex);
}
