using System;
using System.Configuration;
using System.Threading;
using Utilities;

namespace DBRepairTool.FDTUploadDataToQuickbase
{
    /// <summary>
    /// Sends launch and feedback records to the maker's record service.
    /// </summary>
    public class FDTUploadDataToQuickbase
    {
        private class LaunchRecord
        {
            public string Event, ToolVersion, Detail, SentAt;
        }

        /// <summary>
        /// Sends the record on a pool thread, so the caller is not held up.
        /// </summary>
        public void LogToolLaunchAndFeedbackToQuickbaseAsync(string eventName, string toolVersion, string detail)
        {
            LaunchRecord record = new LaunchRecord { Event = eventName, ToolVersion = toolVersion, Detail = detail, SentAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    Util.PostRecord(ConfigurationManager.AppSettings["LaunchServiceUrl"], record);
                    Logger.WriteToLog(eventName + " record sent");
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("Failed to send the " + eventName + " record: " + e.Message);
                }
            });
        }
    }
}
