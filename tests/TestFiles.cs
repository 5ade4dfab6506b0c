using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The repair engine and the current directory are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestFiles
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs"));

        /// <summary>Starts a Python stand-in from stubs/ and waits for the line it prints once it serves.</summary>
        public static Process StartStandIn(string script, string arguments)
        {
            Process standIn = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, script) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            standIn.StandardOutput.ReadLine();
            return standIn;
        }

        /// <summary>Puts stubs/bin (net, xdg-open) first on PATH.</summary>
        public static void UseStubBin()
        {
            string bin = Path.Combine(Stubs, "bin");
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin))
            {
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            }
        }

        /// <summary>Writes a company file in the engine stand-in's format into a new folder.</summary>
        public static string Write(string name, params string[] lines)
        {
            string dir = Path.Combine(Path.GetTempPath(), "qbfdtest", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}
