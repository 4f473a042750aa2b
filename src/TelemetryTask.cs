using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Build.Utilities;

namespace Avalonia.Telemetry;

/// <summary>
/// Runs after each build: gathers the build's facts, writes them as one record in the per-user
/// folder and starts the collector. It never fails the build; any failure is only logged.
/// </summary>
public sealed class TelemetryTask : Task
{
    public string ProjectName { get; set; } = string.Empty;
    public string? Tfm { get; set; }
    public string? Rid { get; set; }
    public string? OutputType { get; set; }
    public string? AvaloniaVersion { get; set; }
    public string? XpfVersion { get; set; }
    public bool BuildingInsideVisualStudio { get; set; }
    public bool ContinuousIntegrationBuild { get; set; }
    public string? ProjectLicenseTier { get; set; }
    public string[]? LicensedProducts { get; set; }
    /// <summary>
    /// Honoured only where the licence tier does not require telemetry.
    /// </summary>
    public bool TelemetryOptOut { get; set; }
    public string? PublishAot { get; set; }
    public string? RunAotCompilation { get; set; }
    public string? AndroidEnableProfiledAot { get; set; }
    public string? TargetPlatformIdentifier { get; set; }
    public string? PublishTrimmed { get; set; }
    public string? TrimMode { get; set; }
    public string? Language { get; set; }
    public string? Configuration { get; set; }
    public bool Publishing { get; set; }
    public string? CompiledBindingsByDefault { get; set; }
    public string? XamlCompilation { get; set; }
    public string? NameGenerator { get; set; }

    public override bool Execute()
    {
        try
        {
            var environment = BuildEnvironment.Capture();
            var (tier, required) = LicenseHelper.Resolve(ProjectLicenseTier, LicensedProducts ?? Array.Empty<string>(), environment);
            if (TelemetryOptOut && !required)
            {
                return true;
            }

            var (vm, server) = MachineKindHelper.Detect();
            var (desktop, displayServer, wsl) = LinuxHostHelper.Detect(environment);
            var details = new BuildDetails
            {
                Machine = MachineId(),
                ProjectName = ProjectName,
                Tfm = Tfm,
                Rid = Rid,
                AvaloniaVersion = AvaloniaVersion,
                OutputType = OutputType,
                OsDescription = OsVersionHelper.Describe(),
                ProductTier = tier,
                BuildingInsideVisualStudio = BuildingInsideVisualStudio,
                ContinuousIntegrationBuild = ContinuousIntegrationBuild,
                ProjectLicenseTier = ProjectLicenseTier,
                LicensedProducts = LicensedProducts,
                XpfVersion = XpfVersion,
                VmConfidence = vm,
                ServerConfidence = server,
                InteractiveSession = SessionHelper.IsInteractive(environment),
                Agent = AiAgentHelper.Detect(environment),
                PublishAot = PublishHelper.IsAheadOfTime(PublishAot, RunAotCompilation, AndroidEnableProfiledAot,
                    TargetPlatformIdentifier, Rid),
                PublishTrimmed = PublishHelper.IsTrimmed(PublishTrimmed, TrimMode),
                Settings = new BuildSettings(ParseLanguage(Language), ParseConfiguration(Configuration), Publishing,
                    ParseFlag(CompiledBindingsByDefault), ParseFlag(XamlCompilation), ParseFlag(NameGenerator)),
                Host = new HostMachine(HardwareHelper.ProcessorCount, HardwareHelper.MemoryGb(), desktop, displayServer, wsl),
                PackageVersion = typeof(TelemetryTask).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            };

            TelemetryWriter.WriteTelemetry(new TelemetryPayload(details));
            CollectorLauncher.Start();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "Failed to record build telemetry.");
        }

        return true;
    }

    /// <summary>
    /// The first build creates the id; when the file already exists, or another build created it
    /// first, its id is read back.
    /// </summary>
    private static Guid MachineId()
    {
        var path = Path.Combine(Common.AppDataFolder, "machine_id");
        var id = Guid.NewGuid();
        return AtomicFile.TryCreate(path, Encoding.UTF8.GetBytes(id.ToString())) ? id : Guid.Parse(File.ReadAllText(path));
    }

    private static ProjectLanguage ParseLanguage(string? language) => language switch
    {
        "C#" => ProjectLanguage.CSharp,
        "F#" => ProjectLanguage.FSharp,
        "VB" => ProjectLanguage.VisualBasic,
        _ => ProjectLanguage.Other
    };

    private static BuildConfiguration ParseConfiguration(string? configuration) => configuration switch
    {
        "Debug" => BuildConfiguration.Debug,
        "Release" => BuildConfiguration.Release,
        _ => BuildConfiguration.Other
    };

    /// <summary>
    /// An empty or non-boolean value leaves the flag unset.
    /// </summary>
    private static bool? ParseFlag(string? value) => bool.TryParse(value, out var flag) ? flag : null;
}
