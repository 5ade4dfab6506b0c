/*
 * Stops the running database service of each installed QuickBooks version. Each service name is
 * DB_SERVICE_PREFIX plus a major version from NetworkRepair.GetServerList, and each stop waits up
 * to ten seconds.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using Utilities;

namespace NetworkRepairCore
{
    public class QBConnectivity
    {
        /// <summary>
        /// Stops the database service of each installed QuickBooks version that runs.
        /// </summary>
        public void StopQBDBServices()
        {
            foreach (DictionaryEntry entry in new NetworkRepair().GetServerList())
            {
                ServiceController sc = SvcMgr.GetServiceControlObject(NetworkRepair.DB_SERVICE_PREFIX + entry.Key);
                try
                {
                    if (sc != null && SvcMgr.isRunning(sc))
                    {
                        sc.Stop();
                        // WaitForStatus throws if the stop doesn't finish within ten seconds; the
                        // error is logged and the loop moves on to the next version.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        Logger.WriteToLog(sc.ServiceName + " stopped");
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("Failed to stop " + sc.ServiceName + " : " + e.Message);
                }
            }
        }
    }
}
