using System;
using System.IO;

namespace Avalonia.Telemetry;

internal static class Common
{
    /// <summary>
    /// The per-user folder, under the local application data folder, that holds the records, the
    /// machine id and the log. It is created when missing.
    /// </summary>
    public static string AppDataFolder
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BuildTelemetry");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
