using System;

namespace Avalonia.Telemetry;

internal sealed class TelemetryPayload
{
    private readonly BuildDetails _details;

    public TelemetryPayload(BuildDetails details)
    {
        _details = details;
    }

    /// <summary>
    /// New for each record; the record's file is named after it.
    /// </summary>
    public Guid RecordId { get; } = Guid.NewGuid();

    public TelemetryEvent ToEvent() => new(RecordId, _details);
}
