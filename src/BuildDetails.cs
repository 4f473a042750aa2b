/*
 * Holds the values describing one build, its machine, project, licensing, publish options and
 * environment scores, as settable properties. It has no behaviour, so whoever fills it decides
 * which optional fields stay null.
 */
using System;

namespace Avalonia.Telemetry;

internal sealed class BuildDetails
{
    public Guid Machine { get; set; }
    /// <summary>
    /// Starts as null with the null-forgiving operator, so it must be assigned before anything
    /// reads it as non-null.
    /// </summary>
    public string ProjectName { get; set; } = null!;
    public string? Tfm { get; set; }
    public string? Rid { get; set; }
    public string? AvaloniaVersion { get; set; }
    public string? OutputType { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, so readers can use it without a null check.
    /// </summary>
    public string OsDescription { get; set; } = string.Empty;
    public ProductTier ProductTier { get; set; }
    public bool BuildingInsideVisualStudio { get; set; }
    public bool ContinuousIntegrationBuild { get; set; }
    public string? ProjectLicenseTier { get; set; }
    public string[]? LicensedProducts { get; set; }
    public string? XpfVersion { get; set; }
    public byte VmConfidence { get; set; }
    public byte ServerConfidence { get; set; }
    public bool InteractiveSession { get; set; }
    public AiAgent Agent { get; set; }
    public bool PublishAot { get; set; }
    public bool PublishTrimmed { get; set; }
    public BuildSettings Settings { get; set; }
    public HostMachine Host { get; set; }
    public string? PackageVersion { get; set; }
}
