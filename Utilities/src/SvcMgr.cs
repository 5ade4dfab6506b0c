/*
 * Wraps control of a Windows service. GetServiceControlObject yields a ServiceController, or null
 * if the service can't be had, and callers pass that controller to the other methods. isRunning
 * and StartService log failures or turn them into false or Failed instead of throwing.
 */
using System;
using System.ServiceProcess;

namespace Utilities
{
    public static class SvcMgr
    {
        public enum smReturnCodes
        {
            Success,
            Failed
        }

        /// <summary>
        /// The service's control object, or null when the service can't be had.
        /// </summary>
        public static ServiceController GetServiceControlObject(string serviceName)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                // Reading Status queries the service, so an unknown name throws here and yields
                // null instead of a controller that fails later.
                ServiceControllerStatus status = sc.Status;
                return sc;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Service " + serviceName + " can't be had: " + e.Message);
                return null;
            }
        }

        public static bool isRunning(ServiceController sc)
        {
            try
            {
                // Refresh drops the cached status, so the answer reflects the service now rather
                // than when sc was made.
                sc.Refresh();
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {
                // Any failure, a null sc included, reads as not running.
                return false;
            }
        }

        public static smReturnCodes StartService(ServiceController sc, int timeoutSeconds)
        {
            try
            {
                if (!isRunning(sc))
                {
                    sc.Start();
                }
                // This also waits when the service was already running, which returns at once; a
                // timeout throws and ends in Failed.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
                return smReturnCodes.Success;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to start a service: " + e.Message);
                return smReturnCodes.Failed;
            }
        }
    }
}
