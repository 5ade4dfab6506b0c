/*
 * Tests the repair core against small text files whose first line is "QBW major release edition
 * offset" and whose later lines hold users, data, problems and assertions. Each test writes its
 * files and calls the core. It then checks the returned codes and the counters, and whether the
 * file on disk changed. xUnit builds the class anew for each fact, so the core's counters and file
 * names don't carry over between tests.
 */
using System.IO;
using System.Linq;
using DBRepairCore;
using Xunit;
using Core = DBRepairCore.DBRepairCore;

namespace Tests
{
    public class DBRepairCoreTests
    {
        private readonly Core m_core = new Core();

        [Fact]
        public void CleanFileIsLeftUntouched()
        {
            string file = TestFiles.Write("Clean.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "DATA invoice 1");
            string before = File.ReadAllText(file);

            // Zero means nothing was found, and the file text must be exactly what it was before.
            Assert.Equal(0UL, m_core.Diagnose_RepairFileIssues(file, "Admin", "secret", false, false, false));
            Assert.Equal(before, File.ReadAllText(file));
        }

        [Fact]
        public void FixableProblemIsRepairedInTheOriginal()
        {
            string file = TestFiles.Write("Fix.QBW", "QBW 22 5 pro 7000", "USER Admin", "PROBLEM 4 fixable Damaged Memorized Reports", "DATA invoice 1");

            // The result is 4, the number on the PROBLEM line. Only the fixed line is removed, the
            // other lines keep their order, and Recovered_FileName names the original file itself.
            Assert.Equal(4UL, m_core.Diagnose_RepairFileIssues(file, "Admin", "", false, false, false));
            Assert.Equal(1, m_core.GetNumIssueFixedCount());
            Assert.Equal(0, m_core.GetNumNonFixedCount());
            Assert.Equal(new[] { "QBW 22 5 pro 7000", "USER Admin", "DATA invoice 1" }, File.ReadAllLines(file));
            Assert.Equal(file, m_core.Recovered_FileName);
            // No WorkingDir folder may remain beside the file after the repair.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(file), "WorkingDir")));
        }

        [Fact]
        public void UnfixableProblemLeavesTheOriginal()
        {
            string file = TestFiles.Write("Dup.QBW", "QBW 22 5 pro 7000", "USER Admin", "PROBLEM 4 unfixable Duplicate Name IDs");
            string before = File.ReadAllText(file);

            // An unfixable problem is still reported with its code and counted as not fixed. Its
            // name appears in the tracking text, and the file stays as it was.
            Assert.Equal(4UL, m_core.Diagnose_RepairFileIssues(file, "Admin", "", false, false, false));
            Assert.Equal(0, m_core.GetNumIssueFixedCount());
            Assert.Equal(1, m_core.GetNumNonFixedCount());
            Assert.Contains("Duplicate Name IDs", m_core.GetResultForTracking());
            Assert.Equal(before, File.ReadAllText(file));
        }

        [Fact]
        public void AssertionTwoIsReportedAsCorruption()
        {
            string file = TestFiles.Write("Assert.QBW", "QBW 22 5 pro 7000", "USER Admin", "ASSERTION 2");
            string before = File.ReadAllText(file);

            // ASSERTION 2 gives the corruption code instead of a problem code, and the file is not
            // touched.
            Assert.Equal((ulong)QBFD_ERRORS.QBFD_ERROR_DB_CORRUPTION, m_core.Diagnose_RepairFileIssues(file, "Admin", "", false, false, false));
            Assert.Equal(before, File.ReadAllText(file));
        }

        [Fact]
        public void AssertingFileFailsLoginAndIsRecoveredInFMode()
        {
            string file = TestFiles.Write("Fmode.QBW", "QBW 22 5 pro 7000", "USER Admin", "ASSERTION 1", "PROBLEM 4 fixable Damaged Memorized Reports");

            // With ASSERTION 1 the login answers 0, yet diagnosis still recovers the file.
            // FileRecoveredState becomes 1, and both the assertion line and the fixable problem
            // line are dropped.
            Assert.Equal(0, m_core.ValidateUserIdPwd(msg => { }, file, "Admin", ""));
            Assert.Equal(4UL, m_core.Diagnose_RepairFileIssues(file, "Admin", "", false, false, false));
            Assert.Equal(1, m_core.FileRecoveredState);
            Assert.Equal(new[] { "QBW 22 5 pro 7000", "USER Admin" }, File.ReadAllLines(file));

            string noLogin = TestFiles.Write("NoLogin.QBW", "QBW 22 5 pro 7000", "USER Admin", "ASSERTION 1");
            // A separate core that never ran the login still clears ASSERTION 1, and it answers 0
            // because no problem is left.
            Assert.Equal(0UL, new Core().Diagnose_RepairFileIssues(noLogin, "Admin", "", false, false, false));
            Assert.Equal(new[] { "QBW 22 5 pro 7000", "USER Admin" }, File.ReadAllLines(noLogin));
        }

        [Fact]
        public void LoginAnswersRightWrongAndUnreadable()
        {
            string file = TestFiles.Write("Login.QBW", "QBW 22 5 pro 7000", "USER Admin secret");
            string damaged = TestFiles.Write("Damaged.QBW", "%%garbage");

            // User names match without regard to case, since "admin" logs in as "Admin". A wrong
            // password gives -103, and a file without a readable header gives 0.
            Assert.Equal(1, m_core.ValidateUserIdPwd(msg => { }, file, "admin", "secret"));
            Assert.Equal(-103, m_core.ValidateUserIdPwd(msg => { }, file, "Admin", "wrong"));
            Assert.Equal(0, m_core.ValidateUserIdPwd(msg => { }, damaged, "Admin", "secret"));
        }

        [Fact]
        public void HealthStatusAndOffsetComeFromTheFirstLine()
        {
            string offset = "";
            // offset is passed by ref and overwritten on every call. It becomes "7000" from a QBW
            // header, "6000" from a TLG header, and "" when the header isn't recognised.
            Assert.Equal(Core.QBW_FILE_STATE.VALIDE_QBW_FILE, m_core.GetFileHealthStatus(TestFiles.Write("A.QBW", "QBW 22 5 pro 7000"), ref offset));
            Assert.Equal("7000", offset);
            Assert.Equal(Core.QBW_FILE_STATE.QBW_TLG_FILE, m_core.GetFileHealthStatus(TestFiles.Write("A.QBW.TLG", "TLG 6000", "T 1"), ref offset));
            Assert.Equal("6000", offset);
            Assert.Equal(Core.QBW_FILE_STATE.INVALID_QBW_FILE, m_core.GetFileHealthStatus(TestFiles.Write("B.QBW", "%%garbage"), ref offset));
            Assert.Equal("", offset);
        }

        [Fact]
        public void TransactionLogIsReplayedOnlyWhenOffsetsMatch()
        {
            string file = TestFiles.Write("Replay.QBW", "QBW 22 5 pro 7000", "DATA 1");
            string log = TestFiles.Write("Replay.QBW.TLG", "TLG 7000", "DATA 2");
            string otherLog = TestFiles.Write("Other.QBW.TLG", "TLG 5000", "DATA 3");

            // A log whose offset (5000) differs from the file's (7000) is refused with 0. The
            // matching log's lines after its header are appended, and the offset rises by one to
            // 7001.
            Assert.Equal(0, m_core.RecoveryDbUsingTlgFile(file, otherLog));
            Assert.Equal(1, m_core.RecoveryDbUsingTlgFile(file, log));
            Assert.Equal(new[] { "QBW 22 5 pro 7001", "DATA 1", "DATA 2" }, File.ReadAllLines(file));
        }

        [Fact]
        public void BackupsGoIntoTheBackupFileFolder()
        {
            string file = TestFiles.Write("Backup.QBW", "QBW 22 5 pro 7000", "DATA 1");
            // The TLG is written beside the company file so that BackupTlgFile can find it from
            // the company file's name.
            File.WriteAllText(file + ".TLG", "TLG 7000\n");

            string backup = m_core.BackupQBWFile(file);
            m_core.BackupTlgFile(file);

            string folder = Path.Combine(Path.GetDirectoryName(file), "BackupFile");
            // The QBW backup matches the original, and TLG_FileName then names the TLG's backup.
            // The folder holds exactly those two copies, and a missing source gives null.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(backup));
            Assert.Equal("TLG 7000\n", File.ReadAllText(m_core.TLG_FileName));
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            Assert.Null(m_core.BackupQBWFile(file + ".missing"));
        }
    }
}
