/*
 * Starts a command line as a detached, windowless Windows process and returns without waiting for
 * it to finish.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.System.Threading;

namespace Avalonia.Telemetry;

internal static class WinProcUtil
{
    public static unsafe void StartBackground(string commandLine, string? workingDirectory)
    {
        // cb must carry the structure size for CreateProcess to accept it.
        var startupInfo = new STARTUPINFOW
        {
            cb = (uint)Marshal.SizeOf<STARTUPINFOW>()
        };

        // CreateProcess needs a writable, NUL-terminated command line, so a separate character
        // copy is passed.
        Span<char> mutableCommandLine = (commandLine + '\0').ToCharArray();

        if (!PInvoke.CreateProcess(
                default,
                ref mutableCommandLine,
                default,
                default,
                false,
                PROCESS_CREATION_FLAGS.DETACHED_PROCESS | PROCESS_CREATION_FLAGS.CREATE_NEW_PROCESS_GROUP | PROCESS_CREATION_FLAGS.CREATE_NO_WINDOW,
                null,
                workingDirectory,
                in startupInfo,
                out var processInformation))
        {
            // The parameterless constructor picks up the last Win32 error from the failed call.
            throw new Win32Exception();
        }

        // Closing both handles drops only this process's references; the started process keeps
        // running.
        PInvoke.CloseHandle(processInformation.hProcess);
        PInvoke.CloseHandle(processInformation.hThread);
    }
}
