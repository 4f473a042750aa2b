/*
 * Wraps macOS native calls: sysctl reads by name, IOKit service lookup by class name, and the
 * Security session query. Each returns null or false when the native call reports failure, so
 * callers receive no error codes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Avalonia.Telemetry;

internal static class MacUtil
{
    [DllImport("libc", ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int sysctlbyname(string name,
        byte[]? oldp, ref nuint oldlenp, nint newp,
        nuint newlen);

    public static byte[]? Read(string name)
    {
        // Two-call pattern: the first call passes a null buffer only to learn the value's size in
        // length.
        nuint length = 0;
        if (sysctlbyname(name, null, ref length, 0, 0) != 0)
            return null;

        var value = new byte[length];
        // The second call fills a buffer of that size; any nonzero status on either call gives
        // null.
        return sysctlbyname(name, value, ref length, 0, 0) != 0 ? null : value;
    }

    public static int? ReadInt32(string name)
    {
        var value = Read(name);
        // Values shorter than four bytes give null; BitConverter reads in the machine's byte
        // order.
        return value == null || value.Length < 4 ? null : BitConverter.ToInt32(value, 0);
    }

    public static long? ReadInt64(string name)
    {
        var value = Read(name);
        return value == null || value.Length < 8 ? null : BitConverter.ToInt64(value, 0);
    }

    public static string? ReadString(string name)
    {
        var value = Read(name);
        // Trailing NUL characters are removed, so a C string such as "14.2\0" becomes "14.2".
        return value == null ? null : Encoding.UTF8.GetString(value).TrimEnd('\0');
    }

    private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    /// <summary>
    /// Security session constants passed to and tested against SessionGetInfo.
    /// </summary>
    private const uint CallerSecuritySession = 0xFFFFFFFF;
    private const uint SessionHasGraphicAccess = 0x00000010;

    [DllImport(IOKit, ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern nint IOServiceMatching(string name);

    [DllImport(IOKit)]
    private static extern uint IOServiceGetMatchingService(uint mainPort, nint matching);

    [DllImport(IOKit)]
    private static extern int IOObjectRelease(uint service);

    [DllImport(Security)]
    private static extern int SessionGetInfo(uint session, out uint sessionId, out uint attributes);

    public static bool HasService(string className)
    {
        // A zero service handle means no matching service was found.
        var service = IOServiceGetMatchingService(0, IOServiceMatching(className));
        if (service == 0)
            return false;
        // A found service object is released straight away, since only its existence is reported.
        IOObjectRelease(service);
        return true;
    }

    /// <summary>
    /// True only when the call succeeds and the SessionHasGraphicAccess bit is set in the returned
    /// attributes.
    /// </summary>
    public static bool HasGraphicSession() =>
        SessionGetInfo(CallerSecuritySession, out _, out var attributes) == 0
        && (attributes & SessionHasGraphicAccess) != 0;
}
