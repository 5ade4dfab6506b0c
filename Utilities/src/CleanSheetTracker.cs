using System;
using System.Configuration;

namespace Utilities
{
    /// <summary>
    /// The tracking record of one run of the tool, sent once to the tracking service.
    /// </summary>
    public class CleanSheetTracker
    {
        public string ToolVersion = "", Result = "", FileName = "", FileFlavour = "", LicenseNo = "", ADRFlavour = "";
        public string FileOpenStatus = "", PortFinderService = "", WindowsFirewall = "", NDTResult = "", HostingMode = "";
        public string ThirdPartyFirewall = "", UploadIncompleteReason = "", OSVersion = "", TrackedAt = "";
        public int QFDMode, ProblemFound, ProblemFixed, FixAttempted, FileMajorVersion, FileMinorVersion, SupportValid;
        public int AdrFound, ADRMajorVersion, ADRMinorVersion, AdrUsed, SelfService = 1, UploadClicked, UploadSucceeded;
        public int NDTChecked, NDTProblemFound, NDTFixAttempted, NDTProblemFixed, NetworkConnectivity, ReverseIPLookup;
        public int PortFinderServiceBefore, PortFinderServiceAfter, DBServiceReachable, DBServiceReachableAfter;
        public int FileDirWritable, FileDirWritableAfter, WindowsFirewallBlocking, WindowsFirewallFixed;
        public int FolderShared, FolderShareClicked, FolderShareSuceeded;
        public bool NDTUserResponse, DataTracked;
        public decimal FileSize;
        public double AverageUploadSpeed;

        /// <summary>
        /// Completes the record with when it was made and on which system.
        /// </summary>
        public void UpdateTrackingData()
        {
            TrackedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            OSVersion = Environment.OSVersion.ToString();
        }

        /// <summary>
        /// Sends the record to the tracking service unless it was sent already.
        /// </summary>
        public void DataUpload()
        {
            if (DataTracked)
            {
                return;
            }
            try
            {
                Util.PostRecord(ConfigurationManager.AppSettings["TrackingServiceUrl"], this);
                DataTracked = true;
                Logger.WriteToLog("Tracking data sent");
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to send the tracking data: " + e.Message);
            }
        }
    }
}
