/*
 * Tests the upload, case record, tracking, licence and file-in-use code without the window,
 * against the services that ServicesStandIn starts on the port App.config names. The fixture
 * starts one server process per test class and kills it on Dispose. The server writes what it
 * receives under Data, where the tests read uploads, records.txt and tracking.txt. Upload runs a
 * FileTransferUpload synchronously on the test thread and returns the statuses it reported,
 * optionally cancelling at the first chunk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FDTFileUpload;
using FDTFileUpload.FDTRequest;
using Utilities;
using Xunit;

namespace Tests
{
    /// <summary>Runs the services stand-in on the port that App.config names.</summary>
    public class ServicesStandIn : IDisposable
    {
        /// <summary>
        /// A new folder for each fixture, so one run never sees uploads or records from an earlier
        /// run.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "qbfdtest", "services" + Guid.NewGuid().ToString("N"));
        private readonly Process m_server;

        public ServicesStandIn()
        {
            // Only the port of UploadServiceUrl is used. The server gets that port and the Data
            // folder, quoted in case the temp path holds spaces.
            string port = new Uri(ConfigurationManager.AppSettings["UploadServiceUrl"]).Port.ToString();
            m_server = TestFiles.StartStandIn(Path.Combine("services", "server.py"), port + " \"" + Data + "\"");
        }

        /// <summary>
        /// Where the server keeps the bytes received for a session. Tests also write here to seed
        /// content on the server side.
        /// </summary>
        public string Uploaded(string session)
        {
            return Path.Combine(Data, "uploads", session);
        }

        public void Dispose()
        {
            // WaitForExit makes sure the process has ended before the next class starts its own
            // server.
            m_server.Kill();
            m_server.WaitForExit();
        }
    }

    public class ServicesTests : IClassFixture<ServicesStandIn>
    {
        private readonly ServicesStandIn m_services;

        public ServicesTests(ServicesStandIn services)
        {
            m_services = services;
        }

        private static string CompanyFile(int size)
        {
            // Seeding Random with the size means the same size always gives the same bytes.
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            string file = TestFiles.Write("Upload.QBW");
            File.WriteAllBytes(file, data);
            return file;
        }

        /// <summary>Uploads, cancelling at the first chunk when asked; returns the statuses reported.</summary>
        private static List<string> Upload(FileTransferUpload upload, bool cancelAtFirstChunk)
        {
            // Each progress message carries a status under PROGRESS_STATUS_TAG. Cancelling inside
            // the handler stops the transfer, with FileOffset left at the end of the chunk just
            // reported.
            List<string> statuses = new List<string>();
            upload.ProgressChanged += (sender, e) =>
            {
                statuses.Add(Util.ParseStatusString((string)e.UserState, FileTransferUpload.PROGRESS_STATUS_TAG));
                if (cancelAtFirstChunk && statuses.Last() == FileTransferUpload.UPLOAD_PROGRESS)
                {
                    upload.CancelAsync();
                }
            };
            upload.IncludeHashVerification = true;
            upload.AutoSetChunkSize = true;
            // Runs on this thread from the current FileOffset, so a resumed upload picks up where
            // the saved offset points.
            upload.RunWorkerSync(new DoWorkEventArgs(upload.FileOffset));
            return statuses;
        }

        [Fact]
        public void CancelledUploadResumesAfterARestartFromItsOffset()
        {
            string file = CompanyFile(1024 * 1024);
            string stateFile = Path.Combine(Path.GetDirectoryName(file), "FDTUpload.log");
            FileTransferUpload first = new FileTransferUpload { SessionId = Guid.NewGuid().ToString(), LocalFilePath = file };

            // With an automatic chunk size, cancelling at the first chunk of 1 MB leaves
            // FileOffset at 256 KB, the part already sent.
            Assert.Equal(FileTransferUpload.UPLOAD_CANCELLED, Upload(first, true).Last());
            Assert.Equal(256 * 1024, first.FileOffset);
            UploadDataState saved = new UploadDataState { LogFile = stateFile };
            saved.FileName = file;
            saved.FileSize = new FileInfo(file).Length;
            saved.LastModifiedDate = new FileInfo(file).LastWriteTime;
            saved.FileOffset = first.FileOffset;
            saved.SessionID = first.SessionId;
            saved.CustomerData = new CustomerData { FirstName = "Ann", EmailID = "ann@example.com" };
            // Writes the session, offset, file size and time, and customer data to FDTUpload.log
            // beside the file.
            saved.WriteData();

            // A new state object reads the log back once FileName is set, as a restart would.
            UploadDataState restored = new UploadDataState { LogFile = stateFile };
            restored.FileName = file;
            Assert.Equal("Ann", restored.CustomerData.FirstName);
            FileTransferUpload resumed = new FileTransferUpload { SessionId = restored.SessionID, FileOffset = restored.FileOffset, LocalFilePath = file };
            List<string> statuses = Upload(resumed, false);
            // The first status is RESUME because the offset is past 0, and the last is COMPLETED.
            // The server's copy for the first session then matches the file.
            Assert.Equal(FileTransferUpload.UPLOAD_RESUME, statuses.First());
            Assert.Equal(FileTransferUpload.UPLOAD_COMPLETED, statuses.Last());
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(m_services.Uploaded(first.SessionId)));

            // Appending changes the file's size and time, so the saved state no longer matches and
            // setting FileName again resets the offset to 0.
            File.AppendAllText(file, "changed");
            restored.FileName = file;
            Assert.Equal(0, restored.FileOffset);
        }

        [Fact]
        public void DifferentBytesOnTheServerAreAHashMismatch()
        {
            string file = CompanyFile(64 * 1024);
            FileTransferUpload upload = new FileTransferUpload { SessionId = Guid.NewGuid().ToString(), LocalFilePath = file };
            // The server already holds 64 KB of zeros for this session, which differ from the
            // random file, so hash verification ends with UPLOAD_HASHMISMATCH.
            File.WriteAllBytes(m_services.Uploaded(upload.SessionId), new byte[64 * 1024]);

            Assert.Equal(FileTransferUpload.UPLOAD_HASHMISMATCH, Upload(upload, false).Last());
        }

        [Fact]
        public void CaseRecordIsKeptUnderItsNewCaseID()
        {
            FDTRequest request = new FDTRequest { Url = ConfigurationManager.AppSettings["RecordServiceUrl"] };
            // Each CreateRecord returns a new, non-empty case ID. The server stores the fields as
            // Name=value pairs after the case ID and a semicolon.
            string first = request.CreateRecord(new DSRecord { FirstName = "Ann", FileName = "Acme.QBW" });
            string second = request.CreateRecord(new DSRecord { FirstName = "Bob" });

            Assert.NotEqual("", first);
            Assert.NotEqual(first, second);
            Assert.Contains(File.ReadAllLines(Path.Combine(m_services.Data, "records.txt")),
                line => line.StartsWith("CaseID=" + first + ";") && line.Contains("FirstName=Ann") && line.Contains("FileName=Acme.QBW"));
        }

        [Fact]
        public void TrackingRecordIsSentOnce()
        {
            CleanSheetTracker tracker = new CleanSheetTracker { Result = "Noissues", ProblemFound = 2 };
            tracker.UpdateTrackingData();
            // The second DataUpload, with DataTracked already set, sends nothing, so tracking.txt
            // holds a single line.
            tracker.DataUpload();
            tracker.DataUpload();

            Assert.True(tracker.DataTracked);
            string line = Assert.Single(File.ReadAllLines(Path.Combine(m_services.Data, "tracking.txt")));
            Assert.Contains("Result=Noissues", line);
            Assert.Contains("ProblemFound=2", line);
        }

        [Fact]
        public void LicenceCheckAnswersInvalid()
        {
            // The licence service answers invalid with a message about having no active support
            // plan.
            QBRegInfo.ValidationResult result = new QBRegInfo().ValidateRegistration();
            Assert.False(result.IsValid);
            Assert.Contains("no active support plan", result.Message);
        }

        [Fact]
        public void FileHeldByAnotherProcessIsInUse()
        {
            string file = CompanyFile(1024);
            Assert.False(Util.FileIsInUse(file));
            // A shell opens the file on descriptor 3 and prints a line. Reading that line makes
            // sure the file is open before the check runs.
            using (Process holder = Process.Start(new ProcessStartInfo("sh", "-c 'exec 3<\"" + file + "\"; echo held; sleep 10'") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                holder.StandardOutput.ReadLine();
                Assert.True(Util.FileIsInUse(file));
                // Killed inside the using block so the file is released before the next test.
                holder.Kill();
            }
        }
    }
}
