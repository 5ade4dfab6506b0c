/*
 * Runs a resumable chunked upload: the caller sets SessionId, LocalFilePath and the options, then
 * calls RunWorkerSync, which asks the service how many bytes it already holds, sends the rest
 * chunk by chunk from there, may compare MD5 hashes, and ends by raising RunWorkerCompleted. Each
 * status reaches listeners through ProgressChanged as a tagged string with a percentage.
 * FileOffset is left at the last acknowledged position, so a caller can save it for a later run.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Utilities;

namespace FDTFileUpload
{
    /// <summary>
    /// Uploads a company file to the upload service in chunks, under a session that a later run
    /// can resume from the offset reached. Progress strings carry the status and the hours left
    /// between tags that Util.ParseStatusString reads.
    /// </summary>
    public class FileTransferUpload : BackgroundWorker
    {
        public const string PROGRESS_STATUS_TAG = "Status";
        public const string HOURS_LEFT_TAG = "HoursLeft";
        public const string UPLOAD_STARTED = "Uploading the company file...";
        public const string UPLOAD_RESUME = "Resuming the upload of the company file...";
        public const string UPLOAD_PROGRESS = "Uploading the company file";
        public const string UPLOAD_MAXRETRIES = "The upload stopped: the server did not answer.";
        public const string UPLOAD_CHECKINGHASH = "Checking the uploaded file...";
        public const string UPLOAD_HASHMISMATCH = "The uploaded file differs from the company file.";
        public const string UPLOAD_CANCELLED = "The upload was cancelled.";
        public const string UPLOAD_COMPLETED = "The upload is complete.";

        /// <summary>
        /// Each chunk gets up to five attempts, with a wait after every failure of 0.5, 1, 1.5, 2
        /// and 2.5 seconds, 7.5 seconds in all.
        /// </summary>
        private const int MAX_RETRIES = 5;
        private const int DEFAULT_CHUNK_SIZE = 512 * 1024;

        /// <summary>
        /// Counts only bytes sent in this run, not those the server already held, so speed and time
        /// left reflect this run alone.
        /// </summary>
        private long m_bytesSent;
        private readonly Stopwatch m_clock = new Stopwatch();

        public FileTransferUpload()
        {
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
        }

        public string Guid { get; set; }
        public bool AutoSetChunkSize { get; set; }
        public string SessionId { get; set; }
        public long FileOffset { get; set; }
        public string LocalFilePath { get; set; }
        public bool IncludeHashVerification { get; set; }

        /// <summary>
        /// Uploads on the calling thread, raising ProgressChanged and then RunWorkerCompleted.
        /// </summary>
        public void RunWorkerSync(DoWorkEventArgs e)
        {
            // Restart zeroes the clock as well as starting it, so a second run does not add to the
            // first run's time.
            m_clock.Restart();
            m_bytesSent = 0;
            try
            {
                Upload(e);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Upload failed: " + ex.Message);
                // Anything thrown outside the chunk retries, such as a missing file or an offset
                // answer that is not a number, is reported as the stopped status with 0 percent
                // and 0 hours.
                Report(UPLOAD_MAXRETRIES, 0, 0);
            }
            m_clock.Stop();
            // Error and result are always null here, so listeners learn of a failure from the last
            // progress status; Cancelled comes from e.Cancel, which Upload sets on cancellation.
            OnRunWorkerCompleted(new RunWorkerCompletedEventArgs(null, null, e.Cancel));
        }

        /// <summary>
        /// Kilobytes a second sent by the last run.
        /// </summary>
        public double AverageUploadSpeed()
        {
            double seconds = m_clock.Elapsed.TotalSeconds;
            // For example 10,485,760 bytes in 20 seconds gives 10,240 KB / 20 = 512 KB a second.
            return seconds > 0 ? m_bytesSent / 1024.0 / seconds : 0;
        }

        private void Upload(DoWorkEventArgs e)
        {
            long size = new FileInfo(LocalFilePath).Length;
            // The server's copy decides where the upload goes on.
            FileOffset = Int64.Parse(Ask("", null));
            // Hours left of -1 means the time left is not yet known.
            Report(FileOffset > 0 ? UPLOAD_RESUME : UPLOAD_STARTED, Percent(size), -1);
            // The buffer is allocated once and reused for every chunk.
            byte[] chunk = new byte[AutoSetChunkSize ? ChunkSizeFor(size) : DEFAULT_CHUNK_SIZE];
            using (FileStream file = new FileStream(LocalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                while (FileOffset < size)
                {
                    // Cancellation is checked only between chunks, so a chunk in flight, with its
                    // retries, finishes first.
                    if (CancellationPending)
                    {
                        e.Cancel = true;
                        Report(UPLOAD_CANCELLED, Percent(size), -1);
                        return;
                    }
                    // Seeking to FileOffset each time keeps the bytes read in step with the
                    // position the server acknowledged.
                    file.Position = FileOffset;
                    // The last chunk may be shorter than the buffer; length carries how many bytes
                    // are real.
                    int length = file.Read(chunk, 0, chunk.Length);
                    if (!SendChunk(chunk, length))
                    {
                        Report(UPLOAD_MAXRETRIES, Percent(size), -1);
                        return;
                    }
                    FileOffset += length;
                    m_bytesSent += length;
                    // The floor of 1e-9 hours avoids dividing by zero at the start; for example 50
                    // MB sent in half an hour is 100 MB an hour, so 250 MB left gives 2.5, cast
                    // down to 2 hours.
                    double bytesPerHour = m_bytesSent / Math.Max(m_clock.Elapsed.TotalHours, 1e-9);
                    Report(UPLOAD_PROGRESS, Percent(size), (int)((size - FileOffset) / bytesPerHour));
                }
            }
            if (IncludeHashVerification)
            {
                Report(UPLOAD_CHECKINGHASH, 100, 0);
                // The server's hash answer is compared, ignoring case, with the hex string from
                // LocalHash.
                if (!String.Equals(Ask("&hash=md5", null), LocalHash(), StringComparison.OrdinalIgnoreCase))
                {
                    Report(UPLOAD_HASHMISMATCH, 100, 0);
                    return;
                }
            }
            Report(UPLOAD_COMPLETED, 100, 0);
        }

        /// <summary>
        /// For example 5 MB gives 256 KB chunks, 50 MB gives 1 MB, and 500 MB gives 4 MB.
        /// </summary>
        private static int ChunkSizeFor(long size)
        {
            if (size < 10L * 1024 * 1024)
            {
                return 256 * 1024;
            }
            return size < 100L * 1024 * 1024 ? 1024 * 1024 : 4 * 1024 * 1024;
        }

        private int Percent(long size)
        {
            // For example an offset of 3 MB in a 12 MB file gives 25; an empty file counts as 100.
            return size > 0 ? (int)(FileOffset * 100 / size) : 100;
        }

        private bool SendChunk(byte[] chunk, int length)
        {
            // The copy has exactly length bytes because UploadData sends the whole array it is
            // given.
            byte[] data = new byte[length];
            Array.Copy(chunk, data, length);
            for (int attempt = 1; attempt <= MAX_RETRIES; attempt++)
            {
                try
                {
                    // The answer is ignored; only WebException is retried, so any other exception
                    // leaves the loop and reaches RunWorkerSync.
                    Ask("&offset=" + FileOffset, data);
                    return true;
                }
                catch (WebException ex)
                {
                    Logger.WriteToLog("Chunk at " + FileOffset + " failed, attempt " + attempt + " : " + ex.Message);
                    Thread.Sleep(500 * attempt);
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the upload service about this session: its stored size, the hash of what it
        /// stored, or it stores a chunk at an offset.
        /// </summary>
        private string Ask(string query, byte[] data)
        {
            // The session is escaped for the URL, and query, when not empty, adds further
            // parameters starting with "&".
            string url = ConfigurationManager.AppSettings["UploadServiceUrl"] + "?session=" + Uri.EscapeDataString(SessionId) + query;
            using (WebClient client = new WebClient())
            {
                // No data means a GET read of the answer; otherwise the bytes are posted and the
                // answer is decoded as UTF-8.
                return (data == null ? client.DownloadString(url) : Encoding.UTF8.GetString(client.UploadData(url, data))).Trim();
            }
        }

        private string LocalHash()
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream file = new FileStream(LocalFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // BitConverter gives upper-case pairs split by dashes, such as "AB-CD", so
                // removing the dashes leaves 32 hex characters.
                return BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "");
            }
        }

        private void Report(string status, int percent, int hoursLeft)
        {
            // For example the completed status becomes "<Status>The upload is
            // complete.</Status><HoursLeft>0</HoursLeft>".
            OnProgressChanged(new ProgressChangedEventArgs(percent, String.Format("<{0}>{1}</{0}><{2}>{3}</{2}>", PROGRESS_STATUS_TAG, status, HOURS_LEFT_TAG, hoursLeft)));
        }
    }
}
