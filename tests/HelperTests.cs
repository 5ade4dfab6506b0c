/*
 * Checks two parts of the helper-process link. The first test checks that the core starts and
 * stops a separate process that resolves network file paths. The second checks the length-prefixed
 * string framing used on that link. Process presence is read from /proc, so the first test needs a
 * Linux host.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LaunchFileDrReadMe;
using Xunit;
using Core = DBRepairCore.DBRepairCore;

namespace Tests
{
    public class HelperTests
    {
        [Fact]
        public void HelperResolvesPathsUntilStopped()
        {
            Core core = new Core();
            string file = TestFiles.Write("Net.QBW", "QBW 22 5 pro 7000");

            // The path lookups run only after the helper has been seen running.
            core.StartEvaluatedProc();
            Assert.True(HelperRuns(true));
            Assert.Equal(file, core.GetNWFilePath(file));
            // A name ending in ".ND" in the file's folder resolves to the company file, and a path
            // that doesn't exist gives "".
            Assert.Equal(file, core.GetNWFilePath(Path.Combine(Path.GetDirectoryName(file), "Net .ND")));
            Assert.Equal("", core.GetNWFilePath(file + ".missing"));
            core.StopEvaluatedProc();
            Assert.False(HelperRuns(false));
        }

        [Fact]
        public void StreamStringFramesWithATwoByteLengthCappedAt65535()
        {
            MemoryStream stream = new ShortReads();
            StreamString framing = new StreamString(stream);

            Assert.Equal(302, framing.WriteString(new string('a', 300)));
            Assert.Equal(70002, framing.WriteString(new string('b', 70000)));
            byte[] bytes = stream.ToArray();
            // The length prefix is big-endian, so 300 becomes 0x01 0x2C. The second prefix starts
            // at byte 302 as 0xFF 0xFF, and only 65535 bytes follow it.
            Assert.Equal(new byte[] { 0x01, 0x2C }, bytes.Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, bytes.Skip(302).Take(2));
            Assert.Equal(302 + 2 + 65535, bytes.Length);

            // ShortReads makes ReadString gather each body over several reads. The second string
            // comes back cut to 65535 characters.
            stream.Position = 0;
            Assert.Equal(new string('a', 300), framing.ReadString());
            Assert.Equal(new string('b', 65535), framing.ReadString());
        }

        /// <summary>A stream that hands back at most 4096 bytes a read, as a pipe may.</summary>
        private class ShortReads : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Capping count at 4096 makes readers loop until they have the whole body.
                return base.Read(buffer, offset, Math.Min(count, 4096));
            }
        }

        /// <summary>Waits up to ten seconds for the helper process to be running, or gone.</summary>
        private static bool HelperRuns(bool expected)
        {
            for (int i = 0; i < 100; i++)
            {
                // cmdline holds a process's arguments separated by NUL bytes. This matches an
                // argument ending in LaunchFileDrReadMe.exe that is directly followed by the
                // argument FileOP.
                bool runs = Directory.GetDirectories("/proc").Any(d =>
                {
                    // Processes that end during the scan, or can't be read, count as not matching.
                    try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains("LaunchFileDrReadMe.exe\0FileOP"); }
                    catch (Exception) { return false; }
                });
                if (runs == expected)
                {
                    return runs;
                }
                Thread.Sleep(100);
            }
            // After 100 tries 100 ms apart, the opposite of expected is returned, so the caller's
            // assert fails.
            return !expected;
        }
    }
}
