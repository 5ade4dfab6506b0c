using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Utilities;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Security.Principal;

namespace DBRepairCore {
    /// <summary>
    /// One instance holds the state of a repair session: admin and OS flags probed at construction,
    /// the last login result, the recovery state, and the backup and recovered file names. Static
    /// fields hold the column-reorder flag and the two callback delegates shared with the native
    /// library.
    /// </summary>
    public class DBRepairCore {
        public const string LOOKUP_ERROR_URL =
            "";
        public const string HELP_URL =
            "http://support.vendor.example/support/default.aspx";
        public const string LIVE_COMMUNITY_URL =
            "http://community.vendor.example/category/working-with-the-data-file";
            /// <summary>
            /// DiagnoseFileProblem and RepairCompanyFile return these strings in place of the
            /// native integer codes, so callers compare against these constants.
            /// </summary>
            public const string SUCCESS = "Success";
            public const string FAILURE = "Failed";

        /// <summary>
        /// Win32 success code; GetUncPathFromLocalPath compares the WNetGetUniversalName result
        /// with it.
        /// </summary>
        public const int NO_ERROR = 0;

        /// <summary>
        /// Info level that asks WNetGetUniversalName to fill a UNIVERSAL_NAME_INFO, a single
        /// pointer to the UNC string.
        /// </summary>
        public const int UNIVERSAL_NAME_INFO_LEVEL = 0x00000001;

        /// <summary>
        /// Win32 WNet error codes. ERROR_MORE_DATA means the supplied buffer was too small and the
        /// API has written the size it needs into the size argument.
        /// </summary>
        public const int ERROR_BAD_DEVICE = 1200;
        public const int ERROR_CONNECTION_UNAVAIL = 1201;
        public const int ERROR_EXTENDED_ERROR = 1208;
        public const int ERROR_MORE_DATA = 234;
        public const int ERROR_NOT_SUPPORTED = 50;
        public const int ERROR_NO_NET_OR_BAD_PATH = 1203;
        public const int ERROR_NO_NETWORK = 1222;

        public const int ERROR_NOT_CONNECTED = 2250;
        #region internal constants
        /// <summary>
        /// Resource type for a disk share; ConnectToRemoteMachine puts it in
        /// structNetResource.iType.
        /// </summary>
        private const int RESOURCETYPE_DISK
           = 0x00000001;

        /// <summary>
        /// CONNECT_INTERACTIVE and CONNECT_PROMPT are added only on the second connection attempt,
        /// so the operating system may ask the user for credentials.
        /// </summary>
        private const int CONNECT_INTERACTIVE
            = 0x00000008;

        private const int CONNECT_PROMPT
            = 0x00000010;
        /// <summary>
        /// CONNECT_CMD_SAVECRED and CONNECT_UPDATE_PROFILE are set on both attempts: credentials
        /// the user enters may be saved, and the connection is remembered in the user profile.
        /// </summary>
        private const int CONNECT_CMD_SAVECRED
            = 0x00001000;
        private const Int32 CONNECT_UPDATE_PROFILE
            = 0x00000001;

        #endregion
        /// <summary>
        /// Starts as an empty anonymous delegate, so RunDbInFMode and Diagnose_RepairFileIssues can
        /// invoke it without a null check.
        /// </summary>
        private StatusUpdater m_progressFunc = delegate { };
        /// <summary>
        /// Returns the result of IsUserAdmin captured in the constructor; stays false if the
        /// constructor's probe threw.
        /// </summary>
        public bool IsUserAsEvaluatedAdminPermision
        {
            get { return m_UserAsEvaluatedPer; }
        }
        /// <summary>
        /// Keeps "Win7" unless the constructor replaces it with Util.GetWinOSFlavour(). isWin10OS
        /// is true only for the exact text "Win10".
        /// </summary>
        private string m_WinOSVer = "Win7";
        public bool isWin10OS
        {
            get { 
                return m_WinOSVer== "Win10";
            }
        }
        /// <summary>
        /// Result of the last ValidateUserIdPassword call. Diagnose_RepairFileIssues runs the
        /// assertion check only while this is 0, which includes a fresh instance that has never
        /// validated a login.
        /// </summary>
        private int loginFlag = 0;

        /// <summary>
        /// Path of the TLG backup made by BackupTlgFile; null until that method reaches its copy
        /// step.
        /// </summary>
        public string TLG_FileName
        {
            get { return m_tlgFileName; }
        }
        /// <summary>
        /// Empty until Diagnose_RepairFileIssues copies a recovered file back; it then holds the
        /// original company file path.
        /// </summary>
        public string Recovered_FileName
        {
            get { return recovered_fileName; }
        }


        /// <summary>
        /// Overload used on the first try, with the result written straight into a managed struct.
        /// The IntPtr overload below is used for the retry after ERROR_MORE_DATA.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetGetUniversalName(string lpLocalPath
            , Int32 dwInfoLevel
            , ref UNIVERSAL_NAME_INFO lpBuffer
            , ref Int32 lpBufferSize);

