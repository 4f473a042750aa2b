using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Avalonia.Telemetry.Tests;

/// <summary>
/// Runs the task as MSBuild does, with the per-user folder under a temporary XDG_DATA_HOME. Tests
/// in one class run one at a time, so they may share the process environment.
/// </summary>
public sealed class TelemetryTaskTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;
    private readonly string? _savedDataHome = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TelemetryTaskTests()
    {
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // As though this process had just started the collector, so only the collector test starts one.
        SetLastCollectorStart(Stopwatch.GetTimestamp());
    }

    public void Dispose()
    {
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedDataHome);
        Directory.Delete(_dataHome, true);
    }

    private static void SetLastCollectorStart(long timestamp) =>
        typeof(CollectorLauncher).GetField("_lastStart", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, timestamp);

    private static TelemetryTask Task(bool optOut = false, string? tier = null) => new()
    {
        ProjectName = "Sample",
        Tfm = "net10.0",
        OutputType = "Exe",
        ContinuousIntegrationBuild = true,
        ProjectLicenseTier = tier,
        LicensedProducts = new[] { "product:extra" },
        TelemetryOptOut = optOut,
        Language = "C#",
        Configuration = "Release",
        XamlCompilation = "true",
        NameGenerator = "maybe"
    };

    private static string[] Records() => Directory.GetFiles(Common.AppDataFolder, "*_telemetry_*.json");

    private static JsonElement Details(string record) =>
        JsonDocument.Parse(File.ReadAllText(record)).RootElement.GetProperty("Details");

    [Fact]
    public void ExecuteWritesARecordOfTheGivenFactsAndKeepsTheMachineId()
    {
        Assert.True(Task().Execute());
        var details = Details(Assert.Single(Records()));
        Assert.Equal("Sample", details.GetProperty("ProjectName").GetString());
        Assert.Equal("net10.0", details.GetProperty("Tfm").GetString());
        Assert.True(details.GetProperty("ContinuousIntegrationBuild").GetBoolean());
        Assert.Equal("product:extra", details.GetProperty("LicensedProducts")[0].GetString());
        var settings = details.GetProperty("Settings");
        Assert.Equal("CSharp", settings.GetProperty("Language").GetString());
        Assert.Equal("Release", settings.GetProperty("Configuration").GetString());
        Assert.True(settings.GetProperty("XamlCompilation").GetBoolean());
        Assert.Equal(JsonValueKind.Null, settings.GetProperty("NameGenerator").ValueKind);

        Assert.True(Task().Execute());
        Assert.Equal(2, Records().Length);
        Assert.Single(Records().Select(r => Details(r).GetProperty("Machine").GetGuid()).Distinct());
    }

    [Fact]
    public void OptOutWritesNothingWhereTheTierPermitsIt()
    {
        Assert.True(Task(optOut: true, tier: "Business").Execute());
        Assert.Empty(Records());

        Assert.True(Task(optOut: true, tier: "Community").Execute());
        Assert.Equal("Community", Details(Assert.Single(Records())).GetProperty("ProductTier").GetString());
    }

    [Fact]
    public void ExecuteStartsTheCollectorOnceWithinTenSeconds()
    {
        SetLastCollectorStart(0);
        var log = Path.Combine(Path.GetDirectoryName(typeof(CollectorLauncher).Assembly.Location)!, "collector.log");
        int Lines() => File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        var before = Lines();

        Assert.True(Task().Execute());
        Assert.True(SpinWait.SpinUntil(() => Lines() > before, TimeSpan.FromSeconds(30)));
        CollectorLauncher.Start();
        Thread.Sleep(TimeSpan.FromSeconds(3));
        Assert.Equal(before + 1, Lines());
    }
}
