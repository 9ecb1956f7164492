/*
 * Finds and runs the product's built executables for the integration tests. Root climbs four
 * directories from the test output folder, and Output builds a Debug bin path beneath it. Run
 * starts mono on the exe, writes the given bytes to standard input, closes it, and collects
 * standard output and the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DalraRio.Tests
{
    /// <summary>Runs a built program of the product under Mono, as its README starts it.</summary>
    internal static class Programs
    {
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

        internal static string Output(string part, string file)
        {
            return Path.Combine(Root, part, "bin", "Debug", file);
        }

        internal static int Run(string exe, string arguments, byte[] input, out string output, string directory = null, string devices = null)
        {
            // The exe path is quoted so spaces in it survive. The arguments string is appended as
            // is, so each caller must keep its own arguments free of spaces.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = directory ?? Path.GetDirectoryName(exe),
            };
            // DALRARIO_DEVICES is set only when a caller passes a path; otherwise the child
            // inherits the test process environment.
            if (devices != null) start.EnvironmentVariables["DALRARIO_DEVICES"] = devices;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
                // Closing stdin marks end of input. Reading all of stdout before WaitForExit keeps
                // the child from blocking on a full output pipe.
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
