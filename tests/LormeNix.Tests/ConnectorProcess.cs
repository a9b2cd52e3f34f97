using System.Diagnostics;
using System.IO;

namespace LormeNix.Tests
{
    /// <summary>Runs LormeNixRest.exe the way its users do, with mono, and collects what it prints.</summary>
    public static class ConnectorProcess
    {
        /// <summary>
        /// CodeBase is a URI, and LocalPath turns it into a file path. The program is expected next
        /// to the test assembly.
        /// </summary>
        public static string ExePath => Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(ConnectorProcess).Assembly.CodeBase).LocalPath), "LormeNixRest.exe");

        public static int Run(out string output, params string[] args)
        {
            // Each argument is quoted and its inner quotes are escaped, so a value with spaces or
            // semicolons reaches the program as one argument.
            var info = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + string.Join(" ", System.Array.ConvertAll(args, a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                // Standard error is read in the background while standard output is drained.
                // Reading the two one after the other can block for good once the unread pipe
                // fills.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                output += error.Result;
                return process.ExitCode;
            }
        }
    }
}
