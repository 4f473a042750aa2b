using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Avalonia.Telemetry;

/// <summary>
/// One record as it is written: the record id and the build's facts, with enums as their names.
/// </summary>
internal sealed class TelemetryEvent
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public TelemetryEvent(Guid recordId, BuildDetails details)
    {
        RecordId = recordId;
        Details = details;
    }

    public Guid RecordId { get; }
    public BuildDetails Details { get; }

    public void WriteTo(Stream stream) => JsonSerializer.Serialize(stream, this, Options);
}
