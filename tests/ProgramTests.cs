/*
 * Drives the repair tool end to end through its real window. Each test writes small text company
 * files into fresh temp folders with TestFiles.Write, opens a ToolWindow, types, checks and clicks
 * controls by name, and polls the Controller's CurrentScreen until the expected screen appears.
 * The effects are then checked outside the window: the rewritten company file, copies left beside
 * it, lines that helper programs append to log files, and records kept under the services
 * fixture's Data folder. That fixture is shared by the whole class, so its record files collect
 * entries from several tests, and the assertions look for one matching line rather than exact
 * contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DBRepairTool;
using Xunit;
using Screen = DBRepairTool.Screen;

namespace Tests
{
    /// <summary>The program's jobs, through its window as a user drives it.</summary>
    public class ProgramTests : IClassFixture<ServicesStandIn>
    {
        /// <summary>
        /// Log that the tests poll to see which company file the tool asked to open. It sits under
        /// the test binaries' folder, so it keeps lines from earlier tests, and Logged looks for
        /// one line rather than exact contents.
        /// </summary>
        private static readonly string QuickBooksLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickBooks", "QBW32.log");
        /// <summary>
        /// Log kept in the stub bin folder that TestFiles.UseStubBin puts first on PATH. Each path
        /// or link the tool asks the system opener to show is expected to show up here as its own
        /// line.
        /// </summary>
        private static readonly string OpenerLog = Path.Combine(TestFiles.Stubs, "bin", "xdg-open.log");
        /// <summary>
        /// Gives the tests the fixture's Data folder, where uploads, case records, tracking and
        /// launch records end up.
        /// </summary>
        private readonly ServicesStandIn m_services;

        public ProgramTests(ServicesStandIn services)
        {
            m_services = services;
        }

        /// <summary>
        /// Sets Controller.FileDiagnosis, which the file-only runs use. Tests that open a plain
        /// ToolWindow instead go on to the network and upgrade screens.
        /// </summary>
        private static ToolWindow FileCheckOnly()
        {
            ToolWindow tool = new ToolWindow();
            tool.Controller.FileDiagnosis = true;
            return tool;
        }

        /// <summary>
        /// Puts an ADR copy where the tool looks for one: a QuickBooksAutoDataRecovery folder
        /// beside the file, holding the file name plus .adr. For example, /tmp/a/Lost.QBW gives
        /// /tmp/a/QuickBooksAutoDataRecovery/Lost.QBW.adr. It returns the folder so a caller can
        /// add more copies there.
        /// </summary>
        private static string AdrCopy(string file, params string[] lines)
        {
            string folder = Path.Combine(Path.GetDirectoryName(file), "QuickBooksAutoDataRecovery");
            // Does nothing if the folder already exists, so one company file can get several ADR
            // copies.
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, Path.GetFileName(file) + ".adr"), lines);
            return folder;
        }

        /// <summary>
        /// The helper programs write these logs on their own, so this polls until the log exists
        /// and holds the exact line. A line that only contains the text does not count.
        /// </summary>
        private static bool Logged(string log, string line)
        {
            return UtilitiesTests.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Contains(line));
        }

        /// <summary>
        /// Ctrl+Shift+A opens the advanced options from the file select screens but not from Login,
        /// where Ctrl+L is handled instead. Ctrl+Q is not handled on the file select screen.
        /// </summary>
        [Fact]
        public void AdvancedOptionsHotKeyWorksOnTheFileScreensOnly()
        {
            HotKeys keys = new HotKeys();
            Assert.True(keys.Supported(Screen.FileSelectWithMessage, Keys.Control | Keys.Shift | Keys.A));
            Assert.False(keys.Supported(Screen.Login, Keys.Control | Keys.Shift | Keys.A));
            Assert.True(keys.Supported(Screen.Login, Keys.Control | Keys.L));
            Assert.False(keys.Supported(Screen.FileSelect, Keys.Control | Keys.Q));
        }

        [Fact]
        public void WindowOpensOnTheLastFileAndRefusesOtherOrMissingFiles()
        {
            // Seeds the settings file that is read at start, so the combo box comes up holding the
            // last company file even though that path does not exist.
            File.WriteAllLines(Path.Combine(Application.StartupPath, "QBDBDiagnostics.ini"), new[] { "LastCompanyFile=/data/Last.QBW" });
            using (ToolWindow tool = new ToolWindow())
            {
                Assert.Equal(Screen.FileSelect, tool.Controller.CurrentScreen);
                Assert.Equal("/data/Last.QBW", tool.Text("CompanyFileComboBox"));

                // A file without the .QBW extension is refused, and the screen switches to the
                // variant that shows a message naming the extension it expects.
                tool.Type("CompanyFileComboBox", TestFiles.Write("Notes.txt", "text"));
                tool.Click("DiagnoseButton");
                tool.WaitFor(Screen.FileSelectWithMessage);
                Assert.Contains(".QBW", tool.Text("FileSelectMessage"));

                // The screen is already the message variant, so only the text is checked. A path
                // that does not exist gives the can't-find message.
                tool.Type("CompanyFileComboBox", "/data/Missing.QBW");
                tool.Click("DiagnoseButton");
                Assert.Contains("can't find", tool.Text("FileSelectMessage"));
            }
        }

        [Fact]
        public void DiagnosisEndsOnTheScreenOfWhatItFound()
        {
            // The repair engine reads these lines: a header, a USER line with name and password,
            // then PROBLEM lines whose fixable or unfixable flag and text decide the result
            // screen.
            string clean = TestFiles.Write("Clean.QBW", "QBW 22 5 pro 7000", "USER Admin secret");
            string fixable = TestFiles.Write("Fix.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 fixable Damaged Memorized Reports", "DATA 1");
            string unfixable = TestFiles.Write("Broken.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 unfixable Damaged Transactions");
            string names = TestFiles.Write("Names.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 unfixable Duplicate Name IDs - Rebuild needed");
            string synced = TestFiles.Write("Synced.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 unfixable Duplicate Name IDs", "PUBLICATION payroll");
            // Each run is a file, a password and the end screen it should reach. A Duplicate Name
            // IDs problem ends on the rebuild failure screen when its text asks for a rebuild, and
            // on the data sync failure screen when a PUBLICATION line follows. A wrong password
            // sends the user back to LoginWithMessage.
            foreach (Tuple<string, string, Screen> run in new[]
            {
                Tuple.Create(clean, "secret", Screen.NoProblem),
                Tuple.Create(fixable, "secret", Screen.ProblemFixed),
                Tuple.Create(unfixable, "secret", Screen.FixFailed),
                Tuple.Create(names, "secret", Screen.MissingListFixFailRebuildErr),
                Tuple.Create(synced, "secret", Screen.MissingListFixFailDataSyncErr),
                Tuple.Create(clean, "wrong", Screen.LoginWithMessage)
            })
            {
                // Each run gets a fresh window, disposed before the next one, so every run starts
                // from file select.
                using (ToolWindow tool = FileCheckOnly())
                {
                    tool.Login(run.Item1, "Admin", run.Item2);
                    tool.WaitFor(run.Item3);
                }
            }
            // Only the fixable file is checked here. The fix drops its PROBLEM line and keeps
            // every other line, and exactly one copy whose name starts with Fix.QBW_ is left in a
            // BackupFile folder beside it.
            Assert.Equal(new[] { "QBW 22 5 pro 7000", "USER Admin secret", "DATA 1" }, File.ReadAllLines(fixable));
            Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(fixable), "BackupFile"), "Fix.QBW_*"));
        }

        [Fact]
        public void DamagedFileIsRecoveredFromItsAdrCopyAndLogs()
        {
            // The file holds no readable header, so the tool can only recover it from the ADR
            // copy.
            string file = TestFiles.Write("Damaged.QBW", "%%damaged");
            // The live transaction log holds 40000 entries after its header line, while the ADR
            // copy's log written next holds only the header. Recovery must therefore replay the
            // live entries onto the ADR copy.
            string transactions = "TLG 7000\n" + string.Concat(Enumerable.Range(0, 40000).Select(i => "TX " + i + "\n"));
            File.WriteAllText(file + ".TLG", transactions);
            string adr = AdrCopy(file, "QBW 22 5 pro 7000", "USER Admin secret", "DATA from the ADR copy");
            File.WriteAllText(Path.Combine(adr, "Damaged.QBW.TLG.adr"), "TLG 7000\n");

            using (ToolWindow tool = FileCheckOnly())
            {
                tool.Login(file, "Admin", "secret");
                tool.WaitFor(Screen.ProblemFixed);
            }
            string[] lines = File.ReadAllLines(file);
            // The ADR data comes first, and the header's last field rises from 7000 by the 40000
            // replayed entries to 47000.
            Assert.Equal(new[] { "QBW 22 5 pro 47000", "USER Admin secret", "DATA from the ADR copy" }, lines.Take(3));
            // Every replayed entry follows in its original order, and the log's own TLG header
            // line is not copied.
            Assert.Equal(Enumerable.Range(0, 40000).Select(i => "TX " + i), lines.Skip(3));
        }

        [Fact]
        public void RepairedOrUpgradedFileOpensInTheMatchingQuickBooks()
        {
            string fixable = TestFiles.Write("Open.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 fixable Damaged Memorized Reports");
            using (ToolWindow tool = FileCheckOnly())
            {
                tool.Login(fixable, "Admin", "secret");
                tool.WaitFor(Screen.ProblemFixed);
                // Accepting the fix hands the file on to be opened, which shows up as a line in
                // QuickBooksLog, and then closes the window.
                tool.Click("AcceptBtn");
                Assert.True(Logged(QuickBooksLog, fixable));
                Assert.True(UtilitiesTests.WaitFor(() => tool.Closed));
            }

            // With header 23 1 the tool does not open the file. It shows a message box naming the
            // edition and year needed, and CloseMessageBox returns that text.
            string newer = TestFiles.Write("Newer.QBW", "QBW 23 1 pro 7000", "USER Admin secret", "PROBLEM 4 fixable Damaged Memorized Reports");
            using (ToolWindow tool = FileCheckOnly())
            {
                tool.Login(newer, "Admin", "secret");
                tool.WaitFor(Screen.ProblemFixed);
                tool.Click("AcceptBtn");
                Assert.Contains("Pro edition of QuickBooks 2013", tool.CloseMessageBox());
            }

            // With header 20 1 and a full window, the tool offers an upgrade. Cancelling that
            // screen still reaches the result screen, whose combo box names the program to open
            // with, and the file is then opened.
            string old = TestFiles.Write("Old.QBW", "QBW 20 1 pro 7000", "USER Admin secret");
            using (ToolWindow tool = new ToolWindow())
            {
                tool.Login(old, "Admin", "secret");
                tool.WaitFor(Screen.QBUpgradeScreen);
                tool.Click("CancelBtn");
                tool.WaitFor(Screen.QBFDUpgradeResultScreen);
                Assert.Equal("QuickBooks Pro 2012", tool.Text("MultiQBComboBox"));
                tool.Click("CancelBtn");
                Assert.True(Logged(QuickBooksLog, old));
            }
            // This is checked after the window has closed: the first two header fields were
            // rewritten to 21 1.
            Assert.StartsWith("QBW 21 1 pro", File.ReadAllLines(old)[0]);
        }

        [Fact]
        public void AdrCopyReplacesAFileThatCouldNotBeRepaired()
        {
            // With an unfixable problem plus an ADR copy, the run ends on FixFailedWithADR instead
            // of FixFailed, with a label telling when the copy was made.
            string file = TestFiles.Write("Lost.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 unfixable Damaged Transactions");
            AdrCopy(file, "QBW 22 5 pro 7000", "USER Admin secret", "DATA from the ADR copy");
            using (ToolWindow tool = FileCheckOnly())
            {
                tool.Login(file, "Admin", "secret");
                tool.WaitFor(Screen.FixFailedWithADR);
                Assert.StartsWith("Auto Data Recovery copy made", tool.Text("ADRTimeLabel"));
                tool.Click("UseADRButton");
                Assert.True(Logged(QuickBooksLog, file));
                // The tracker is expected to record use of the copy as AdrUsed equal to 2.
                Assert.Equal(2, tool.Controller.m_tracker.AdrUsed);
            }
            // The company file now ends with the ADR copy's data line.
            Assert.Equal("DATA from the ADR copy", File.ReadAllLines(file).Last());
        }

        [Fact]
        public void NetworkCheckAfterTheFileListsItsResultsAndSharesTheFolder()
        {
            // A full window runs the network questions after the file check; with this unfixable
            // problem it ends on FixFailed.
            string file = TestFiles.Write("Shared.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 unfixable Damaged transaction pages");
            using (ToolWindow tool = new ToolWindow())
            {
                tool.Login(file, "Admin", "secret");
                tool.WaitFor(Screen.QueryUserToShowNetworkResults);
                // Going on without choosing an answer shows NDTQueryError and stays on the screen.
                // Choosing No then moves on to the folder sharing question.
                tool.Click("CancelBtn");
                Assert.True(tool.Visible("NDTQueryError"));
                tool.Check("NDTQueryRadioBtnNo");
                tool.Click("CancelBtn");
                tool.WaitFor(Screen.SharingFolders);

                // The help link opens a modal dialog, so Handle only posts the handler, and
                // CloseDialog shuts the dialog with Cancel before the screen is used again.
                tool.Handle("NWSettingsHelpLink_LinkClicked", null, null);
                tool.CloseDialog(DialogResult.Cancel);
                tool.Check("ShareFoldersRadioBtnYes");
                tool.Click("CancelBtn");
                tool.WaitFor(Screen.FixFailed);
                Assert.Contains("QBDBMgrN not running on this computer.", tool.Text("NetworkResultDetail"));
                Assert.True(tool.Controller.NetworkCheckStatus.IsCompanyFileFolderShared);
                // Runs on the UI thread. Controls earlier in the Controls collection sit higher in
                // the z-order, so none of the visible ones may overlap the results panel.
                tool.Do(() =>
                {
                    Control results = tool.Get<Control>("NetworkResultPanel");
                    Assert.DoesNotContain(tool.Form.Controls.Cast<Control>().Take(tool.Form.Controls.GetChildIndex(results)), c => c.Visible && c.Bounds.IntersectsWith(results.Bounds));
                });
            }
        }

        [Fact]
        public void RemoteHostCheckFromTheAdvancedScreen()
        {
            using (ToolWindow tool = new ToolWindow())
            {
                // A company file is typed first; the hot key then opens Advanced. Choosing the
                // connectivity check with the remote host option leads to the host name screen.
                tool.Type("CompanyFileComboBox", TestFiles.Write("Any.QBW", "QBW 22 5 pro 7000"));
                tool.HotKey(Keys.Control | Keys.Shift | Keys.A);
                tool.WaitFor(Screen.Advanced);
                tool.Check("NetworkConnectivityCheckBox");
                tool.Check("RemoteHostNDTButton");
                tool.Click("CancelBtn");
                tool.WaitFor(Screen.HostingServer);
                // A host name with characters not allowed in host names gives the error variant of
                // the screen. With localhost the check passes, ends on NoProblem and is flagged as
                // a remote hosting server check.
                tool.Type("HostNameTextBox", "bad_host!");
                tool.Click("CheckConnectivityButton");
                tool.WaitFor(Screen.HostingServerWithErrMsg);
                tool.Type("HostNameTextBox", "localhost");
                tool.Click("CheckConnectivityButton");
                tool.WaitFor(Screen.NoProblem);
                Assert.True(tool.Controller.NetworkCheckStatus.RemoteHostingServer);
                Assert.Contains("QBDBMgrN not running", tool.Text("NetworkResultDetail"));
            }
        }

        [Fact]
        public void AdvancedOptionsForceTheFixesAndRecoverByHand()
        {
            // Without the advanced options this unfixable problem would end on a failure screen.
            // Forcing the 6130 and data sync fixes makes the run end on ProblemFixed.
            string file = TestFiles.Write("Force.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 unfixable Error -6130 in the entity list");
            using (ToolWindow tool = FileCheckOnly())
            {
                tool.Type("CompanyFileComboBox", file);
                tool.HotKey(Keys.Control | Keys.Shift | Keys.A);
                tool.WaitFor(Screen.Advanced);
                tool.Check("Fix6130CheckBox");
                tool.Check("FixDataSyncCheckBox");
                tool.Check("FileDiagnosisButton");
                // The Controller stores the typed codes behind the prefix shown in the assertion
                // below.
                tool.Type("ErrorInfoTextBox", "6130 -82");
                tool.Click("CancelBtn");
                tool.WaitFor(Screen.Login);
                Assert.Equal("[MUR] : 6130 -82", tool.Controller.FDTErrorCode);
                // Checking the 6130 fix turns on the engine's column reorder switch. That switch
                // is a static, process-wide setting, which is why the tests do not run in
                // parallel.
                Assert.True(DBRepairCore.DBRepairCore.GetColumnReorderStat());
                // Advanced returns to Login rather than to file select, so the fields are filled
                // in here instead of through Login.
                tool.Type("UserNameText", "Admin");
                tool.Type("PasswordText", "secret");
                tool.Click("LoginButton");
                tool.WaitFor(Screen.ProblemFixed);
            }
            // The forced fix leaves only the header and USER lines.
            Assert.Equal(new[] { "QBW 22 5 pro 7000", "USER Admin secret" }, File.ReadAllLines(file));
        }

        [Fact]
        public void UploadCancelsResumesAndCompletesWithTheCaseID()
        {
            // 3 MB of seeded random bytes, so the upload sends several progress reports and the
            // server's copy can be compared byte for byte.
            byte[] data = new byte[3 * 1024 * 1024];
            new Random(7).NextBytes(data);
            string file = TestFiles.Write("Upload.QBW");
            File.WriteAllBytes(file, data);
            // A one-line file is below the size limit that the upload screen reports.
            string small = TestFiles.Write("Small.QBW", "QBW 22 5 pro 7000");
            using (ToolWindow tool = new ToolWindow())
            {
                Controller controller = tool.Controller;
                // Upload is not offered on a freshly opened window.
                Assert.False(controller.isUploadAvailable());
                controller.CompanyFileFullPath = small;
                // Uploading the small file first shows a message box, then lands on the Upload
                // screen with the size message.
                tool.Act(UserAction.UploadFile);
                tool.CloseMessageBox();
                tool.WaitFor(Screen.Upload);
                Assert.Contains("smaller than 5 KB", tool.Text("UploadMessage"));

                controller.CompanyFileFullPath = file;
                tool.Act(UserAction.UploadFile);
                tool.WaitFor(Screen.CustomerInformation);
                tool.Type("FirstName", "Ann");
                tool.Type("LastName", "Lee");
                // An address without a dot in its domain is rejected in CustInfoMessage before any
                // upload starts.
                tool.Type("EmailID", "ann@example");
                tool.Type("PhoneNumber", "5551234567");
                tool.Click("UploadButton");
                Assert.Equal("Email address entered is not in a valid format.", tool.Text("CustInfoMessage"));
                tool.Type("EmailID", "ann@example.com");
                // The handler runs on the upload's thread. Interlocked limits the cancel to the
                // first report strictly between 0 and 100 percent, so later reports, including
                // those after resuming, pass through.
                int cancels = 0;
                controller.StatusMessageChangeEvent += (sender, e) =>
                {
                    if (e.State == UpdateState.Upload && e.Percent > 0 && e.Percent < 100 && Interlocked.Increment(ref cancels) == 1)
                    {
                        controller.NotifyUserAction(UserAction.Cancel);
                    }
                };
                tool.Click("UploadButton");
                tool.WaitFor(Screen.ResumeUpload);
                // The screen and the upload state change separately, so the state is polled as
                // well.
                Assert.True(UtilitiesTests.WaitFor(() => controller.m_currentUploadState == UploadState.CANCELLED));
                tool.Click("ResumeButton");
                tool.WaitFor(Screen.UploadCompleted);
                Assert.True(UtilitiesTests.WaitFor(() => tool.Text("UploadMessage").Contains("Please note your Case ID: 1000")));
            }
            // Exactly one upload in the fixture folder has the full length, and its bytes must
            // equal the source, so resuming neither lost nor repeated a chunk.
            string session = Directory.GetFiles(Path.Combine(m_services.Data, "uploads")).Single(f => new FileInfo(f).Length == data.Length);
            Assert.Equal(data, File.ReadAllBytes(session));
            Assert.Contains(File.ReadAllLines(Path.Combine(m_services.Data, "records.txt")), line => line.Contains("Email=ann@example.com"));
        }

        [Fact]
        public void LogReadMeBackupFolderLinksAndFeedbackReachTheirTargets()
        {
            string file = TestFiles.Write("View.QBW", "QBW 22 5 pro 7000", "USER Admin secret", "PROBLEM 4 unfixable Damaged Transactions");
            using (ToolWindow tool = FileCheckOnly())
            {
                tool.Login(file, "Admin", "secret");
                tool.WaitFor(Screen.FixFailed);
                // Ctrl+L, Ctrl+R and Ctrl+B ask the opener for the log file, the ReadMe and the
                // BackupFile folder beside the company file. The support link handler opens the
                // contact page.
                tool.HotKey(Keys.Control | Keys.L);
                tool.HotKey(Keys.Control | Keys.R);
                tool.HotKey(Keys.Control | Keys.B);
                tool.Handle("NoSuccessSupportLink_LinkClicked", null, null);
                Assert.True(Logged(OpenerLog, Utilities.Logger.LogFile));
                Assert.True(Logged(OpenerLog, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReadMe.txt")));
                Assert.True(Logged(OpenerLog, Path.Combine(Path.GetDirectoryName(file), "BackupFile")));
                Assert.True(Logged(OpenerLog, "http://support.vendor.example/Support/ContactUsPhoneList.aspx"));

                // Ctrl+F opens the Feedback form without blocking the test, so the test polls
                // Application.OpenForms on the UI thread until the form appears.
                tool.HotKey(Keys.Control | Keys.F);
                Form feedback = null;
                Assert.True(UtilitiesTests.WaitFor(() =>
                {
                    tool.Do(() => feedback = Application.OpenForms.OfType<Feedback>().FirstOrDefault());
                    return feedback != null;
                }));
                tool.Do(() =>
                {
                    // The form is expected to hold one text box and one Send button. Sending adds
                    // a Feedback event with the tool version and the text to the launch records.
                    feedback.Controls.OfType<TextBox>().Single().Text = "The repair was quick.";
                    feedback.Controls.OfType<Button>().Single(b => b.Text == "Send").PerformClick();
                });
            }
            Assert.True(UtilitiesTests.WaitFor(() => File.ReadAllText(Path.Combine(m_services.Data, "launch.txt")).Contains("Event=Feedback; ToolVersion=1.0.0.0; Detail=The repair was quick.")));
        }

        [Fact]
        public void CloseSavesTheFileAndSendsTrackingAndLaunchRecords()
        {
            string file = TestFiles.Write("Close.QBW", "QBW 22 5 pro 7000", "USER Admin secret");
            using (ToolWindow tool = FileCheckOnly())
            {
                tool.Login(file, "Admin", "secret");
                tool.WaitFor(Screen.NoProblem);
                // Cancel on NoProblem closes the tool.
                tool.Click("CancelBtn");
                Assert.True(UtilitiesTests.WaitFor(() => tool.Closed));
            }
            // On closing, the tool saved the file as the last company file and sent both tracking
            // and launch records.
            Assert.Equal(file, Utilities.Util.GetLastCF(Path.Combine(Application.StartupPath, "QBDBDiagnostics.ini")));
            Assert.Contains(File.ReadAllLines(Path.Combine(m_services.Data, "tracking.txt")), line => line.Contains("Result=Noissues") && line.Contains("FileName=" + file));
            Assert.Contains("Event=ToolLaunched", File.ReadAllText(Path.Combine(m_services.Data, "launch.txt")));
        }
    }
}
