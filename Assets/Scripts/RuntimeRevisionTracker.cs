/*
 * Process-wide counter that hands out increasing revision numbers atomically.
 */
using System.Threading;

public static class RuntimeRevisionTracker
{
    private static long _revision;

    public static long Current
    {
        get
        {
            return Interlocked.Read(ref _revision);
        }
    }

    /// <summary>
    /// The first call returns 1.
    /// </summary>
    public static long NextRevision()
    {
        return Interlocked.Increment(ref _revision);
    }
}