        /// <summary>
        /// ANSI form of WNetAddConnection2. With the default ANSI marshaling the struct's strings
        /// match it, and a return of 0 means success.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2A(
             ref structNetResource pstNetRes
            , string psPassword
            , string psUsername
            , int piFlags
            );

        [DllImport("Mpr.dll")]
        private static extern int WNetUseConnection(
                IntPtr hwndOwner,
                structNetResource lpNetResource,
                string lpPassword,
                string lpUserID,
                int dwFlags,
                string lpAccessName,
                string lpBufferSize,
                string lpResult
                );

        

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2A(
            string psName
            , int piFlags
            , int pfForce);

        /// <summary>
        /// Raw-buffer overload: the caller allocates nSize bytes and reads the structure back with
        /// Marshal.PtrToStructure.
        /// </summary>
        [DllImport("mpr", CharSet = CharSet.Auto)]
        protected static extern int WNetGetUniversalName(
            String lpLocalPath,
            Int32 dwInfoLevel,
            IntPtr lpBuffer,
            ref Int32 lpBufferSize);
        

        /// <summary>
        /// Diagnoses the file at filePath and sends log text through the LOGGER callback.
        /// DiagnoseFileProblem treats any nonzero result as success.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet=CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private  static extern int DiagnoseProblem(LOGGER logMethod, string filePath);

        /// <summary>
        /// Fills caller-allocated buffers with the last SQL error code and messages.
        /// GetFileDiagnosticStatus sizes each buffer at 4 KB.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetErrorStatus(ref int sqlErrorCode, StringBuilder sqlErrorMessage, StringBuilder fileDiagErrorMessage);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetErrorStatusString(StringBuilder sqlErrorMessage);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetCompanyFileInfo(StringBuilder fileVersion, StringBuilder fileReleaseNumber);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetQBFlavour(StringBuilder qbFlavour);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetFileGUIDAndDBVersion(StringBuilder fileGUID, StringBuilder dbVersion);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetColumnReorderRequiredStatus(bool status);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Clear6130StateForNextRun();

        /// <summary>
        /// Takes both a status callback and a log callback. The int it returns becomes loginFlag
        /// through ValidateUserIdPwd.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ValidateUserIdPassword(
            StatusUpdater statusUpdateMethod,
            LOGGER logMethod,
            string filePath,
            string userName,
            string password);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool IsQBNotFound();

        /// <summary>
        /// loginRepair selects the login repair (RepairLogin passes true, false); RepairCompanyFile
        /// passes false with the caller's force flag.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int RepairDatabaseFile(bool loginRepair, bool force6130fix);

        /// <summary>
        /// These return pointers to native ANSI strings. The wrappers copy them with
        /// Marshal.PtrToStringAnsi and never free the native memory.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetColumnOrderFixStatus();

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetColumnOrderFixErrorMessage();

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetNameInfoDetail();

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool IsFixableError();

        /// <summary>
        /// Both return an int, and the wrappers count only the value 1 as true.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int IsDupsInNameListFixed();

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int IsAllActiveNamesFixed();

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetNumberOfPublications();

        /// <summary>
        /// Validates and repairs the file, reporting through both callbacks.
        /// CheckAndRepairPartiallyCorruptedFile passes its result through, and RepairLoginError
        /// counts 1 as success.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ValidateAndRepaireDbFile(
             StatusUpdater statusUpdatemethod,
            LOGGER logMethod,
            string fileName);

        /// <summary>
        /// Hands the native library the TerminateDbProc callback. Every long-running entry point
        /// registers it again before its native work.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetTerminateDbProc(TerminateDbProc dbProc);

        /// <summary>
        /// Selected by SetSystemQBDbVersion from whichever dblib DLL is found, then passed to
        /// SetDBVersion.
        /// </summary>
        enum QBDBVER {
            VERSION_17_FILE = 0,
            VERSION_16_FILE = 1,
            VERSION_11_FILE = 2,
            VERSION_10_FILE_BELOW = 3
        }

        /// <summary>
        /// Returned by GetDbFileStatus. QBW_FILE_PERMISSION_DENIED makes GetFileHealthStatus kill
        /// running processes and ask once more; RepairLoginError repairs only a VALIDE_QBW_FILE.
        /// </summary>
        public enum QBW_FILE_STATE {
            INVALID_QBW_FILE = 0,
            VALIDE_QBW_FILE = 1,
            QBW_TLG_FILE = 2,
            QBW_FILE_PERMISSION_DENIED=3
        } ;

        /// <summary>
        /// Callback signatures marshaled to the native library as function pointers; each receives
        /// one string.
        /// </summary>
        public delegate void LOGGER(string logMsg);
        public delegate void StatusUpdater(string logMsg);
        public delegate void TerminateDbProc();

        /// <summary>
        /// Matches the single-pointer layout of the Win32 UNIVERSAL_NAME_INFO, so Marshal.SizeOf
        /// gives the size of one pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct UNIVERSAL_NAME_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }

        /// <summary>
        /// Field order follows the Win32 NETRESOURCE structure. The struct is sequential by
        /// default, and its strings are marshaled as ANSI pointers for WNetAddConnection2A.
        /// </summary>
        private struct structNetResource
        {
            public int iScope;
            public int iType;
            public int iDisplayType;
            public int iUsage;
            public string sLocalName;
            public string sRemoteName;
            public string sComment;
            public string sProvider;
        }
        
        /// <summary>
        /// Static copy of the flag last passed to SetColumnReorderStat. It is shared by all
        /// instances and starts false.
        /// </summary>
        private static bool iniColumnOrderReqd = false;

        /// <summary>
        /// Both delegates live in static fields, so the garbage collector cannot reclaim them while
        /// the native library may still call the function pointers it was given.
        /// </summary>
        public static LOGGER m_logDelegate = new LOGGER(logMethod);
        public static TerminateDbProc m_terminatedbProc = new TerminateDbProc(terminateDbProc);


        /// <summary>
        /// Writes the file's start offset as text into the buffer; GetFileHealthStatus passes 260
        /// characters and trims the result.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern QBW_FILE_STATE GetDbFileStatus(string qbwFile, StringBuilder startOffset);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetDBFileErrorInfo(string lpqbwFile);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int RunDbinFMode(string lpqbwFile);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void RunDbinMmode(string lpqbwFile);

        /// <summary>
        /// The recovery loop in RunDbInFMode reads the return codes: 0 ends the loop, -1 means the
        /// file could not be opened and is retried, 1 repeats after a fresh backup, and 2 restores
        /// the previous backup.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ApplyPaddingOffeset(string lpqwfile);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetCompUserNamePasw(string comp, StringBuilder username, StringBuilder password1, StringBuilder password2);

        /// <summary>
        /// RunDbInFMode and Diagnose_RepairFileIssues report 1 after a successful recovery and 0
        /// after a failed one.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void UpdateDBCorruptionDixState(int state);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int RunRecoveryDbOptionsUsingTlgFile(string lpqbwFile, string tlgFile);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Clean();

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetDBVersion(QBDBVER dbver,string qbInstPath);

        /// <summary>
        /// StartNonPrivilageProc counts only a return of 1 as a successful launch.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int InvokeNonPrivilageFDProc();

        /// <summary>
        /// IsUserAdmin counts only 1 as admin; any other value, including errors, gives false.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int IsCurrentUserLocalAdministrator();

        //CheckForDbAssertion
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CheckForDbAssertion(string qbwFile);
        
        //DiagnoseAndRepairFileProblems
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt64 DiagnoseAndRepairFileProblems(string qbwFile,bool force6130fix, 
        bool bForceUR,short doStepUpgrade);

        /// <summary>
        /// Writes the recovered file's path into a 512-character buffer. Diagnose_RepairFileIssues
        /// copies that file back only if it exists.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetRecoveredFileFullPath(StringBuilder fileName);

        /// <summary>
        /// Called with the company file path before the F and M mode runs, so the native side knows
        /// which file's TLG to work with.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetTLGFileName(string qbwFileName);

        /// <summary>
        /// Fallback for unlisted assertion states; 1 means the normal recovery succeeded.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int TryWithNormalRecovery(string qbwFileName);

        /// <summary>
        /// Fills the buffer with a temp work directory; Diagnose_RepairFileIssues treats a result
        /// of 0 or less as failure.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetTempFileDir(StringBuilder outTempDirpath);

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetNumberIssueFixedCount();

        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetNumberNonFixedissueCount();

        /// <summary>
        /// Only a return of exactly 1 sets isFileOlderThanQB2011.
        /// </summary>
        [DllImport("FileDiag.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern short isDataBaseOlderThan2010(LOGGER logMethod, string filePath);


        private string m_tlgFileName = null;
        
        /// <summary>
        /// Set only by the assertion-state 1 path of Diagnose_RepairFileIssues, from RunDbInFMode's
        /// 1 or 0. It is never reset, so a later run on the same instance sees the earlier value.
        /// </summary>
        private int fileAssertion_recovered_state = 0;

        private bool m_fileOlderThanQB2011 = false;
        private string recovered_fileName = "";
        /// <summary>
        /// Set true by StartEvaluatedProc once its launch attempt finishes, even when the native
        /// launch failed; it stays false only if that method threw. The UNC helpers do nothing
        /// while it is false.
        /// </summary>
        private bool m_nonPrivilegedProcStarted = false;

        /// <summary>
        /// Target of m_logDelegate: every log line from the native library goes through here to
        /// Logger.WriteToLog.
        /// </summary>
        public static void logMethod(String logMsg)
        {
            Logger.WriteToLog(logMsg);
        }

        /// <summary>
        /// Target of m_terminatedbProc: when the native library calls it, running product processes
        /// and the database process are killed.
        /// </summary>
        public static void terminateDbProc()
        {
             Util.DeleteRunningQBProcs(false);
             Util.KillDbProc();
        }

        public int FileRecoveredState
        {
            get
            {
                return fileAssertion_recovered_state;
            }
        }

        public string bCompanyFileName { get; set; }

        public string bTlgFileName { get; set; }

        /// <summary>
        /// Written only by ValidateQB2011OlderVersion through the private setter.
        /// </summary>
        public bool isFileOlderThanQB2011
        {
            get { return m_fileOlderThanQB2011; }
            private set { m_fileOlderThanQB2011 = value; }
        }

        /// <summary>
        /// Probes admin rights and OS flavour once and logs both. An exception is swallowed,
        /// leaving the defaults of false and "Win7".
        /// </summary>
        public DBRepairCore()
        {
            try
            {
                m_UserAsEvaluatedPer = IsUserAdmin();
                m_WinOSVer = Util.GetWinOSFlavour();
                Logger.WriteToLog("User is admin : " + m_UserAsEvaluatedPer.ToString());
                Logger.WriteToLog("Win OS : " + m_WinOSVer);
            }
            catch (Exception ex)
            {
            }
        }

        public static bool IsQBInstallNotFound()
        {
            return IsQBNotFound();
        }

        /// <summary>
        /// Marshal.PtrToStringAnsi returns null for a zero pointer, so these wrappers can return
        /// null.
        /// </summary>
        public static string GetColumnOrderFixStatusString()
        {
            return Marshal.PtrToStringAnsi(GetColumnOrderFixStatus());
        }
        public static string GetColumnOrderFixErrorMessageString()
         {
            return Marshal.PtrToStringAnsi(GetColumnOrderFixErrorMessage());
        }

        public static string GetNameInfoDetailString()
        {
            return Marshal.PtrToStringAnsi(GetNameInfoDetail());
        }

        public bool isValidDB{get;set;}

        public int GetPublications()
        {
            return GetNumberOfPublications();
        }
        /// <summary>
        /// Only a native result of exactly 1 shows the message; 0, 2 or -1 all return false.
        /// </summary>
        public bool ShouldShowNameListFixMessage()
       {
            int shouldShow = IsDupsInNameListFixed();
            if (shouldShow != 1)
            return false;
            return true;
        }
        public bool ShouldShowAllActiveNamesFixMessage()
        {
            int shouldShow = IsAllActiveNamesFixed();
            if (shouldShow != 1)
                return false;
            return true;
        }

        /// <summary>
        /// Updates both the static managed copy and the native flag. GetColumnReorderStat reads
        /// only the managed copy.
        /// </summary>
        public void SetColumnReorderStat(bool status)
        {
            iniColumnOrderReqd = status;
            SetColumnReorderRequiredStatus(status);
        }

        public static bool GetColumnReorderStat()
        {
            return iniColumnOrderReqd;
        }
        

        private void DisconnectRemoteConnection(bool pfForce)
        {
        }

        /// <summary>
        /// Maps a remote share path without a drive letter, trying once silently and then once with
        /// user prompts. Returns true unless both attempts give a positive error code.
        /// </summary>
        public static bool ConnectToRemoteMachine(string remotePath)
        {
            
            structNetResource structNetRes = new structNetResource();
            structNetRes.iScope = 2; /* RESOURCE_GLOBALNET */
            structNetRes.iType = RESOURCETYPE_DISK;
            structNetRes.iDisplayType = 3; /* RESOURCEDISPLAYTYPE_SHARE */
            structNetRes.iUsage = 1;  /* RESOURCEUSAGE_CONNECTABLE */
            structNetRes.sRemoteName = remotePath;

            // The two flags sum to 0x1001. The retry below adds 0x18, giving 0x1019; plain
            // addition equals a bitwise OR here because those bits are not yet set.
            int iFlags = CONNECT_CMD_SAVECRED | CONNECT_UPDATE_PROFILE;
           
            // Null password and user name make the system use the current user's default
            // credentials.
            int ret = DBRepairCore.WNetAddConnection2A
            (
            ref structNetRes,
            null, /* password = NULL */
            null, /* Domain / User */
            iFlags);
            // Any positive result counts as a failure. The second try adds CONNECT_INTERACTIVE and
            // CONNECT_PROMPT, so the user can be asked for credentials.
            if (ret > 0)
            {
                iFlags += CONNECT_INTERACTIVE | CONNECT_PROMPT;
                ret = DBRepairCore.WNetAddConnection2A
                (
                ref structNetRes,
                null, /* password = NULL */
                null, /* Domain / User */
                iFlags);
                if (ret > 0)
                {
                    Logger.WriteToFileInfo("Trying to connect to remote machine error " + ret.ToString());
                    return false;
                }
            } 
            // Reached when the first attempt or the retry returned zero or a negative value.
            Logger.WriteToFileInfo("Successfully connected to remote machine ");
            return true;
        }


        
        /// <summary>
        /// Converts a mapped-drive path to its UNC form. Returns the Win32 result and appends the
        /// UNC text to uncPath only on NO_ERROR, so anything already in the builder is kept.
        /// </summary>
        public static int GetUncPathFromLocalPath(string localPath, StringBuilder uncPath)
        {
            UNIVERSAL_NAME_INFO universalNameInfo = new UNIVERSAL_NAME_INFO();
            // A struct-sized buffer holds only the pointer and not the string, so for a mapped
            // drive the first call usually reports ERROR_MORE_DATA with the size it needs in
            // nSize.
            Int32 nSize = Marshal.SizeOf(universalNameInfo);

            //network shared location to which we want connect to 
            int result = DBRepairCore.WNetGetUniversalName(localPath,
            UNIVERSAL_NAME_INFO_LEVEL, ref universalNameInfo, ref nSize);

            // Retries with an unmanaged buffer of the reported size. The UNC string lives inside
            // that same buffer, so PtrToStructure copies it into a managed string before the
            // finally block frees the memory.
            if (ERROR_MORE_DATA == result)
            {
                // Allocate the memory for structure and call the API again
                IntPtr pBuffer = Marshal.AllocHGlobal(nSize);
                try
                {
                    result = DBRepairCore.WNetGetUniversalName(localPath,
                    UNIVERSAL_NAME_INFO_LEVEL, pBuffer, ref nSize);
                    if (NO_ERROR == result)
                    {
                        universalNameInfo = (UNIVERSAL_NAME_INFO)Marshal.PtrToStructure(pBuffer, typeof(UNIVERSAL_NAME_INFO));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuffer);
                }
            }

            if (NO_ERROR == result)
            {
                uncPath.Append(universalNameInfo.lpUniversalName);
            }

            return result;
        }

        /// <summary>
        /// Reads the native error state into problemText and solutionText and logs it with the
        /// fixed and unfixed issue counts, for example 3 fixed plus 1 unfixed logged as 4 found.
        /// The returned string stays empty.
        /// </summary>
        public string GetFileDiagnosticStatus(string companyFile, ref string problemText, ref string solutionText)
        {
            string retCode = "";

            int sqlErrorCode = 0;
            StringBuilder sqlErrorMessage = new StringBuilder(4 * 1024);
            StringBuilder fileDiagErrorMessage = new StringBuilder(4 * 1024);

            GetErrorStatus(ref sqlErrorCode, sqlErrorMessage, fileDiagErrorMessage);
            // The combined error text goes only to the log here; GetResultForTracking reads the
            // same native call for callers.
            StringBuilder finalErrorMsg = new StringBuilder(3 * 1024);
            GetErrorStatusString(finalErrorMsg);
            problemText = sqlErrorMessage.ToString();
            solutionText = fileDiagErrorMessage.ToString();

            int fixedIssueCount = GetNumIssueFixedCount();
            int unFixedIssueCount = GetNumNonFixedCount();

            Logger.WriteToFileInfo("problem in the file =" + problemText);
            Logger.WriteToFileInfo("solution to fix is = " + solutionText);
            Logger.WriteToFileInfo("Total Number issues found : " + (fixedIssueCount + unFixedIssueCount).ToString());
            Logger.WriteToFileInfo("Number issue fixed :" + fixedIssueCount.ToString());
            Logger.WriteToFileInfo("Number issue failed to fix :" + unFixedIssueCount.ToString());
            Logger.WriteToFileInfo("Errors = " + finalErrorMsg.ToString());

            return retCode;
        }

        /// <summary>
        /// Turns the native version number into display text. For example, "27" becomes 27 - 10 +
        /// 2000 = 2017 and is shown after a fixed product prefix, and release "3" becomes "R3". A
        /// non-numeric version makes int.Parse throw after fileVersion already holds the raw text
        /// and before fileReleaseNumber is set.
        /// </summary>
        public void GetCompanyFileInformation(ref string fileVersion, ref string fileReleaseNumber)
        {
            StringBuilder fileVersionBuilder = new StringBuilder(256);
            StringBuilder fileReleaseNumberBuilder = new StringBuilder(256);
            GetCompanyFileInfo(fileVersionBuilder, fileReleaseNumberBuilder);
            string qbPrefix = "QuickBooks ";
            fileVersion = fileVersionBuilder.ToString();
            int fileVer = int.Parse(fileVersion);
            fileVer = fileVer - 10;
            fileVer = fileVer + 2000;
            fileVersion = qbPrefix + fileVer.ToString();
            fileReleaseNumber = "R";
            fileReleaseNumber += fileReleaseNumberBuilder.ToString();
        }

        public void GetCFQBFlavour(ref string qbFlavour)
        {
            StringBuilder qbFlavourBuilder = new StringBuilder(256);
            GetQBFlavour(qbFlavourBuilder);
            qbFlavour = qbFlavourBuilder.ToString();
        }

        public void GetCFGUIDAndDBVersion(ref string fileGUID, ref string dbVersion)
        {
            StringBuilder guid = new StringBuilder(256);
            StringBuilder dbVer = new StringBuilder(256);
            GetFileGUIDAndDBVersion(guid, dbVer);
            fileGUID = guid.ToString();
            dbVersion = dbVer.ToString();
        }

        /// <summary>
        /// Runs the native diagnosis with the static log delegate and maps any nonzero native
        /// result to SUCCESS, otherwise FAILURE.
        /// </summary>
        public string DiagnoseFileProblem(string companyFile)
        {
            Logger.WriteToFileInfo("Starting the diagnose for file : " + companyFile);
            string retCode = DBRepairCore.FAILURE;
            int iRetCode = DiagnoseProblem(m_logDelegate, companyFile);
            Logger.WriteToFileInfo("Diagnose Completed for file : " + companyFile);

            if (iRetCode != 0)
            {
                retCode = DBRepairCore.SUCCESS;
            }
            return retCode;
        }

        /// <summary>
        /// Registers the terminate callback, then validates the login. The result is kept in
        /// loginFlag, which decides whether Diagnose_RepairFileIssues checks for assertions.
        /// </summary>
        public int ValidateUserIdPwd(StatusUpdater statusUpdateDelegate, string companyFile, string userName, string password)
        {
            SetTerminateDbProc(m_terminatedbProc);
            // The status callback is also stored for RunDbInFMode's messages; before any login
            // they go nowhere.
            m_progressFunc = statusUpdateDelegate;
            Logger.WriteToLog("Starting the diagnose for file : " + companyFile);
            loginFlag = ValidateUserIdPassword(statusUpdateDelegate, m_logDelegate, companyFile, userName, password);

            return loginFlag;
        }

        public bool IsFileFixable()
        {
            return IsFixableError();
        }
        public int RepairLogin()
        {
            return RepairDatabaseFile(true, false);
        }

        /// <summary>
        /// Maps the native repair result to the SUCCESS or FAILURE string; any nonzero value is
        /// success.
        /// </summary>
        public string RepairCompanyFile(bool force6130fix)
        {
            string retCode = DBRepairCore.FAILURE;

            int iRetCode = RepairDatabaseFile(false, force6130fix);

            if (iRetCode != 0)
            {
                retCode = DBRepairCore.SUCCESS;
            }
            return retCode;
        }

        public string GetResultForTracking()
        {
            StringBuilder finalErrorMsg = new StringBuilder(3 * 1024);
            GetErrorStatusString(finalErrorMsg);
            return finalErrorMsg.ToString();
        }

        /// <summary>
        /// Reads the file state and its start offset. On a permission denial it kills the processes
        /// that may hold the file open and asks once more, reusing the buffer so only the second
        /// answer is kept.
        /// </summary>
        public QBW_FILE_STATE GetFileHealthStatus(string companyFile, ref string startOffset)
        {
            StringBuilder dbStartOffset=new StringBuilder(260);
            QBW_FILE_STATE fState= GetDbFileStatus(companyFile, dbStartOffset);
            if (QBW_FILE_STATE.QBW_FILE_PERMISSION_DENIED== fState)
            {
                Util.DeleteRunningQBProcs(false);
                Util.KillDbProc();
                fState = GetDbFileStatus(companyFile, dbStartOffset);
            }

            startOffset = dbStartOffset.ToString();
            // The native text may carry padding; for example " 4096 " comes back as "4096".
            startOffset = startOffset.Trim();
            return fState;
        }

       
        /// <summary>
        /// Clears only the ReadOnly bit and keeps the other attributes. Errors are swallowed, so
        /// the delete or copy that follows can still fail on its own.
        /// </summary>
        private void RemoveReadOnlyFileAttribute(string companyFile)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(companyFile);
                File.SetAttributes(companyFile, attributes & ~(FileAttributes.ReadOnly));
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Recovers a damaged file by applying padding offsets until the native code is done, then
        /// confirms by opening it in F and M mode and checking for a .TLG file. Returns 1 if
        /// recovered, 0 if not.
        /// </summary>
        public int RunDbInFMode(string companyFile)
        {
            bool bBackupRestored = false;
            // SetSystemQBDbVersion probes the current directory, which at this point is still the
            // caller's, because the switch to the base directory comes after.
            SetSystemQBDbVersion();
              string curDir = Directory.GetCurrentDirectory();
            SetTerminateDbProc(m_terminatedbProc);
            // The native calls below run with the application base directory as the current
            // directory. Every return path puts curDir back.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
	 	
            Util.DeleteRunningQBProcs(false);
            Util.KillDbProc();
            // Running the file in M mode once before the loop, with processes killed first, leaves
            // the file closed and free for ApplyPaddingOffeset.
            SetTLGFileName(companyFile);
            RunDbinMmode(companyFile);
            Thread.Sleep(1000);

            int retVal = 0;
            int assertionCount = 0;

            string tlgFile = companyFile + ".TLG";
            string companyFileBackup = null;

            RemoveReadOnlyFileAttribute(companyFile);
            m_progressFunc("Please wait, We are trying to recover your damaged compnay file...");
            // At most 100 passes. Because the condition is retVal == 1, a pass that restores a
            // backup (code 2) or that gets any code other than 1 or -1 also ends the loop.
            do
            {
                GetDBFileErrorInfo(companyFile);
                Thread.Sleep(1000);
                retVal = ApplyPaddingOffeset(companyFile);
                Logger.WriteToLog("fmode return value :" + retVal.ToString());
                if (retVal == 0)
                    break;
                else if (retVal == -1)
                {
                    //Failed to open QBW file in Non shared mode
                    Util.KillDbProc();
                    Util.DeleteRunningQBProcs(false);
                    Thread.Sleep(1000);
                    // Forcing 1 after an open failure keeps the loop going; continue still counts
                    // the pass, since it jumps to the loop condition.
                    retVal = 1;
                    assertionCount++;
                    continue;
                }
                else if (retVal == 2 && companyFileBackup != null)
                {
	            // Code 2 restores the last backup over the damaged file. With no backup yet, code
	            // 2 falls to the else branch and makes the first backup.
	            RemoveReadOnlyFileAttribute(companyFile);
                    try
                    {

                        File.Delete(companyFile);
                    }
                    catch (Exception) {
		     }
                    try
                    {
                        File.Copy(companyFileBackup, companyFile);
                    }
                    catch (Exception e)
	 		{
				// If the backup cannot be copied back, the method restores the working directory
				// and returns 0 at once. It does not record the corruption state.
				Directory.SetCurrentDirectory(curDir);
				return 0;
	 		}
                    
 
                }
                else
                {
                    //if file back not there last time lets make backup
                    if (companyFileBackup != null && File.Exists(companyFileBackup))
                    {
                        try
                        {
						    RemoveReadOnlyFileAttribute(companyFileBackup);
					        File.Delete(companyFileBackup);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Each pass keeps only the newest backup. BackupQBWFile returns null on
                    // failure, so a later code 2 makes a backup again instead of restoring one.
                    companyFileBackup = BackupQBWFile(companyFile);
                }
                assertionCount++;
            } while (retVal == 1 && assertionCount<100);

            Thread.Sleep(1000);

            // The file counts as recovered only when opening it in F then M mode leaves a .TLG
            // file beside it. If not, the file is restored from the backup once and tried again;
            // bBackupRestored stops a second retry.
            while (true)
            {
                // F mode, then M mode; recovery counts only if that sequence leaves companyFile +
                // ".TLG" on disk.
                RunDbinFMode(companyFile);
                RunDbinMmode(companyFile);
                if (File.Exists(tlgFile))
                {
                    retVal = 1;
                    Logger.WriteToLog("TLG file exist and recovery sucess");
                    break;
                }
		       if (bBackupRestored==false)
		     {
				try {
					             
				   RemoveReadOnlyFileAttribute(companyFile);
			 	   // This relies on a backup having been made in the loop above. With a null
			 	   // backup path the copy throws, and the method restores the working directory
			 	   // and returns 0.
			 	   File.Copy(companyFileBackup, companyFile,true);
					bBackupRestored=true;
					continue;
				   
				} catch(Exception e) {
					 Directory.SetCurrentDirectory(curDir);
					 return 0;
				}
		     }
                Logger.WriteToLog("TLG file does not exist and recovery failed");
                retVal=0;
               break;
            }

            Util.KillDbProc();
	 	Directory.SetCurrentDirectory(curDir);
            // Reports 1 when the TLG check succeeded and 0 otherwise. The early returns above skip
            // this report.
            UpdateDBCorruptionDixState(retVal == 1 ? 1 : 0);
            return retVal;
        }

        /// <summary>
        /// Backs up a file whose header state is valid, repairs it, and validates the login again.
        /// If that does not yield a nonzero login result, the backup is copied back over the
        /// repaired file. An invalid file gets no backup and returns 0.
        /// </summary>
        public int RepairLoginError(string companyfile, StatusUpdater statusUpdateDelegate, string userName, string password)
        {
            int returnCode = 0;
            string companyFileBackup = null;
            Util.KillDbProc();
             string curDir = Directory.GetCurrentDirectory();
            string startOffset = "";
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            SetTerminateDbProc(m_terminatedbProc);

            QBW_FILE_STATE fileStat = this.GetFileHealthStatus(companyfile, ref startOffset);
            if (fileStat == QBW_FILE_STATE.VALIDE_QBW_FILE)
            {
                companyFileBackup = BackupQBWFile(companyfile);
                RunDbinMmode(companyfile);
                // Only a repair result of 1 leads to the temp cleanup and a new login check. That
                // check also replaces m_progressFunc and loginFlag.
                if (this.CheckAndRepairPartiallyCorruptedFile(companyfile, statusUpdateDelegate, userName, password) == 1)
                {
                    this.CleanTempFiles();
                    returnCode = this.ValidateUserIdPwd(statusUpdateDelegate, companyfile, userName, password);
                }

            }
            if (returnCode == 0)
            {
                // With a null backup nothing is restored, and the file is left as the repair
                // attempt left it.
                if (companyFileBackup != null)
                {
                    try
                    {
                        RemoveReadOnlyFileAttribute(companyfile);
                        File.Delete(companyfile);
                    }
                    catch (Exception e) { }
                    try
                    {
                        File.Copy(companyFileBackup, companyfile);
                    }
                    catch (Exception e) { }
 
                }
            }
            Directory.SetCurrentDirectory(curDir);
            return returnCode;
        }

        public int CheckAndRepairPartiallyCorruptedFile(string companyfile, StatusUpdater statusUpdateDelegate, string userName, string password)
        {
            Logger.WriteToLog("Invalid DB...trying for recovery options");
            return ValidateAndRepaireDbFile(statusUpdateDelegate, m_logDelegate, companyfile);
        }
        public int RecoveryDbUsingTlgFile(string qbwFile, string tlgFile)
        {
            return RunRecoveryDbOptionsUsingTlgFile(qbwFile, tlgFile);
        }
        public void CleanTempFiles()
        {
            Clean();
        }

        public void BackupTlgFile(string companyFile)
        {
            if (!String.IsNullOrWhiteSpace(companyFile) && File.Exists(companyFile))
            {
                try
                {
                    FileInfo fInfo = new FileInfo(companyFile);
                    if (fInfo != null)
                    {
                        if (!Directory.Exists(fInfo.Directory + @"\BackupFile"))
                        {
                            Directory.CreateDirectory(fInfo.Directory + @"\BackupFile");
                        }
                        String tlgName = String.Format(@"{0}\{1}.TLG", fInfo.Directory, fInfo.Name);
                        if (File.Exists(tlgName))
                        {
                            // m_tlgFileName is assigned before the copy, so it holds the target
                            // path even when File.Copy then throws.
                            m_tlgFileName = String.Format(@"{0}\BackupFile\{1}_{2}_{3}",
                                fInfo.Directory, fInfo.Name + ".TLG", DateTime.Now.ToShortDateString().Replace('/', '_'), DateTime.Now.ToLongTimeString().Replace(':', '_'));
                            File.Copy(tlgName, m_tlgFileName, true);
                        }
                    }

                }
                catch (Exception ex)
                {

                }
            }
        }


        /// <summary>
        /// Same naming scheme as BackupTlgFile, applied to the company file itself. Returns the
        /// backup path, or null when the path is blank, the file is missing, or any step throws.
        /// </summary>
        public string BackupQBWFile(string companyFile)
        {
            String backupPath = null;
            if (!String.IsNullOrWhiteSpace(companyFile) && File.Exists(companyFile))
            {
                try
                {
                    FileInfo fInfo = new FileInfo(companyFile);
                    if (fInfo != null)
                    {
                        if (!Directory.Exists(fInfo.Directory + @"\BackupFile"))
                        {
                            Directory.CreateDirectory(fInfo.Directory + @"\BackupFile");
                        }
                        String qbwName = String.Format(@"{0}\{1}", fInfo.Directory, fInfo.Name);
                        if (File.Exists(qbwName))
                        {
                            backupPath = String.Format(@"{0}\BackupFile\{1}_{2}_{3}",
                                fInfo.Directory, fInfo.Name, DateTime.Now.ToShortDateString().Replace('/', '_'), DateTime.Now.ToLongTimeString().Replace(':', '_'));
                            File.Copy(qbwName, backupPath, true);
                        }
                    }

                }
                catch (Exception ex)
                {

                }
            }
            return backupPath;
        }

        /// <summary>
        /// Probes the current directory for dblib DLLs in the order 17, 16, 11, 9 and tells the
        /// native library the first match, with the directory as install path. If only dblib16 and
        /// dblib11 are present, VERSION_16 is chosen. With none present, or on an exception,
        /// VERSION_16 is the default.
        /// </summary>
        public void SetSystemQBDbVersion()
        {
            string dir = Directory.GetCurrentDirectory();
            string qb17dbFile = @"\dblib17.dll";
            string qb16dbFile = @"\dblib16.dll";
            string qb11dbFile = @"\dblib11.dll";
            string qbearlierdbFile = @"\dblib9.dll";

            try
            {
                if (File.Exists(dir + qb17dbFile))
                {
                    SetDBVersion(QBDBVER.VERSION_17_FILE, dir);
                }
                else if (File.Exists(dir + qb16dbFile))
                {
                    SetDBVersion(QBDBVER.VERSION_16_FILE, dir);
                }
                else if (File.Exists(dir + qb11dbFile))
                {
                    SetDBVersion(QBDBVER.VERSION_11_FILE, dir);
                }
                else if (File.Exists(dir + qbearlierdbFile))
                {
                    SetDBVersion(QBDBVER.VERSION_10_FILE_BELOW, dir);
                }
                else
                {
                    SetDBVersion(QBDBVER.VERSION_16_FILE, dir);
                }
            }
            catch (Exception e)
            {
                SetDBVersion(QBDBVER.VERSION_16_FILE, dir);
            }
        }

        /// <summary>
        /// Calls StopClient(true) on the client first, then launches the unprivileged process
        /// natively; true only when the native call returns 1.
        /// </summary>
        private bool StartNonPrivilageProc()
        {
            evProc.StopClient(true);
            Logger.WriteToLog("WIN10 app lunching  ");
	     if (InvokeNonPrivilageFDProc()!=1)
               return false;
            return true;
        }

        /// <summary>
        /// Does nothing until StartEvaluatedProc has created evProc. The calls run in sequence:
        /// wait for the client, show, stop, then close the server, with short pauses between them.
        /// </summary>
        public void Win10OpenFileDiagFix()
        {
            if (evProc != null)
            {
                Thread.Sleep(500);
                evProc.CheckAndWaitForClient();
                evProc.Show_win10();
                Thread.Sleep(500);
                evProc.StopClient(true);
                evProc.CloseRunningServer();
            }
        }

        /// <summary>
        /// Creates a new EvaluatedProc each time, replacing any earlier reference, and starts its
        /// client thread before launching the unprivileged process. The restart branches of the UNC
        /// helpers call this again.
        /// </summary>
        public void StartEvaluatedProc()
        {
            try
            {
                evProc = new EvaluatedProc();
                evProc.StartClientConnThread();
                if (StartNonPrivilageProc())
                {
                    Logger.WriteToLog("WIN10 app started successfully ");
                }
                else
                {
                    Logger.WriteToLog("WIN10 app not started successfully ");
                }
                m_nonPrivilegedProcStarted = true;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("WIN10 app lunch exception " + e.Message);
            }
        }


        /// <summary>
        /// When the file is not found locally, asks the unprivileged
        /// process for its UNC path and checks that this path exists.
        /// </summary>
        /// <param name="fileName">Company file path.</param>
        /// <returns>True if the file exists at its UNC path.</returns>
        public bool GetFileNWStatus(string fileName)
        {
            
            string uncFileName = String.Empty;
            // The lookup is made only when the helper process was started and the path is not
            // visible here. A file that exists locally therefore returns false, because
            // uncFileName stays empty.
            if (m_nonPrivilegedProcStarted && !File.Exists(fileName))
            {
                // When StopClient(false) returns false, the server is closed and the whole helper
                // restarted before asking for the UNC path.
                if (!evProc.StopClient(false))
                {
                    try
                    {
                        evProc.CloseRunningServer();
                        Logger.WriteToLog("WIN10 client not started restarting client");
                        StartEvaluatedProc();
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("WIN10 client not started restarting client" + e.Message + e.StackTrace);

                    }
                }
                uncFileName = evProc.GetUncPath(fileName);
                Logger.WriteToLog("WIN10 UNC NAME : " + uncFileName);
            }
            return (!String.IsNullOrEmpty(uncFileName) && File.Exists(uncFileName));
        }

        /// <summary>
        /// Restarts the helper under the same rule as GetFileNWStatus. It returns an empty string
        /// if the helper was never started and does not check whether the file exists.
        /// </summary>
        public string GetNWFilePath(string fileName)
        {
            if (m_nonPrivilegedProcStarted &&!evProc.StopClient(false))
            {
                try
                {
                    evProc.CloseRunningServer();
                    Logger.WriteToLog("WIN10 client not started restarting client");
                    StartEvaluatedProc();
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("WIN10 client not started restarting client" + e.Message + e.StackTrace);

                }
            }
            if (!m_nonPrivilegedProcStarted)
            {
                return String.Empty;
            }
            return evProc.GetUncPath(fileName);
        }

        /// <summary>
        /// Returns the sentinel "LunchDef" when no helper process was started. Otherwise it calls
        /// StopClient(true), checks StopClient(false) with the same restart rule, and returns what
        /// GetAndOpenFileDiag gives.
        /// </summary>
        public string OpenUnEvaFileDiag()
        {
            string uncFileName = String.Empty;
            if (m_nonPrivilegedProcStarted)
            {
                evProc.StopClient(true);
                if (!evProc.StopClient(false))
                {
                    try
                    {
                        evProc.CloseRunningServer();
                        Logger.WriteToLog("WIN10 client not started restarting client");
                        StartEvaluatedProc();
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("WIN10 client not started restarting client" + e.Message + e.StackTrace);

                    }
                }
                uncFileName = evProc.GetAndOpenFileDiag();
                Logger.WriteToLog("WIN10 UNC fileName : " + uncFileName);
            }
            if (!m_nonPrivilegedProcStarted)
            {
                return "LunchDef";
            }
            return uncFileName;
        }


        /// <summary>
        /// All exceptions are swallowed, including the one raised when evProc was never created.
        /// </summary>
        public void StopEvaluatedProc()
        {
            try
            {
                evProc.Close();

            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Null until StartEvaluatedProc runs; Win10OpenFileDiagFix is the only member that checks
        /// for null.
        /// </summary>
        private EvaluatedProc evProc;
        private bool m_UserAsEvaluatedPer=false;
        private bool IsUserAdmin()
        {
            if (IsCurrentUserLocalAdministrator() != 1)
                return false;
            return true;
        }

        /// <summary>
        /// Runs the full repair on a copy of qbwFile. It returns the native error bit flags, or a
        /// QBFD_ERRORS value when setup fails or the file is judged corrupt. Only a successful
        /// recovery overwrites the original file.
        /// </summary>
        public UInt64 Diagnose_RepairFileIssues(string qbwFile, string userName, string password,
             bool forceFix6130,
             bool bForceUR, bool autoUpgradeFlag)
        {
            UInt64 qbfd_error = 0;
            string workingDir = "";
            string companyFile = qbwFile;
            string curDir=Directory.GetCurrentDirectory();
            string companyFile_orig = qbwFile;
            bool dirAlreadyExist = false;
            bool repairSkipped = false;
            // Running processes are killed before the file is copied, so the copy is not taken
            // while another process holds the file.
            Util.KillDbProc();
            Util.DeleteRunningQBProcs(false);
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Logger.WriteToLog("Enter Diagnose_RepairFileIssues....");

		StringBuilder tempWorkDir = new	StringBuilder(512);
		SetTerminateDbProc(m_terminatedbProc);
		// The native temp directory is deleted and recreated empty. If there is no path, or
		// creation fails, the method returns QBFD_ERROR_DB_ASSERTION with the caller's directory
		// restored.
		if (GetTempFileDir(tempWorkDir)> 0)
		{
			Util.DeleteDirectory(tempWorkDir.ToString(),true);
			try {
				Directory.CreateDirectory(tempWorkDir.ToString());
				Logger.WriteToLog("working directory : " + tempWorkDir.ToString());
			} catch(Exception e) {
				Logger.WriteToLog("Exception occurs  " + e.Message);
				Logger.WriteToLog("stackTrace " + e.StackTrace);
				Directory.SetCurrentDirectory(curDir);
				return (UInt64)(QBFD_ERRORS.QBFD_ERROR_DB_ASSERTION);
			}
		} else {
			Logger.WriteToLog("###Failed : QBFD working directory creation failed");
				Directory.SetCurrentDirectory(curDir);
				return (UInt64)(QBFD_ERRORS.QBFD_ERROR_DB_ASSERTION);
		}
			
		// for the time being we try two directory in failure case
        while(true) {
         try
            {

                Logger.WriteToLog("Creating working directory...");
                // There are at most two attempts. The first uses "WorkingDir" beside the original
                // file; after any failure the second uses a random suffix from 0 to 999, for
                // example "WorkingDir417", and a second failure returns QBFD_ERROR_DB_ASSERTION.
                FileInfo fInfo = new FileInfo(qbwFile);
                if (fInfo != null)
                {
                    if (dirAlreadyExist == false)
                        workingDir = String.Format(@"{0}\WorkingDir", fInfo.Directory);
                    else
                        workingDir = String.Format(@"{0}\WorkingDir{1}", fInfo.Directory, new Random().Next(0,1000));
                    if (Directory.Exists(workingDir))
                    {
			  	Util.DeleteDirectory(workingDir, true);
	 			Thread.Sleep(1000);
                    }
		    Thread.Sleep(500);
                    Directory.CreateDirectory(workingDir);
                    // All native work targets this copy, qbfdInfile.qbw. Backups made by
                    // RunDbInFMode land in the working directory's BackupFile folder, which the
                    // cleanup below deletes.
                    companyFile = String.Format(@"{0}\qbfdInfile.qbw", workingDir);
                    if (File.Exists(companyFile))
                    {
                        RemoveReadOnlyFileAttribute(companyFile);
                        File.Delete(companyFile);
                    }
                    if (!Directory.Exists(workingDir))
                    {
                        Directory.CreateDirectory(workingDir);
                    }
                    File.Copy(qbwFile, companyFile, true);
                }
            }
            catch (Exception e)
            {
                if (dirAlreadyExist == false) {
                    dirAlreadyExist = true;	// trying for second option for working dir with random value
                    continue;
                }
                    
                Logger.WriteToLog("Exception occurs  " + e.Message);
                Logger.WriteToLog("stackTrace " + e.StackTrace);
                Directory.SetCurrentDirectory(curDir);
                return (UInt64)(QBFD_ERRORS.QBFD_ERROR_DB_ASSERTION);
	     }
	break;
		}
            Logger.WriteToLog(String.Format("{0} working directory and temp file name {1}...", workingDir, companyFile));
            // The assertion check is skipped once a login validation has returned nonzero on this
            // instance.
            if (loginFlag == 0)
            {
                Logger.WriteToLog("Checking db assertion errors...");
                int assertionState = CheckForDbAssertion(companyFile);

                // State 0 goes straight to repair. State 1 tries the padding recovery, and state 2
                // is marked corrupt without any attempt. Any other state tries the native normal
                // recovery. A marked corruption sets repairSkipped, so the main repair step does
                // not run.
                switch (assertionState)
                {
                    case 0:
                        break;
                    case 1:
                        {
                            // RunDbInFMode restores the directory it found, which here is the base
                            // directory, so later relative paths still resolve there.
                            fileAssertion_recovered_state = RunDbInFMode(companyFile);
                            if (fileAssertion_recovered_state == 0)
                            {
                                m_progressFunc("Your company file can't recovered...");
                                UpdateDBCorruptionDixState(0);
                                qbfd_error = (UInt64)QBFD_ERRORS.QBFD_ERROR_DB_CORRUPTION;
                                repairSkipped = true;
                                break;
                            }
                              m_progressFunc("Diagnosing company file after repair...");
                            Util.KillDbProc();
                            Util.DeleteRunningQBProcs(false);
                            Thread.Sleep(1000);
                            break;
                        }

                    case 2:
                        {
                            UpdateDBCorruptionDixState(0);
                            qbfd_error = (UInt64)QBFD_ERRORS.QBFD_ERROR_DB_CORRUPTION;
                            repairSkipped = true;
                            break;
                        }
                    default:
                        {
                            Logger.WriteToLog("Assertion state  " + assertionState.ToString());
                            int success = TryWithNormalRecovery(companyFile);
                            if (success == 1)
                            {
                                Util.KillDbProc();
                                UpdateDBCorruptionDixState(1);
                            }
                            else
                            {
                                qbfd_error = (UInt64)QBFD_ERRORS.QBFD_ERROR_DB_CORRUPTION;
                                UpdateDBCorruptionDixState(0);
                                repairSkipped = true;
                            }
                           
                        }
                        break;
                }
            }
            // Runs the diagnose-and-repair engine on the copy; autoUpgradeFlag is passed as the
            // short 1 or 0.
            if (!repairSkipped)
            {
                SetSystemQBDbVersion();
                SetTLGFileName(companyFile);
                SetTerminateDbProc(m_terminatedbProc);
                Logger.WriteToLog("Starting db diagnoses and repair enginge...");
                qbfd_error = DiagnoseAndRepairFileProblems(companyFile, forceFix6130, bForceUR, (short)(autoUpgradeFlag ? 1 : 0));
                // Any of the first four flags counts only when the file was not recovered by
                // RunDbInFMode. The fifth flag sits outside that && group, so it selects the error
                // branch whatever the recovered state.
                if (fileAssertion_recovered_state != 1 &&
                ((qbfd_error & (ulong)QBFD_ERRORS.QBFD_ERROR_BEYOND_EOF) == (ulong)QBFD_ERRORS.QBFD_ERROR_BEYOND_EOF
                        || (qbfd_error & (ulong)QBFD_ERRORS.QBFD_ERROR_AFTER_BEYOND_EOF) == (ulong)QBFD_ERRORS.QBFD_ERROR_AFTER_BEYOND_EOF
                        || (qbfd_error & (ulong)QBFD_ERRORS.QBFD_ERROR_DB_FILE_EXTENSION_CORRUPT_PADDING) == (ulong)QBFD_ERRORS.QBFD_ERROR_DB_FILE_EXTENSION_CORRUPT_PADDING
                        || (qbfd_error & (ulong)QBFD_ERRORS.QBFD_ERROR_BIT_FIELD_CORRUPTION) == (ulong)QBFD_ERRORS.QBFD_ERROR_BIT_FIELD_CORRUPTION)
                        || (qbfd_error & (ulong)QBFD_ERRORS.QBFD_ERROR_CORRUPT_DB_LIVING_IN_VALID_QBW_FILE) == (ulong)QBFD_ERRORS.QBFD_ERROR_CORRUPT_DB_LIVING_IN_VALID_QBW_FILE
            )
                {
                    // In this branch nothing is copied back; the original file stays as it was and
                    // qbfd_error goes to the caller.
                    Logger.WriteToLog("Error found during diagnoses...");
                }
                else
                {

                    Util.KillDbProc();
                    if (fileAssertion_recovered_state == 1)
                    { 
                        UpdateDBCorruptionDixState(1);
                    }
                    StringBuilder recoveredfd_file = new StringBuilder(512);
                    GetRecoveredFileFullPath(recoveredfd_file);

                    Logger.WriteToLog(String.Format("Recovered file name : {0}", recoveredfd_file.ToString()));

                    // Copying back happens only if the native library left a recovered file. The
                    // File.Copy below is not guarded, so if it throws, the exception leaves the
                    // method before cleanup and before the directory is restored.
                    if (File.Exists(recoveredfd_file.ToString()))
                    {
                        try
                        {
                            RemoveReadOnlyFileAttribute(companyFile_orig);
                            File.Delete(companyFile_orig);
                        }
                        catch (Exception)
                        {
                        }
                        File.Copy(recoveredfd_file.ToString(), companyFile_orig, true);
                        try
                        {
                            RemoveReadOnlyFileAttribute(recoveredfd_file.ToString());
                            File.Delete(recoveredfd_file.ToString());
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            // The old TLG is removed so that the F and M mode runs below create a
                            // fresh one that matches the recovered file.
                            if (File.Exists(companyFile_orig + ".TLG"))
                            {
                                RemoveReadOnlyFileAttribute(companyFile_orig + ".TLG");
                                File.Delete(companyFile_orig + ".TLG");
                            }
                        }
                        catch (Exception)
                        {
                        }
                        SetTLGFileName(companyFile_orig);
                        RunDbinFMode(companyFile_orig);
                        RunDbinMmode(companyFile_orig);
                        recovered_fileName = companyFile_orig;
                        Logger.WriteToLog(String.Format("Recovered file name : {0}", recovered_fileName));
                    }
                }
            }
                // Removes the working directory and temp directory and deletes dblog.log, resolved
                // against the current directory, which is still the base directory at this point.
                // Any failure is only logged.
                Util.KillDbProc();
                try
                    {
                        Util.DeleteDirectory(workingDir, true);
                        Util.DeleteDirectory(tempWorkDir.ToString(),true);
                        File.Delete("dblog.log");
                    }
                    catch (Exception e)
                    {
                    Logger.WriteToLog("Exception occurs during clean up " + e.Message + e.StackTrace);
                    }


            // The caller's current directory is put back, as on the early returns above.
            Directory.SetCurrentDirectory(curDir);
            Logger.WriteToLog("Exist Diagnose_RepairFileIssues....");

            // The native temp cleanup runs after the caller's directory is restored; it runs on
            // the normal path only, not on the early returns.
            CleanTempFiles();

            return qbfd_error;
        }
        public int GetNumIssueFixedCount()
        {
            return GetNumberIssueFixedCount();
        }
        public int GetNumNonFixedCount()
        {
            return GetNumberNonFixedissueCount();
        }

        /// <summary>
        /// True only when the native check returns exactly 1; any other value, errors included,
        /// sets false.
        /// </summary>
        public void ValidateQB2011OlderVersion(string companyfile)
        {
            isFileOlderThanQB2011 = isDataBaseOlderThan2010(m_logDelegate, companyfile) == 1;
        }
    };

}
