/*
 * Starts the collector as a separate dotnet process, skipping any call made within ten seconds of
 * the last launch. Start finds the collector DLL and its runtimeconfig.json beside the task
 * assembly and throws when either is missing. It runs them with "dotnet exec" through the host
 * named by DOTNET_HOST_PATH, or plain "dotnet" otherwise. Windows receives one command line built
 * with Quote, while other systems use Process.Start. The launch time is stored only after a launch
 * succeeds, so a failure leaves later calls free to retry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Avalonia.Telemetry
{
    /// <summary>
    /// Starts the collector as its own process rather than in-process: the build must not
    /// wait for the upload and must complete even if the collector fails. The process runs
    /// from the task's directory with no captured output.
    /// </summary>
    internal static class CollectorLauncher
    {
        private const string CollectorAssembly = "Avalonia.BuildServices.Collector.dll";
        private const string RuntimeConfig = "runtimeconfig.json";

        // MSBuild can run the task more than once for a single build. A short interval
        // collapses those launches into one.
        private static readonly long RelaunchInterval = Stopwatch.Frequency * 10;
        /// <summary>
        /// Stopwatch timestamp of the last launch, accessed through Interlocked; zero means no
        /// launch has happened yet.
        /// </summary>
        private static long _lastStart;

        public static void Start()
        {
            var now = Stopwatch.GetTimestamp();
            var last = Interlocked.Read(ref _lastStart);
            // A call four seconds after a launch returns at once, while a call twelve seconds
            // after launches again.
            if (last != 0 && now - last < RelaunchInterval)
            {
                return;
            }

            var directory = Path.GetDirectoryName(typeof(CollectorLauncher).Assembly.Location);
            if (directory is null || directory.Length == 0)
            {
                throw new FileNotFoundException("The task assembly has no location on disk.");
            }

            var assembly = Path.Combine(directory, CollectorAssembly);
            var runtimeConfig = Path.Combine(directory, RuntimeConfig);
            if (!File.Exists(assembly) || !File.Exists(runtimeConfig))
            {
                throw new FileNotFoundException("The collector is missing from the package.", assembly);
            }

            var host = DotnetHost();
            var arguments = "exec --runtimeconfig " + Quote(runtimeConfig) + " " + Quote(assembly);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WinProcUtil.StartBackground(Quote(host) + " " + arguments, directory);
            }
            else
            {
                // Redirecting the standard streams gives the child its own pipes rather than the
                // build's handles. The parent's ends are closed at once, and disposing the Process
                // object releases the handle without stopping the child.
                using (var process = Process.Start(new ProcessStartInfo
                       {
                           FileName = host,
                           Arguments = arguments,
                           WorkingDirectory = directory,
                           CreateNoWindow = true,
                           UseShellExecute = false,
                           RedirectStandardInput = true,
                           RedirectStandardOutput = true,
                           RedirectStandardError = true
                       }))
                {
                    process?.StandardError.Close();
                    process?.StandardInput.Close();
                    process?.StandardOutput.Close();
                }
            }

            Interlocked.Exchange(ref _lastStart, now);
        }

        private static string DotnetHost()
        {
            var host = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
            // Falls back to "dotnet", found on PATH, when the variable is unset or names no
            // existing file.
            return host is { Length: > 0 } && File.Exists(host) ? host : "dotnet";
        }

        /// <summary>Quotes an argument for the command-line escaping rules.</summary>
        internal static string Quote(string argument)
        {
            // Backslashes are literal unless they precede a quote, so only runs that end at a
            // quote are doubled, and each quote becomes \". For example, C:\a b\ becomes "C:\a
            // b\\" and a\"b becomes "a\\\"b".
            var result = new StringBuilder(argument.Length + 2).Append('"');
            for (var i = 0; i < argument.Length; i++)
            {
                var c = argument[i];
                if (c == '\\')
                {
                    var run = 1;
                    while (i + 1 < argument.Length && argument[i + 1] == '\\')
                    {
                        i++;
                        run++;
                    }

                    // A run ends at a quote either when it ends the argument, because the closing
                    // quote follows, or when a literal quote follows.
                    var escape = i + 1 == argument.Length || argument[i + 1] == '"';
                    result.Append('\\', escape ? run * 2 : run);
                }
                else if (c == '"')
                {
                    result.Append('\\').Append('"');
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.Append('"').ToString();
        }
    }
}
