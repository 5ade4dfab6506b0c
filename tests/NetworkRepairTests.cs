/*
 * Tests the network diagnosis in two parts. The first part is how the separate checks in
 * NetworkConnectivityStatus combine into Result and NWOnlyResult. The second is what
 * CheckNetworkAccessToFile finds for the database port, the folder's write access, folder sharing
 * and a UNC path's host. Several tests start outside processes or read /proc, so they need a
 * Unix-like host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NetworkRepairCore;
using Xunit;

namespace Tests
{
    public class NetworkRepairTests
    {
        /// <summary>
        /// Each check is set to its passing value so that a test can break one at a time.
        /// IsQBInstalled and IsAdminUser keep their defaults, which Result treats as passing.
        /// </summary>
        private static NetworkConnectivityStatus HealthyServer()
        {
            NetworkConnectivityStatus status = new NetworkConnectivityStatus();
            status.NetworkConnectivity = status.ReverseIPLookup = status.HostIsReachable = status.DBServiceReachable = true;
            status.FileDirWritable = status.IsCompanyFileFolderShared = true;
            status.FileOpenStatus = status.PortFinderService = ConnectivityStatus.Success;
            status.WindowsFirewall = FirewallStatus.ExceptionsDefined;
            return status;
        }

        [Fact]
        public void ChecksAreSummedUpIntoTheResults()
        {
            NetworkConnectivityStatus status = HealthyServer();
            Assert.Equal(ConnectivityStatus.Success, status.Result);

            // Each change builds on the one before, so the order of these steps matters. An
            // unknown firewall lowers the result to Warning. An unshared folder is Fail, but only
            // Warning once IsWorkStation is set.
            status.WindowsFirewall = FirewallStatus.DontKnow;
            Assert.Equal(ConnectivityStatus.Warning, status.NWOnlyResult);

            status.IsCompanyFileFolderShared = false;
            Assert.Equal(ConnectivityStatus.Fail, status.NWOnlyResult);
            status.IsWorkStation = true;
            Assert.Equal(ConnectivityStatus.Warning, status.NWOnlyResult);
            // On a remote hosting server an unwritable folder stays a Warning, but an unreachable
            // database service is Fail.
            status.RemoteHostingServer = true;
            status.FileDirWritable = false;
            Assert.Equal(ConnectivityStatus.Warning, status.NWOnlyResult);
            status.DBServiceReachable = false;
            Assert.Equal(ConnectivityStatus.Fail, status.NWOnlyResult);

            // Result puts these two ahead of the network checks, and NotAdmin wins when both are
            // false.
            status.IsQBInstalled = false;
            Assert.Equal(ConnectivityStatus.QBNotInstalled, status.Result);
            status.IsAdminUser = false;
            Assert.Equal(ConnectivityStatus.NotAdmin, status.Result);
        }

        [Fact]
        public void DatabaseServerIsReachableOnlyWhileTheStandInRuns()
        {
            // Port 0 lets the system pick a free port. It is released at once so that the server
            // started from dbserver.py can take it from the ini file's Ports entry.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string ini = TestFiles.Write("QBConnTool.ini", "[DBServer]", "Ports=" + port);
            NetworkRepair repair = new NetworkRepair { iniFile = ini, FileFullName = TestFiles.Write("Acme.QBW", "QBW 22 5 pro 7000") };

            Process server = TestFiles.StartStandIn(Path.Combine("QuickBooks", "dbserver.py"), "\"" + ini + "\"");
            try
            {
                // While that server runs, the database service is reachable, hosting mode is
                // reported and PortsStatus stays null.
                NetworkConnectivityStatus up = repair.CheckNetworkAccessToFile();
                Assert.True(up.DBServiceReachable);
                Assert.True(up.HostingMode);
                Assert.Null(up.PortsStatus);
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
            // After the server is killed, the same check fails, the first PortsStatus entry names
            // the port, and Result is Fail.
            NetworkConnectivityStatus down = repair.CheckNetworkAccessToFile();
            Assert.False(down.DBServiceReachable);
            Assert.Contains(port.ToString(), down.PortsStatus[0]);
            Assert.Equal(ConnectivityStatus.Fail, down.Result);
        }

        [Fact]
        public void FolderIsWritableOrNot()
        {
            NetworkRepair repair = new NetworkRepair { FileFullName = TestFiles.Write("Acme.QBW", "QBW 22 5 pro 7000") };
            Assert.True(repair.CheckNetworkAccessToFile().FileDirWritable);
            // The folder holding /proc/version can't be written, so the same check turns false.
            repair.FileFullName = "/proc/version";
            Assert.False(repair.CheckNetworkAccessToFile().FileDirWritable);
        }

        [Fact]
        public void SharingCodesComeFromNetShare()
        {
            TestFiles.UseStubBin();
            string name = "Share" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(Path.GetDirectoryName(TestFiles.Write("x", "")), name, "Acme.QBW");
            string sameName = Path.Combine(Path.GetDirectoryName(TestFiles.Write("x", "")), name, "Acme.QBW");
            string badName = Path.Combine(Path.GetDirectoryName(TestFiles.Write("x", "")), "bad;name", "Acme.QBW");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(sameName));
            File.WriteAllText(file, "QBW 22 5 pro 7000\n");
            NetworkRepair repair = new NetworkRepair { FileFullName = file };

            // ShareFolder answers 1 when it shares the folder and 2 when a folder of the same name
            // is shared again. It answers 4 for a folder name that holds a semicolon.
            Assert.False(repair.CheckNetworkAccessToFile().IsCompanyFileFolderShared);
            Assert.Equal(1, repair.ShareFolder(file));
            Assert.True(repair.CheckNetworkAccessToFile().IsCompanyFileFolderShared);
            Assert.Equal(2, repair.ShareFolder(sameName));
            Assert.Equal(4, repair.ShareFolder(badName));
        }

        [Fact]
        public void LocalPathAndUncHost()
        {
            NetworkRepair repair = new NetworkRepair { FileFullName = "/data/Acme.QBW" };
            // A plain path and a UNC path to localhost both count as local, but any other UNC host
            // does not. The check then takes HostName from the UNC path's server part.
            Assert.True(repair.isLocalFile());
            repair.FileFullName = @"\\localhost\Data\Acme.QBW";
            Assert.True(repair.isLocalFile());
            repair.FileFullName = @"\\qbserver.invalid\Data\Acme.QBW";
            Assert.False(repair.isLocalFile());
            repair.CheckNetworkAccessToFile();
            Assert.Equal("qbserver.invalid", repair.HostName);
        }
    }
}
