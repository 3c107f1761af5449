/*
 * Launches the built program through the dotnet host with all three standard streams redirected,
 * so a test can write a line to stop it and read its output, errors and exit code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ApHandler.Tests
{
    /// <summary>
    /// Runs the built program as users run it, in its own process.
    /// </summary>
    internal static class ProgramProcess
    {
        internal static Process Start(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The program's dll is taken from beside the test assembly, and ArgumentList passes
            // each word to Main as one element without quoting.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ApHandler.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }
    }
}
