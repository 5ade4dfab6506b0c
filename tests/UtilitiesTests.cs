/*
 * Exercises the utility library's recovery, install-matching, version-reading, backup and
 * validation helpers against company files written by TestFiles.Write, whose leading line such as
 * "QBW 22 5 pro 7000" serves as the version record in these tests. Recovery tests place copies in
 * a folder beside the company file, and the first test polls a log under the base directory to
 * confirm that the launched program opened the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Utilities;
using Xunit;

namespace Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Log under the base directory whose lines are expected to list each file the launched
        /// program opened.
        /// </summary>
        private static readonly string QuickBooksLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickBooks", "QBW32.log");

        /// <summary>
        /// Returns the recovery folder beside the company file, creating it first so copies can be
        /// written there before the recovery object looks for them.
        /// </summary>
        private static string AdrFolder(string companyFile)
        {
            string folder = Path.Combine(Path.GetDirectoryName(companyFile), "QuickBooksAutoDataRecovery");
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void AdrRecoveryOpensTheCopyInTheMatchingQuickBooks()
        {
            string file = TestFiles.Write("Acme.QBW", "QBW 22 5 pro 7000", "DATA damaged");
            File.WriteAllLines(Path.Combine(AdrFolder(file), "Acme.QBW.adr"), new[] { "QBW 22 5 pro 7000", "DATA good" });
            AutoDataRecovery adr = new AutoDataRecovery(file);

            Assert.Equal(1, new QBProducts().NumberOfQBVersions);
            Assert.Equal("QuickBooks Pro 2012", new QBProducts().InstalledQBProducts[0].Name);
            Assert.True(adr.CheckForADRFile());
            Assert.Equal(AutoDataRecovery.ADRInvocationStatus.Success, adr.RecoverCompanyFile());
            Assert.Equal(new[] { "QBW 22 5 pro 7000", "DATA good" }, File.ReadAllLines(file));
            // Launching is asynchronous, so the log is polled rather than read once.
            Assert.True(WaitFor(() => File.Exists(QuickBooksLog) && File.ReadAllLines(QuickBooksLog).Contains(file)));
            Assert.True(Util.IsQBRunning());
            // The first recovery left the program running, so a second attempt must be refused;
            // the process is then killed so later tests start without a running instance.
            Assert.Equal(AutoDataRecovery.ADRInvocationStatus.QBAlreadyRunning, adr.RecoverCompanyFile());
            Assert.True(Util.DeleteRunningQBProcs(false));
            Assert.False(Util.IsQBRunning());
        }

        [Fact]
        public void AdrCopyIsFoundWithItsVersionAndTimeAndSwappedWithTheOriginal()
        {
            string file = TestFiles.Write("Acme.QBW", "QBW 22 5 pro 7000", "DATA damaged");
            AutoDataRecovery adr = new AutoDataRecovery(file);
            // No copy exists yet, so the check must fail before the files below are written.
            Assert.False(adr.CheckForADRFile());

            string copy = Path.Combine(AdrFolder(file), "Acme.QBW.adr");
            File.WriteAllLines(copy, new[] { "QBW 21 3 superpro 6000", "DATA good" });
            File.WriteAllText(Path.Combine(AdrFolder(file), "Acme.QBW.TLG.adr"), "TLG 6000\n");
            DateTime made = new DateTime(2026, 1, 2, 3, 4, 0);
            // Pins the copy's write time so the reported creation time can be compared exactly.
            File.SetLastWriteTime(copy, made);

            Assert.True(adr.CheckForADRFile());
            Assert.Equal(made, adr.ADRCopyCreationTime);
            // The edition token "superpro" is expected to map to the "Premier" stratum.
            Assert.Equal(new object[] { 21u, 3u, "superpro", "Premier" }, new object[] { adr.AdrCopyMajorVer, adr.AdrCopyRelease, adr.AdrCopyFlavour, adr.AdrCopyStratum });
            // Unlike the first test, the copy here carries version 21 and recovery swaps it in
            // rather than reporting Success.
            Assert.Equal(AutoDataRecovery.ADRInvocationStatus.MadeCopyAsCompanyFile, adr.RecoverCompanyFile());
            Assert.True(adr.MakeADRCopyAsMainCompanyFile());
            Assert.Equal(File.ReadAllText(copy), File.ReadAllText(file));
            Assert.Equal("TLG 6000\n", File.ReadAllText(file + ".TLG"));
            // Restoring must bring back the damaged original's exact lines.
            Assert.True(adr.GetBackOriginalFileForUpload());
            Assert.Equal(new[] { "QBW 22 5 pro 7000", "DATA damaged" }, File.ReadAllLines(file));
        }

        [Fact]
        public void MatchingInstallNeedsTheFilesVersionAndEdition()
        {
            string exePath = "";
            Assert.True(Util.IsMatchingInstallationFound(TestFiles.Write("A.QBW", "QBW 22 5 pro 7000"), true, ref exePath));
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickBooks", "QBW32.EXE"), exePath);
            // With the edition check on, a "bel" file does not match the installed "pro" edition;
            // with it off the same version matches, but version 23 still fails.
            Assert.False(Util.IsMatchingInstallationFound(TestFiles.Write("B.QBW", "QBW 22 5 bel 7000"), true, ref exePath));
            Assert.True(Util.IsMatchingInstallationFound(TestFiles.Write("C.QBW", "QBW 22 5 bel 7000"), false, ref exePath));
            Assert.False(Util.IsMatchingInstallationFound(TestFiles.Write("D.QBW", "QBW 23 1 pro 7000"), false, ref exePath));
        }

        [Fact]
        public void VersionLineIsReadFromTheCompanyFile()
        {
            QBFileVersionInfo info = new QBFileVersionInfo();
            Assert.True(Util.GetDataFileVersionInfo(TestFiles.Write("E.QBW", "QBW 20 2 bel 7000", "DATA 1"), ref info));
            Assert.Equal(new object[] { 20u, 2u, "Enterprise" }, new object[] { info.majorVer, info.release, info.stratum });
            // A file with no version line yields false.
            Assert.False(Util.GetDataFileVersionInfo(TestFiles.Write("F.QBW", "DATA 1"), ref info));
        }

        [Fact]
        public void BackupCopiesTheFileAndItsLogWhenThereIsOne()
        {
            string file = TestFiles.Write("G.QBW", "QBW 22 5 pro 7000");
            string backup, tlgBackup;

            Util.CreateCompanyFileBackup(file, out backup, out tlgBackup);
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(backup));
            Assert.Equal(Path.Combine(Path.GetDirectoryName(file), "BackupFile"), Path.GetDirectoryName(backup));
            // Without a .TLG file beside the company file, the log backup path comes back empty.
            Assert.Equal("", tlgBackup);

            File.WriteAllText(file + ".TLG", "TLG 7000\n");
            Util.CreateCompanyFileBackup(file, out backup, out tlgBackup);
            Assert.Equal("TLG 7000\n", File.ReadAllText(tlgBackup));
            Assert.NotEqual(backup, tlgBackup);
        }

        [Fact]
        public void EmailAndHostNameRules()
        {
            Assert.True(Util.IsValidEmailAddress("ann.lee@example.com"));
            Assert.False(Util.IsValidEmailAddress("ann.lee@example"));
            Assert.False(Util.IsValidEmailAddress("ann lee@example.com"));
            Assert.True(Util.IsValidHostName("server-01.office"));
            Assert.True(Util.IsValidHostName("192.168.1.20"));
            Assert.False(Util.IsValidHostName("bad_host!"));
        }

        /// <summary>
        /// Checks up to 100 times with a 100 ms sleep after each failed check, about 10 seconds in
        /// all, then returns one final check so a late success still counts.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
