/*
 * Reports the processor count and physical memory in GiB, snapped to a fixed table of sizes.
 * MemoryGb reads total memory per platform: GlobalMemoryStatusEx on Windows, hw.memsize through
 * MacUtil on macOS and /proc/meminfo on Linux. It passes the result to NearestSizeGb. Any
 * exception, a non-positive value or an unsupported platform gives null.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.System.SystemInformation;

namespace Avalonia.Telemetry
{
    /// <summary>
    /// Reports the scale of the build machine. The memory size is bucketed rather than sent
    /// raw: in coarse steps it still answers the triage questions (slow hardware, low memory)
    /// while identifying the machine less.
    /// </summary>
    internal static class HardwareHelper
    {
        private static readonly int[] MemorySizes =
            { 1, 2, 3, 4, 6, 8, 12, 16, 18, 24, 32, 36, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024, 1536, 2048 };

        public static int ProcessorCount => Environment.ProcessorCount;

        public static int? MemoryGb()
        {
            try
            {
                var bytes = ReadMemoryBytes();
                return bytes is > 0 ? NearestSizeGb(bytes.Value) : null;
            }
            catch
            {
                return null;
            }
        }

        public static int NearestSizeGb(long bytes)
        {
            var gb = bytes / 1024.0 / 1024 / 1024;
            // Above the largest entry, 2048, the size is rounded to a multiple of 1024 using
            // Math.Round's default banker's rounding: 3000 GiB becomes 3072, but 2560 GiB (exactly
            // 2.5) becomes 2048.
            if (gb > MemorySizes[MemorySizes.Length - 1])
            {
                return (int)Math.Round(gb / 1024) * 1024;
            }

            // Picks the entry closest to the fractional GiB, so 15.6 gives 16. OrderBy is stable,
            // so a tie goes to the earlier, smaller entry: 5 gives 4, not 6.
            return MemorySizes.OrderBy(size => Math.Abs(size - gb)).First();
        }

        private static long? ReadMemoryBytes()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return ReadWindowsMemory();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return MacUtil.ReadInt64("hw.memsize");
            }

            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? ReadLinuxMemory() : null;
        }

        private static unsafe long? ReadWindowsMemory()
        {
            // GlobalMemoryStatusEx requires dwLength to be set to the structure size before the
            // call; a false return yields null.
            var status = new MEMORYSTATUSEX { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
            return PInvoke.GlobalMemoryStatusEx(ref status) ? (long)status.ullTotalPhys : null;
        }

        private static readonly char[] FieldSeparators = { ' ', '\t' };

        private static long? ReadLinuxMemory()
        {
            var line = File.ReadLines("/proc/meminfo")
                .FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
            if (line is null)
            {
                return null;
            }

            var fields = line.Split(FieldSeparators, StringSplitOptions.RemoveEmptyEntries);

            // /proc/meminfo reports kB, so "MemTotal: 16318480 kB" gives 16318480 times 1024
            // bytes; a malformed line gives null.
            return fields.Length >= 2 && long.TryParse(fields[1], out var kb) ? kb * 1024 : null;
        }
    }
}
