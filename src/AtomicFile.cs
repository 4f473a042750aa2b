using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Avalonia.Telemetry;

/// <summary>Writes a file that appears whole or not at all, so concurrent processes cannot expose or replace a partial file.</summary>
internal static class AtomicFile
{
    /// <remarks>EEXIST, the errno link(2) reports when the destination already exists, in the numbering every supported Unix kernel shares.</remarks>
    private const int NameTaken = 17;

    /// <summary>
    /// SetLastError lets GetLastWin32Error read errno after the call.
    /// </summary>
    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int Link(byte[] existing, byte[] created);

    /// <summary>
    /// Creates the file at <paramref name="path"/> with one the <paramref name="write"/> delegate fills. Returns <c>true</c> when this call published the file, or <c>false</c> when another process published first and keeps its complete bytes. The file under construction lives in the destination's own folder, so publishing always stays on one file system.
    /// </summary>
    public static bool TryCreate(string path, Action<Stream> write)
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new ArgumentException("The path names no folder.", nameof(path));

        // A fresh random name keeps concurrent writers from sharing a temporary.
        var temporary = Path.Combine(directory, "write_" + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            // The stream is closed before publishing, so the file is complete when it appears.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                write(stream);

            return Publish(temporary, path);
        }
        catch (IOException) when (File.Exists(path))
        {
            return false;
        }
        finally
        {
            // Always runs: after a hard link the published name keeps the bytes, and after a move
            // the temporary is already gone, so this never removes the winner.
            TryDelete(temporary);
        }
    }

    /// <summary>Publishes a finished file as <paramref name="path"/> without ever replacing one that already exists, reporting whether this call won. Unix does it with one atomic <c>link(2)</c>; Windows uses <c>File.Move</c>, which fails when the destination exists.</summary>
    private static bool Publish(string temporary, string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var linked = TryLink(temporary, path);

            if (linked != null)
                return linked.Value;

            // No hard-link support on this file system; fall back to a move.
        }

        File.Move(temporary, path);

        return true;
    }

    /// <returns><c>true</c> when <paramref name="created"/> now names the very file <paramref name="existing"/> named; <c>false</c> when that name was taken by another file; <c>null</c> when the attempt failed for any other reason.</returns>
    private static bool? TryLink(string existing, string created)
    {
        try
        {
            if (Link(NativePath(existing), NativePath(created)) == 0)
                return true;

            // Only EEXIST means another process won; other errors fall back to a move.
            return Marshal.GetLastWin32Error() == NameTaken ? false : null;
        }
        catch (Exception)
        {
            // Covers a missing or unloadable libc, which also falls back to a move.
            return null;
        }
    }

    /// <summary>Encodes a path for native code as null-terminated UTF-8.</summary>
    private static byte[] NativePath(string path) => Encoding.UTF8.GetBytes(path + "\0");

    /// <param name="content">Bytes the winning file holds, exactly and when complete</param>
    public static bool TryCreate(string path, byte[] content)
    {
        return TryCreate(path, stream => { stream.Write(content, 0, content.Length); });
    }

    /// <returns><c>true</c> when the file is gone or was already missing</returns>
    public static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
