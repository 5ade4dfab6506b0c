/*
 * Finds the Auto Data Recovery copy of a company file, reads its version, and can swap it in for
 * the damaged file and open it in QuickBooks. CheckForADRFile must run first, because it sets
 * ADR_FileFullPath, which version reading, recovery and the swap all use.
 * MakeADRCopyAsMainCompanyFile backs up the original and records the backup in m_originalBackup,
 * which GetBackOriginalFileForUpload needs to undo the swap.
 */
using System;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// The Auto Data Recovery copy of a company file: Acme.QBW.adr with its log Acme.QBW.TLG.adr in
    /// the QuickBooksAutoDataRecovery folder beside Acme.QBW.
    /// </summary>
    public class AutoDataRecovery
    {
        public enum ADRInvocationStatus
        {
            Success,
            NoQBAvailable,
            QBAlreadyRunning,
            MadeCopyAsCompanyFile,
            Failed
        }

        private readonly string m_companyFile;
        private string m_originalBackup;

        public AutoDataRecovery(string companyFile)
        {
            m_companyFile = companyFile;
            AdrCopyFlavour = AdrCopyStratum = "";
            try
            {
                // GetFullPath resolves a relative name against the current folder. An invalid path
                // leaves FileDirectory null, and CheckForADRFile then reports no copy.
                FileDirectory = Path.GetDirectoryName(Path.GetFullPath(companyFile));
            }
            catch (Exception e)
            {
                Logger.WriteToLog("No folder for " + companyFile + " : " + e.Message);
            }
        }

        public string FileDirectory { get; private set; }
        public string ADR_FileFullPath { get; private set; }
        public bool ADRFound { get; private set; }
        public DateTime ADRCopyCreationTime { get; private set; }
        public uint AdrCopyMajorVer { get; private set; }
        public uint AdrCopyRelease { get; private set; }
        public string AdrCopyFlavour { get; private set; }
        public string AdrCopyStratum { get; private set; }
        public bool ADRInvokeSuccess { get; private set; }

        public bool CheckForADRFile()
        {
            ADRFound = false;
            if (FileDirectory != null)
            {
                // Example: C:\Co\Acme.QBW gives C:\Co\QuickBooksAutoDataRecovery\Acme.QBW.adr.
                ADR_FileFullPath = Path.Combine(FileDirectory, "QuickBooksAutoDataRecovery", Path.GetFileName(m_companyFile) + ".adr");
                ADRFound = File.Exists(ADR_FileFullPath);
            }
            if (ADRFound)
            {
                // The copy's creation time is taken from its last write time.
                ADRCopyCreationTime = File.GetLastWriteTime(ADR_FileFullPath);
                GetADRCopyQBVersionInfo();
            }
            return ADRFound;
        }

        public bool GetADRCopyQBVersionInfo()
        {
            QBFileVersionInfo versionInfo = new QBFileVersionInfo();
            // On failure the version fields keep their earlier values, which are zero and empty at
            // first.
            if (ADR_FileFullPath == null || !Util.GetDataFileVersionInfo(ADR_FileFullPath, ref versionInfo))
            {
                return false;
            }
            AdrCopyMajorVer = versionInfo.majorVer;
            AdrCopyRelease = versionInfo.release;
            AdrCopyFlavour = versionInfo.flavour;
            AdrCopyStratum = versionInfo.stratum;
            return true;
        }

        /// <summary>
        /// Puts the ADR copy in place of the company file and opens it in the QuickBooks that
        /// matches the copy. Without such a QuickBooks the caller makes the copy itself.
        /// </summary>
        public ADRInvocationStatus RecoverCompanyFile()
        {
            string exePath = "";
            // These checks run before any file is touched, so NoQBAvailable, QBAlreadyRunning and
            // MadeCopyAsCompanyFile leave the company file unchanged.
            if (new QBProducts().NumberOfQBVersions == 0)
            {
                return ADRInvocationStatus.NoQBAvailable;
            }
            if (Util.IsQBRunning())
            {
                return ADRInvocationStatus.QBAlreadyRunning;
            }
            // On success exePath receives the matching QuickBooks, which is launched below.
            if (!Util.IsMatchingInstallationFound(ADR_FileFullPath, true, ref exePath))
            {
                return ADRInvocationStatus.MadeCopyAsCompanyFile;
            }
            if (!MakeADRCopyAsMainCompanyFile())
            {
                return ADRInvocationStatus.Failed;
            }
            Util.StartProcess(exePath, m_companyFile);
            return ADRInvocationStatus.Success;
        }

        /// <summary>
        /// Keeps the damaged company file in the BackupFile folder and puts the ADR copy and its
        /// log in its place.
        /// </summary>
        public bool MakeADRCopyAsMainCompanyFile()
        {
            try
            {
                // Example: the log C:\Co\QuickBooksAutoDataRecovery\Acme.QBW.TLG.adr is copied to
                // C:\Co\Acme.QBW.TLG when present.
                string adrTlg = Path.Combine(Path.GetDirectoryName(ADR_FileFullPath), Path.GetFileName(m_companyFile) + ".TLG.adr");
                // The backup is made before anything is overwritten; if it throws, the company
                // file is left as it was.
                m_originalBackup = Util.BackupCopy(m_companyFile);
                File.Copy(ADR_FileFullPath, m_companyFile, true);
                if (File.Exists(adrTlg))
                {
                    File.Copy(adrTlg, m_companyFile + ".TLG", true);
                }
                ADRInvokeSuccess = true;
                Logger.WriteToLog("ADR copy " + ADR_FileFullPath + " is now " + m_companyFile);
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to put the ADR copy in place: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Puts the original company file, kept in BackupFile, back in place of the ADR copy.
        /// </summary>
        public bool GetBackOriginalFileForUpload()
        {
            try
            {
                // Without a backup made by MakeADRCopyAsMainCompanyFile on this instance, nothing
                // is restored.
                if (String.IsNullOrEmpty(m_originalBackup))
                {
                    return false;
                }
                // Only the company file is restored; the .TLG copied from the ADR log stays in
                // place.
                File.Copy(m_originalBackup, m_companyFile, true);
                ADRInvokeSuccess = false;
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Failed to put the original company file back: " + e.Message);
                return false;
            }
        }
    }
}
