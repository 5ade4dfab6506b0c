/*
 * Keeps resume state as key=value lines in LogFile: WriteData saves every field, DeleteFromFile
 * removes the file, and assigning FileName reloads the fields only when the saved name, size and
 * last-write ticks match the file on disk now. LogFile must be set before FileName, since the
 * setter reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities;

namespace FDTFileUpload
{
    /// <summary>
    /// What resuming an upload needs, kept in LogFile. Setting FileName brings back the state saved
    /// for that same file, unless the file changed since.
    /// </summary>
    public class UploadDataState
    {
        private string m_fileName;

        public string LogFile { get; set; }
        public long FileOffset { get; set; }
        public string SessionID { get; set; }
        public long FileSize { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public DateTime LastUploadTime { get; set; }
        public CustomerData CustomerData { get; set; }

        public string FileName
        {
            get { return m_fileName; }
            set
            {
                m_fileName = value;
                // The offset is reset first, so a mismatch or any read failure means the upload
                // starts from zero, while the other fields keep their earlier values.
                FileOffset = 0;
                try
                {
                    // The key is the text before the first '=' and the value all after it, so
                    // values may hold '='; lines without '=' are skipped and a duplicate key
                    // throws, which counts as nothing to resume.
                    Dictionary<string, string> saved = File.ReadLines(LogFile).Where(l => l.Contains('='))
                        .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                    FileInfo file = new FileInfo(value);
                    // A missing LogFile or a missing key throws and is caught below; times are
                    // compared as ticks, the form WriteData stores.
                    if (saved["FileName"] == value && Int64.Parse(saved["FileSize"]) == file.Length
                        && Int64.Parse(saved["LastModifiedDate"]) == file.LastWriteTime.Ticks)
                    {
                        FileSize = file.Length;
                        LastModifiedDate = file.LastWriteTime;
                        LastUploadTime = new DateTime(Int64.Parse(saved["LastUploadTime"]));
                        SessionID = saved["SessionID"];
                        CustomerData = new CustomerData { FirstName = saved["FirstName"], LastName = saved["LastName"], PhoneNumber = saved["PhoneNumber"], EmailID = saved["EmailID"], CaseID = saved["CaseID"] };
                        // The offset is set last, so it becomes non-zero only when every other
                        // saved field has been read.
                        FileOffset = Int64.Parse(saved["FileOffset"]);
                        Logger.WriteToLog("Upload of " + value + " can resume at " + FileOffset);
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("No upload state to resume for " + value + " : " + e.Message);
                }
            }
        }

        public void WriteData()
        {
            // A null CustomerData is written as empty values, so every key is still present for
            // the FileName setter to read.
            CustomerData customer = CustomerData ?? new CustomerData();
            try
            {
                // Dates are stored as ticks so the FileName setter can compare the modified time
                // exactly.
                File.WriteAllLines(LogFile, new[]
                {
                    "FileName=" + m_fileName, "FileSize=" + FileSize, "LastModifiedDate=" + LastModifiedDate.Ticks,
                    "LastUploadTime=" + LastUploadTime.Ticks, "FileOffset=" + FileOffset, "SessionID=" + SessionID,
                    "FirstName=" + customer.FirstName, "LastName=" + customer.LastName, "PhoneNumber=" + customer.PhoneNumber,
                    "EmailID=" + customer.EmailID, "CaseID=" + customer.CaseID
                });
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to save the upload state: " + e.Message);
            }
        }

        public void DeleteFromFile()
        {
            // The in-memory offset and session are cleared even when deleting the file fails.
            FileOffset = 0;
            SessionID = null;
            try
            {
                File.Delete(LogFile);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to delete the upload state: " + e.Message);
            }
        }
    }
}
