/*
 * Guesses whether the build runs in an interactive desktop session, using a different test per
 * platform and returning false on other platforms or any exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Avalonia.Telemetry;

internal static class SessionHelper
{
    public static bool IsInteractive(BuildEnvironment environment)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Environment.UserInteractive;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return MacUtil.HasGraphicSession();

            // On Linux, a non-empty DISPLAY or WAYLAND_DISPLAY in the captured environment counts
            // as interactive.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return environment.IsSet("DISPLAY")
                    || environment.IsSet("WAYLAND_DISPLAY");
        }
        catch
        {
        }

        return false;
    }
}
