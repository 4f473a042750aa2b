using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Avalonia.Telemetry.Tests;

public class RuleTests
{
    private static BuildEnvironment Environment(params (string Name, string Value)[] variables) =>
        new(variables.Select(v => new KeyValuePair<string, string>(v.Name, v.Value)));

    [Fact]
    public void AiAgentVariableWinsOverTheRules()
    {
        Assert.Equal(AiAgent.Goose, AiAgentHelper.Detect(Environment(("AI_AGENT", "goose_1.25.1"), ("CLAUDECODE", "1"))));
        Assert.Equal(AiAgent.ClaudeCode, AiAgentHelper.Detect(Environment(("AI_AGENT", "Claude-Code@2.0"))));
        Assert.Equal(AiAgent.Other, AiAgentHelper.Detect(Environment(("AI_AGENT", "unknown-tool"), ("CLAUDECODE", "1"))));
        Assert.Equal(AiAgent.Codex, AiAgentHelper.Detect(Environment(("AI_AGENT", " "), ("CODEX_CI", "1"))));
    }

    [Fact]
    public void AiAgentRulesTakeTheFirstMatch()
    {
        Assert.Equal(AiAgent.GrokBot, AiAgentHelper.Detect(Environment(("CURSOR_AGENT", "1"), ("SAND_AGENT", "1"))));
        Assert.Equal(AiAgent.Cursor, AiAgentHelper.Detect(Environment(("CURSOR_AGENT", "1"))));
        Assert.Equal(AiAgent.ClaudeCowork, AiAgentHelper.Detect(Environment(("CLAUDECODE", "1"), ("CLAUDE_CODE_IS_COWORK", "1"))));
        Assert.Equal(AiAgent.None, AiAgentHelper.Detect(Environment(("CLAUDECODE", ""))));
    }

    [Fact]
    public void DesktopIsTheFirstKnownSegment()
    {
        Assert.Equal(LinuxDesktop.Gnome, LinuxHostHelper.ParseDesktop("ubuntu:GNOME"));
        Assert.Equal(LinuxDesktop.Kde, LinuxHostHelper.ParseDesktop("KDE:GNOME"));
        Assert.Equal(LinuxDesktop.Cinnamon, LinuxHostHelper.ParseDesktop("X-Cinnamon"));
        Assert.Equal(LinuxDesktop.None, LinuxHostHelper.ParseDesktop(" "));
        Assert.Equal(LinuxDesktop.Other, LinuxHostHelper.ParseDesktop("Unknown"));
    }

    [Fact]
    public void SessionTypeDecidesTheDisplayServerBeforeTheDisplayVariables()
    {
        Assert.Equal(DisplayServer.X11, LinuxHostHelper.DetectDisplayServer(Environment(("XDG_SESSION_TYPE", "x11"), ("WAYLAND_DISPLAY", "wayland-0"))));
        Assert.Equal(DisplayServer.Wayland, LinuxHostHelper.DetectDisplayServer(Environment(("XDG_SESSION_TYPE", "tty"), ("WAYLAND_DISPLAY", "wayland-0"), ("DISPLAY", ":0"))));
        Assert.Equal(DisplayServer.None, LinuxHostHelper.DetectDisplayServer(Environment(("XDG_SESSION_TYPE", "tty"))));
        Assert.Equal(DisplayServer.Other, LinuxHostHelper.DetectDisplayServer(Environment(("XDG_SESSION_TYPE", "mir"))));
    }

    [Fact]
    public void WslKernelMatchesMicrosoftInAnyCaseAndWslExactly()
    {
        Assert.True(LinuxHostHelper.IsWslKernel("4.4.0-19041-Microsoft"));
        Assert.True(LinuxHostHelper.IsWslKernel("6.6.36.3-WSL2-custom"));
        Assert.False(LinuxHostHelper.IsWslKernel("6.1.0-wsl"));
        Assert.False(LinuxHostHelper.IsWslKernel("6.1.0-13-amd64"));
    }

    [Fact]
    public void MemoryGoesToTheNearestBucket()
    {
        const long gb = 1L << 30;
        Assert.Equal(6, HardwareHelper.NearestSizeGb(7 * gb));
        Assert.Equal(16, HardwareHelper.NearestSizeGb(15 * gb + gb / 2));
        Assert.Equal(3072, HardwareHelper.NearestSizeGb((long)(3.4 * 1024 * gb)));
    }

    [Fact]
    public void LicenceTicketsRaiseTheTierAndTheOptOutOutweighsRequiredTickets()
    {
        Assert.Equal((ProductTier.Business, false), LicenseHelper.Resolve("Community", new string[0], new[] { new[] { "product:xpf-business" } }));
        Assert.Equal((ProductTier.Enterprise, false), LicenseHelper.Resolve("Enterprise", new string[0], new[] { new[] { "product:Trial" } }));
        Assert.Equal((ProductTier.Community, false), LicenseHelper.Resolve(null, new string[0],
            new[] { new[] { "product:Community" }, new[] { "feature:telemetry-optout" }, new[] { "other" } }));
        Assert.Equal((ProductTier.None, true), LicenseHelper.Resolve("3", new string[0], new[] { new[] { "other" } }));
    }

    [Fact]
    public void LicenceFeaturesCommunityAndTrialKeepTelemetryRequired()
    {
        Assert.Equal((ProductTier.Business, true), LicenseHelper.Resolve("Business", new[] { "feature:preview" }, new string[0][]));
        Assert.Equal((ProductTier.Community, true), LicenseHelper.Resolve("community", new string[0], new string[0][]));
        Assert.Equal((ProductTier.Trial, true), LicenseHelper.Resolve("Trial", new string[0], new string[0][]));
        Assert.Equal((ProductTier.None, false), LicenseHelper.Resolve(null, new string[0], new string[0][]));
    }

    [Fact]
    public void PublishModes()
    {
        Assert.True(PublishHelper.IsTrimmed("true", null));
        Assert.False(PublishHelper.IsTrimmed("true", "Copy"));
        Assert.False(PublishHelper.IsAheadOfTime(null, "true", null, "ios", "iossimulator-arm64"));
        Assert.True(PublishHelper.IsAheadOfTime(null, null, null, "ios", "ios-arm64"));
        Assert.False(PublishHelper.IsAheadOfTime(null, "true", "true", "android", "android-arm64"));
        Assert.True(PublishHelper.IsAheadOfTime(null, "true", null, "android", "android-arm64"));
    }

    [Fact]
    public void QuoteDoublesBackslashesOnlyBeforeAQuoteOrTheEnd()
    {
        Assert.Equal("\"C:\\dir\\\\\"", CollectorLauncher.Quote("C:\\dir\\"));
        Assert.Equal("\"a\\\\\\\"b\\c\"", CollectorLauncher.Quote("a\\\"b\\c"));
    }

    [Fact]
    public void SecondAtomicWriterLosesAndTheFirstContentStaysWhole()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "id");
        Assert.True(AtomicFile.TryCreate(path, new byte[] { 1, 2, 3 }));
        Assert.False(AtomicFile.TryCreate(path, new byte[] { 9 }));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void EnvironmentNamesIgnoreCaseAndIsSetNeedsAValue()
    {
        var environment = Environment(("Path", "a"), ("PATH", "b"), ("EMPTY", ""));
        Assert.Equal("b", environment.Get("path"));
        Assert.True(environment.Contains("empty"));
        Assert.False(environment.IsSet("EMPTY"));
        Assert.False(environment.HasValue("MISSING", ""));
    }
}
