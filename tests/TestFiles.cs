using System;
using System.IO;
using Xunit;

// The repair engine and the current directory are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestFiles
    {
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
