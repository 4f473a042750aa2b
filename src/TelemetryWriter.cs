using System.IO;

namespace Avalonia.Telemetry;

/// <summary>
/// Saves one telemetry payload as a JSON file named by its record id in the application data
/// folder.
/// </summary>
internal static class TelemetryWriter
{
    public static void WriteTelemetry(TelemetryPayload telemetryPayload)
    {
        var fileName = Path.Combine(Common.AppDataFolder, $"avalonia_telemetry_{telemetryPayload.RecordId}.json");

        // The event's WriteTo method is handed to AtomicFile.TryCreate as the content writer.
        AtomicFile.TryCreate(fileName, telemetryPayload.ToEvent().WriteTo);
    }
}
