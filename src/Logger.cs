using System;
using System.IO;

namespace Avalonia.Telemetry;

internal static class Logger
{
    /// <summary>
    /// Appends the message and the exception to telemetry.log in the per-user folder. Never throws,
    /// since its callers swallow failures.
    /// </summary>
    public static void LogException(Exception exception, string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(Common.AppDataFolder, "telemetry.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}{exception}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
