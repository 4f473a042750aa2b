namespace Avalonia.Telemetry;

/// <summary>
/// MSBuild's Configuration property: "Debug" or "Release"; a custom configuration is Other.
/// </summary>
public enum BuildConfiguration
{
    Other,
    Debug,
    Release
}
