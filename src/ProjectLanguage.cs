namespace Avalonia.Telemetry;

/// <summary>
/// MSBuild's Language property: "C#", "F#" or "VB"; anything else is Other.
/// </summary>
public enum ProjectLanguage
{
    Other,
    CSharp,
    FSharp,
    VisualBasic
}
