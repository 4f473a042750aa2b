using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Avalonia.Telemetry
{
    /// <summary>
    /// Describes the Linux host a build ran on: runtime and tooling vary by desktop stack and
    /// display server. macOS and Windows have no equivalent axes, so the results are empty
    /// there.
    /// </summary>
    internal static class LinuxHostHelper
    {
        /// <summary>
        /// The desktop environment, display server and whether this is a WSL distribution,
        /// each read off the build environment. The last is taken from WSL_DISTRO_NAME or
        /// WSL_INTEROP, else from the kernel release string.
        /// </summary>
        public static (LinuxDesktop?, DisplayServer?, bool) Detect(BuildEnvironment environment)
        {
            // Elsewhere no desktop or display server is reported, and WSL is false.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return (null, null, false);
            }

            return (
                ParseDesktop(environment.Get("XDG_CURRENT_DESKTOP")),
                DetectDisplayServer(environment),
                IsWsl(environment));
        }

        private static readonly (string Name, LinuxDesktop Desktop)[] Desktops =
        {
            ("GNOME", LinuxDesktop.Gnome),
            ("GNOME-Flashback", LinuxDesktop.Gnome),
            ("GNOME-Classic", LinuxDesktop.Gnome),
            ("KDE", LinuxDesktop.Kde),
            ("XFCE", LinuxDesktop.Xfce),
            ("Cinnamon", LinuxDesktop.Cinnamon),
            ("MATE", LinuxDesktop.Mate),
            ("LXQt", LinuxDesktop.Lxqt),
            ("LXDE", LinuxDesktop.Lxde),
            ("Budgie", LinuxDesktop.Budgie),
            ("Pantheon", LinuxDesktop.Pantheon),
            ("Deepin", LinuxDesktop.Deepin),
            ("DDE", LinuxDesktop.Deepin),
            ("COSMIC", LinuxDesktop.Cosmic),
            ("Unity", LinuxDesktop.Unity),
            ("UKUI", LinuxDesktop.Ukui),
            ("Enlightenment", LinuxDesktop.Enlightenment),
            ("Hyprland", LinuxDesktop.Hyprland),
            ("sway", LinuxDesktop.Sway),
            ("i3", LinuxDesktop.I3),
            ("niri", LinuxDesktop.Niri)
        };

        /// <summary>
        /// Maps XDG_CURRENT_DESKTOP to a bucket. The variable is a colon-delimited,
        /// possibly ordered-by-priority list, possibly carrying an "X-" prefix.
        /// </summary>
        public static LinuxDesktop ParseDesktop(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return LinuxDesktop.None;
            }

            // Segments are tried in order, so the first recognised desktop wins; for example
            // "ubuntu:GNOME" gives Gnome.
            foreach (var segment in value.Split(':'))
            {
                var name = segment.Trim();
                if (name.StartsWith("X-", StringComparison.OrdinalIgnoreCase))
                {
                    // "X-Cinnamon" is matched as "Cinnamon".
                    name = name.Substring(2);
                }

                var match = Desktops.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (match.Name is not null)
                {
                    return match.Desktop;
                }
            }

            // A non-empty value with no known segment is Other, which is distinct from None.
            return LinuxDesktop.Other;
        }

        public static DisplayServer DetectDisplayServer(BuildEnvironment environment)
        {
            // An explicit session type wins; the DISPLAY variables are only consulted when it is
            // missing or names something else.
            var type = environment.Get("XDG_SESSION_TYPE")?.Trim().ToLowerInvariant();
            switch (type)
            {
                case "wayland":
                    return DisplayServer.Wayland;
                case "x11":
                    return DisplayServer.X11;
            }

            // WAYLAND_DISPLAY is checked before DISPLAY because XWayland sessions set both.
            if (!string.IsNullOrEmpty(environment.Get("WAYLAND_DISPLAY")))
            {
                return DisplayServer.Wayland;
            }

            if (!string.IsNullOrEmpty(environment.Get("DISPLAY")))
            {
                return DisplayServer.X11;
            }

            // A tty or unspecified session, or no type at all, means no display server; any other
            // unknown type is Other.
            return string.IsNullOrEmpty(type) || type is "tty" or "unspecified"
                ? DisplayServer.None
                : DisplayServer.Other;
        }

        public static bool IsWsl(BuildEnvironment environment)
        {
            if (environment.Contains("WSL_DISTRO_NAME") || environment.Contains("WSL_INTEROP"))
            {
                return true;
            }

            try
            {
                // A missing or unreadable osrelease file counts as not WSL.
                return IsWslKernel(File.ReadAllText("/proc/sys/kernel/osrelease"));
            }
            catch
            {
                return false;
            }
        }

        public static bool IsWslKernel(string release)
        {
            // "microsoft" is matched in any case, because kernel release strings differ in case;
            // "WSL" must match exactly.
            return release.IndexOf("microsoft", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   release.IndexOf("WSL", StringComparison.Ordinal) >= 0;
        }
    }
}
