/*
 * Estimates two 0–100 confidence scores, one that the machine is virtual and one that it is a
 * server, from platform-specific evidence. Detect picks the Windows, macOS or Linux path, and each
 * path runs independent probes that add positive or negative weights to two shared Score objects.
 * Probes run through Probe, so one failing probe only loses its own evidence. Firmware vendor
 * strings go through Firmware, which scores both values and returns whether it judged the machine
 * virtualized; the Linux path feeds that result and the earlier CPU flag into later checks, so
 * probe order matters there.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Avalonia.Telemetry;

internal static class MachineKindHelper
{
    /// <summary>
    /// Scores begin at NoEvidence; a probe adds Strong or Weak, or subtracts them. For example, 50
    /// + 45 - 25 ends at 70.
    /// </summary>
    private const int NoEvidence = 50, Strong = 45, Weak = 25;

    /// <summary>
    /// Matched as case-insensitive prefixes of trimmed firmware fields, so "VMware, Inc." matches
    /// "VMware".
    /// </summary>
    private static readonly string[] HypervisorPrefixes =
    {
        "KVM", "OpenStack", "KubeVirt", "Alibaba Cloud ECS", "Amazon EC2", "QEMU", "VMware", "VMW", "innotek GmbH",
        "VirtualBox", "Xen", "Bochs", "Parallels", "BHYVE", "Hyper-V", "Apple Virtualization"
    };

    private static readonly string[] CloudPrefixes =
    {
        "Amazon EC2", "Google Compute Engine", "OpenStack", "KubeVirt", "Alibaba Cloud", "DigitalOcean", "Hetzner"
    };

    private static readonly string[] DesktopHypervisorPrefixes =
    {
        "Parallels", "innotek GmbH", "VirtualBox"
    };

    /// <summary>
    /// Firmware matching this prefix is not taken as virtual by prefix; Firmware then decides from
    /// the CPU hypervisor flag instead.
    /// </summary>
    private const string GooglePrefix = "Google Compute Engine";
    /// <summary>
    /// Compared for exact equality against the trimmed chassis asset tag in the Linux path.
    /// </summary>
    private const string AzureAssetTag = "7783-7084-3265-9085-8269-3286-77";

    public static (byte Vm, byte Server) Detect()
    {
        var vm = new Score();
        var server = new Score();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            DetectWindows(vm, server);
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            DetectMac(vm, server);
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            DetectLinux(vm, server);

        // On an unrecognised platform no probe runs and both values stay at 50.
        return (vm.Value, server.Value);
    }

    private static void Probe(Action probe)
    {
        // Every exception is swallowed; weights already added inside the probe before the failure
        // are kept.
        try { probe(); }
        catch { }
    }

    private static bool? Firmware(Score vm, Score server, bool? cpuHypervisor, string? vendor, string? product,
        string? version, string? boardVendor, string? biosVendor)
    {
        var fields = new[] { vendor, product, version, boardVendor, biosVendor };
        // With all five fields blank nothing is scored and null tells the caller firmware gave no
        // answer.
        if (fields.All(string.IsNullOrWhiteSpace))
            return null;

        // Example: vendor "Amazon EC2" with product "m5.metal" makes metal true, and a metal
        // instance is never counted as virtualized.
        var metal = StartsWith(vendor, "Amazon EC2") && IsMetalInstanceType(product);
        var cloud = StartsWithAny(fields, CloudPrefixes);
        // Without a Google field, Hyper-V or a hypervisor prefix decides. With one, only a CPU
        // flag of false clears it, so the null passed on Windows counts as virtualized.
        var virtualized = !metal && (
            !fields.Any(f => StartsWith(f, GooglePrefix)) ? IsHyperV(vendor, product) || StartsWithAny(fields, HypervisorPrefixes) : cpuHypervisor != false);
        // Virtualized adds 45; otherwise cloud firmware adds nothing and anything else subtracts
        // 25.
        vm.Add(virtualized ? Strong : cloud ? 0 : -Weak);

        if (cloud)
            server.Add(Strong);
        else if (StartsWithAny(fields, DesktopHypervisorPrefixes))
            server.Add(-Weak);

        return virtualized;
    }

    private static bool IsHyperV(string? vendor, string? product) =>
        StartsWith(vendor, "Microsoft Corporation") && StartsWith(product, "Virtual Machine");

    private static bool IsMetalInstanceType(string? product)
    {
        // A null product becomes empty, which has no ".metal" and gives false.
        var name = product?.Trim() ?? "";
        var i = name.IndexOf(".metal", StringComparison.OrdinalIgnoreCase);
        if (i < 0)
            return false;
        var end = i + ".metal".Length;
        // ".metal" must end the name or be followed by '-': "m5.metal" and "m5.metal-48xl" pass,
        // "m5.metalx" does not.
        return end == name.Length || name[end] == '-';
    }

    private static bool StartsWithAny(string?[] fields, string[] prefixes) =>
        fields.Any(f => prefixes.Any(p => StartsWith(f, p)));

    private static bool StartsWith(string? value, string prefix) =>
        value != null && value.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    private static void DetectWindows(Score vm, Score server)
    {
        // No CPU hypervisor flag is read on Windows, so null is passed.
        Probe(() => Firmware(vm, server,
            null,
            ReadRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemManufacturer"),
            ReadRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName"),
            ReadRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemVersion"),
            ReadRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "BaseBoardManufacturer"),
            ReadRegistryString("HARDWARE\\DESCRIPTION\\System\\BIOS", "BIOSVendor")));

        Probe(() =>
        {
            var type = ReadRegistryString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallationType");
            // A null type makes the lifted comparison false, and then the equality check fails
            // too, so a missing value adds nothing.
            if (type?.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0)
                server.Add(Strong);
            else if (string.Equals(type, "Client", StringComparison.OrdinalIgnoreCase))
                server.Add(-Weak);
        });

        Probe(() =>
        {
            // Any battery flag other than 128 or 255 lowers the server score by 45.
            if (Windows.Win32.PInvoke.GetSystemPowerStatus(out var status)
                && status.BatteryFlag is not 128 and not 255)
                server.Add(-Strong);
        });
    }

    private static unsafe string? ReadRegistryString(string subKey, string name)
    {
        // The buffer holds 256 characters, which is 512 bytes; a nonzero status, including a value
        // that does not fit, gives null.
        char* buffer = stackalloc char[256];
        uint bytes = 256 * sizeof(char);

        fixed (char* subKeyPtr = subKey)
        fixed (char* namePtr = name)
        {
            // Accepts only REG_SZ values and reads the 64-bit registry view whatever the process
            // bitness.
            var flags = Windows.Win32.System.Registry.REG_ROUTINE_FLAGS.RRF_RT_REG_SZ |
                        Windows.Win32.System.Registry.REG_ROUTINE_FLAGS.RRF_SUBKEY_WOW6464KEY;

            if (Windows.Win32.PInvoke.RegGetValue(
                    Windows.Win32.System.Registry.HKEY.HKEY_LOCAL_MACHINE,
                    subKeyPtr,
                    namePtr,
                    flags,
                    null,
                    buffer,
                    &bytes) != 0)
                return null;
        }

        // bytes now holds the size actually written, including the terminator that TrimEnd
        // removes.
        return new string(buffer, 0, (int)(bytes / sizeof(char))).TrimEnd('\0');
    }

    private static void DetectMac(Score vm, Score server)
    {
        // 1 adds 45, 0 subtracts 25, and a missing or other value adds nothing.
        Probe(() => vm.Add(MacUtil.ReadInt32("kern.hv_vmm_present") switch
        {
            1 => Strong,
            0 => -Weak,
            _ => 0
        }));

        Probe(() =>
        {
            var model = MacUtil.ReadString("hw.model");
            if (string.IsNullOrEmpty(model))
                return;
            if (StartsWith(model, "VirtualMac") || StartsWith(model, "VMware"))
                vm.Add(Strong);
            else
            {
                // A model that is neither VirtualMac nor VMware lowers both the virtual and the
                // server score by 25.
                vm.Add(-Weak);
                server.Add(-Weak);
            }
        });

        Probe(() =>
        {
            // Finding this IOKit service lowers the server score by 45.
            if (MacUtil.HasService("AppleSmartBattery"))
                server.Add(-Strong);
        });
    }

    private static void DetectLinux(Score vm, Score server)
    {
        Probe(() =>
        {
            // A WSL kernel or a release ending in "-linuxkit" lowers the server score by 45.
            var release = File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
            if (LinuxHostHelper.IsWslKernel(release) || release.EndsWith("-linuxkit", StringComparison.OrdinalIgnoreCase))
                server.Add(-Strong);
        });

        // Captured by the closures so this flag, set by the next probe, reaches Firmware; the
        // cpuinfo probe must run first.
        bool? cpuHypervisor = null;
        Probe(() =>
        {
            var flags = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("flags", StringComparison.Ordinal));
            if (flags != null)
            {
                // Only the first "flags" line is read, split on spaces and tabs and matched as a
                // whole word.
                cpuHypervisor = flags.Split(new[] { ' ', '\t' }).Contains("hypervisor");
                vm.Add(cpuHypervisor.Value ? Strong : -Weak);
            }
        });

        Probe(() =>
        {
            var vendor = ReadDmi("sys_vendor");
            var product = ReadDmi("product_name");
            // The five values come from /sys/class/dmi/id; missing files give null.
            var virtualized = Firmware(vm, server, cpuHypervisor, vendor, product,
                ReadDmi("product_version"), ReadDmi("board_vendor"), ReadDmi("bios_vendor"));
            // A Hyper-V guest whose chassis asset tag equals AzureAssetTag adds a further 45 to
            // the server score.
            if (virtualized == true
                && IsHyperV(vendor, product)
                && ReadDmi("chassis_asset_tag")?.Trim() == AzureAssetTag)
                server.Add(Strong);
            // Chassis type is used only when firmware said not virtualized; a null result skips
            // it, as does a non-numeric value.
            if (virtualized == false
                && int.TryParse(ReadDmi("chassis_type")?.Trim(), out var chassis))
                server.Add(ChassisWeight(chassis));
        });

        Probe(() =>
        {
            var raw = File.ReadAllBytes("/sys/firmware/dmi/entries/0-0/raw");
            // The file must be at least 20 bytes and the value at index 1 at least 20 before bit
            // 0x10 of index 19 is tested.
            if (raw.Length >= 20 && raw[1] >= 20 && (raw[19] & 0x10) != 0)
                vm.Add(Strong);
        });

        Probe(() =>
        {
            // Without a device tree this probe adds nothing.
            if (!Directory.Exists("/proc/device-tree")) return;
            if (File.Exists(Path.Combine("/proc/device-tree", "hypervisor", "compatible"))
                || ReadStrings(Path.Combine("/proc/device-tree", "compatible"))
                    .Any(c => c is "linux,dummy-virt" or "qemu,pseries")
                || Directory.EnumerateFileSystemEntries("/proc/device-tree")
                    .Any(e => Path.GetFileName(e).Contains("fw-cfg")))
                vm.Add(Strong);
        });

        Probe(() =>
        {
            if (Directory.Exists("/sys/bus/virtio/devices")
                && Directory.EnumerateFileSystemEntries("/sys/bus/virtio/devices").Any())
                vm.Add(Strong);
        });

        Probe(() =>
        {
            // A supply counts only if its type reads "Battery" and its scope is not "Device"; one
            // such supply subtracts 45 once.
            if (Directory.Exists("/sys/class/power_supply")
                && Directory.EnumerateFileSystemEntries("/sys/class/power_supply")
                    .Any(s => ReadText(Path.Combine(s, "type")) == "Battery"
                              && ReadText(Path.Combine(s, "scope")) != "Device"))
                server.Add(-Strong);
        });
    }

    /// <summary>
    /// Worked example: chassis 9 gives -45, 3 gives -25, 17 gives +45, and an unlisted value such
    /// as 1 gives 0.
    /// </summary>
    private static int ChassisWeight(int chassis) => chassis switch
    {
        8 or 9 or 10 or 14 or 30 or 31 or 32 => -Strong,
        3 or 4 or 6 or 7 or 13 or 35 or 36 => -Weak,
        17 or 23 or 25 or 28 or 29 => Strong,
        _ => 0
    };

    private static string? ReadDmi(string name) => ReadText(Path.Combine("/sys/class/dmi/id", name));

    /// <summary>
    /// Returns trimmed file contents, or null when the file does not exist.
    /// </summary>
    private static string? ReadText(string path) =>
        File.Exists(path) ? File.ReadAllText(path).Trim() : null;

    /// <summary>
    /// Splits NUL-separated contents and drops empty parts, so "a\0b\0" gives ["a","b"].
    /// </summary>
    private static string[] ReadStrings(string path) =>
        File.Exists(path)
            ? File.ReadAllText(path).Split('\0').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray()
            : Array.Empty<string>();

    private sealed class Score
    {
        /// <summary>
        /// The running total is not clamped during additions, so it may go below 0 or above 100.
        /// </summary>
        private int _value = NoEvidence;

        public void Add(int weight) => _value += weight;

        /// <summary>
        /// Clamped when read: a total of 140 reports 100 and -20 reports 0.
        /// </summary>
        public byte Value => (byte)Math.Max(0, Math.Min(100, _value));
    }
}
