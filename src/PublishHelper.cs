/*
 * Decides from raw project property strings whether a publish is trimmed or ahead-of-time
 * compiled. Only the text "true", in any case, counts as true, so null or other values are false.
 */
using System;

namespace Avalonia.Telemetry;

internal static class PublishHelper
{
    /// <summary>
    /// Trimming counts unless TrimMode is "copy".
    /// </summary>
    public static bool IsTrimmed(string? publishTrimmed, string? trimMode) =>
        IsTrue(publishTrimmed) && !string.Equals(trimMode, "copy", StringComparison.OrdinalIgnoreCase);

    public static bool IsAheadOfTime(string? publishAot, string? runAotCompilation, string? androidEnableProfiledAot,
        string? targetPlatformIdentifier, string? runtimeIdentifier)
    {
        if (IsTrue(publishAot))
            return true;

        // iOS and tvOS decide by runtime identifier alone: "ios-arm64" gives true,
        // "iossimulator-arm64" or an empty one gives false.
        var platform = targetPlatformIdentifier?.ToLowerInvariant();
        if (platform == "ios" || platform == "tvos")
            return !string.IsNullOrEmpty(runtimeIdentifier)
                && runtimeIdentifier.IndexOf("simulator", StringComparison.OrdinalIgnoreCase) < 0;

        if (!IsTrue(runAotCompilation))
            return false;
        // On Android, RunAotCompilation with profiled AOT enabled gives false; elsewhere
        // RunAotCompilation alone gives true.
        return platform != "android" || !IsTrue(androidEnableProfiledAot);
    }

    private static bool IsTrue(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
