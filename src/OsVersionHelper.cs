/*
 * Builds a short operating system description such as "Windows 10.0.22631", "macOS 14.2" or
 * "Ubuntu 22.04". Describe picks a platform-specific reader and falls back to the trimmed runtime
 * OS description when that reader returns null or throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Avalonia.Telemetry;

internal static class OsVersionHelper
{
    /// <summary>
    /// Matches the first three dot-separated number groups, such as 10.0.22631.
    /// </summary>
    private static readonly Regex WindowsVersion = new(@"\d+\.\d+\.\d+");
    private static readonly char[] KeyValueSeparator = new[] { '=' };

    public static string Describe()
    {
        try
        {
            var result = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? DescribeWindows() :
                RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? DescribeMac() :
                RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? DescribeLinux() : null;
            if (result != null)
                return result;
        }
        catch { }

        // Reached on unknown platforms, on a null result and after any exception.
        return RuntimeInformation.OSDescription.Trim();
    }

    private static string? DescribeWindows()
    {
        var match = WindowsVersion.Match(RuntimeInformation.OSDescription);
        return match.Success ? "Windows " + match.Value : null;
    }

    private static string? DescribeMac()
    {
        var version = MacUtil.ReadString("kern.osproductversion");
        // Example: "14.2.1" becomes "macOS 14.2"; a missing or empty value gives null.
        return !string.IsNullOrEmpty(version) ? "macOS " + MajorMinor(version) : null;
    }

    private static string DescribeLinux()
    {
        // When neither file exists the result is plain "Linux".
        var path = File.Exists("/etc/os-release") ? "/etc/os-release" : "/usr/lib/os-release";
        if (!File.Exists(path))
            return "Linux";

        // Each line splits at its first '=' only; lines without one are ignored, a repeated key
        // keeps its last value, and surrounding quotes are stripped.
        var values = File.ReadAllLines(path)
            .Select(l => l.Split(KeyValueSeparator, 2))
            .Where(kv => kv.Length == 2)
            .GroupBy(kv => kv[0].Trim())
            .ToDictionary(g => g.Key, g => g.Last()[1].Trim().Trim('"', '\''));
        var name = values.TryGetValue("NAME", out var n) && n.Length > 0 ? n : "Linux";
        // An eight-digit all-numeric VERSION_ID such as "12345678" is dropped and only the name is
        // returned.
        if (!values.TryGetValue("VERSION_ID", out var version)
            || version.Length == 0
            || version.Length == 8 && version.All(char.IsDigit))
            return name;
        return name + " " + MajorMinor(version);
    }

    /// <summary>
    /// Keeps at most two components: "22.04.3" gives "22.04", and "12" stays "12".
    /// </summary>
    private static string MajorMinor(string version) => string.Join(".", version.Split('.').Take(2));
}
