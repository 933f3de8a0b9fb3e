/*
 * Drops messages below a shared, settable threshold and sends each kept one to Unity's console
 * with its level name as a prefix, as an error, a warning or a plain log line.
 */
using UnityEngine;

namespace GarraDex.Logging
{
    /// <summary>
    /// Declaration order is severity order, and Log's comparisons depend on it, so a new level must
    /// be inserted where it ranks.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Writes log lines through Unity's Debug log, dropping those below MinimumLevel.
    /// </summary>
    public static class LogManager
    {
        public static LogLevel MinimumLevel = LogLevel.Info;

        public static void Log(LogLevel level, string message)
        {
            if (level < MinimumLevel) return;

            string line = $"[{level}] {message}";
            if (level >= LogLevel.Error)
            {
                UnityEngine.Debug.LogError(line);
            }
            else if (level == LogLevel.Warn)
            {
                UnityEngine.Debug.LogWarning(line);
            }
            else
            {
                UnityEngine.Debug.Log(line);
            }
        }
    }
}
