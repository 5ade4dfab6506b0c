using System;
using Utilities;

namespace FDTFileUpload.FDTRequest
{
    /// <summary>
    /// The case record of an uploaded company file.
    /// </summary>
    public class DSRecord
    {
        public string SessionId, FirstName, LastName, Email, PhoneNumber, FileName, FileSize, FileVersion;
        public string FileReleaseNumber, SKU, DBVersion, FileGUID, ErrorString, CRIS_CaseID;
    }

    /// <summary>
    /// Client of the record service, which keeps case records and answers their case IDs.
    /// </summary>
    public class FDTRequest
    {
        public string Url { get; set; }

        /// <summary>
        /// Creates the case record and returns its case ID, or "" when the service gives none.
        /// </summary>
        public string CreateRecord(DSRecord record)
        {
            try
            {
                string caseId = Util.PostRecord(Url, record).Trim();
                Logger.WriteToLog("Case record created: " + caseId);
                return caseId;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to create the case record: " + e.Message);
                return "";
            }
        }
    }
}
