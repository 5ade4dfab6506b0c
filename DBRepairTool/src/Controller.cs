/*
 * Links the forms of a company-file repair tool to a repair core and a network core. User actions
 * come in through NotifyUserAction, FileSelected and HostSelected. Diagnosis, repair and recovery
 * run one step at a time on one BackgroundWorker, and network checks run on another. Results go
 * back only as events such as ScreenChangeEvent, StatusMessageChangeEvent and TrackDataEvent. Each
 * step stores its kind in m_backgroundAction or m_networkAction before starting, and the
 * completion handlers read that field to choose the next step. Shared flags such as
 * m_issueDetected, m_issueRepaired and m_loginSuccess carry outcomes between steps and pick the
 * final screen.
 */
namespace DBRepairTool
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Principal;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Utilities;
    
    /// <summary>
    /// Controller is the main part of the QuickBooks Database Repair Tool. It forms
    /// the link between a repair core that does all the diagnosis and repair work and
    /// the user interface of the tool.
    /// </summary>
    internal class Controller
    {
        /// <summary>
        /// Opened through Util.OpenURL by DoOpenSupportSite when the user asks for support.
        /// </summary>
        private const string SUPPORT_URL = "http://support.vendor.example/Support/ContactUsPhoneList.aspx";

        /// <summary>
        /// Shown through UpdateProgress when the file cannot be opened automatically but some
        /// installation exists, and after an ADR copy has been promoted, leaving the user to open
        /// the file by hand.
        /// </summary>
        private const string OPEN_QUICKBOOKS_MANUALLY = "Please try opening your company file in QuickBooks";

        /// <summary>
        /// Caps the diagnose and repair loop in the DIAGNOSE completion case. The post-increment
        /// test lets m_repairCounter values 0, 1 and 2 through, so at most three DoRepair calls run
        /// before a diagnosis that still fails ends the run.
        /// </summary>
        private const int MAX_REPAIR_RETRIES = 3;

        private const string DataSyncInfoLink = "http://support.vendor.example/Support/Articles/HOW12651";

        /// <summary>
        /// Written into m_extraNetworkDiagnoseMsg by the constructor when no installed product is
        /// found. That check runs after the administrator check, so this text replaces
        /// NW_NOT_ADMIN_USER when both conditions hold.
        /// </summary>
        private const string NW_QB_NOT_INSTALLED = "Sorry, network diagnosis has not run. You must have QuickBooks installed to use this feature.";

        private const string NW_NOT_ADMIN_USER = "Sorry, network diagnosis has not run. You must log in as an administrator on this computer to use this feature";

        /// <summary>
        /// Appended on a new line after the localized FILE_IN_USE text in DoUploadFile when
        /// CanUploadOrResumeFile refuses to start an upload.
        /// </summary>
        private const string FILE_INUSE_ERRMSG = "or \n The company file choosen is over network path and is readonly ";

        /// <summary>
        /// Format pattern for a database service name. QBServersCheck fills {0} with each key of
        /// the server list, so a key of 22 gives the pattern's fixed prefix followed by 22.
        /// </summary>
        public const string DB_SERVICE_NAME = "QuickBooksDB{0}";

        /// <summary>
        /// Counts repairs started from the DIAGNOSE completion case, which is the only place that
        /// increments it. The MAX_REPAIR_RETRIES cap therefore spans every diagnosis run by this
        /// controller, not just one file.
        /// </summary>
        private int m_repairCounter;

        /// <summary>
        /// Chooses how UpdateProgress reports on the two FixFailedWithADR screens: true sends
        /// UpdateState.Recovery and false sends UpdateState.ADRFound. DoOpenQuickBooksInstance and
        /// DoADRInvocation raise it while they post their result messages.
        /// </summary>
        private bool ShowMsgBox;

        /// <summary>
        /// Supplies localized texts by key, such as FILE_IN_USE, NO_INTERNET, SERVER_DOWN and the
        /// SLOW_INTERNET lines. It is created in the constructor, before any upload path can ask
        /// for a string.
        /// </summary>
        private Utilities.Strings m_strings;
       
        /// <summary>
        /// Last value returned by ValidateUserIdPwd in the LOGIN step. The completion handler acts
        /// on -103, 1 and 0.
        /// </summary>
        private int m_validateLoginResult;
        
        /// <summary>
        /// Last value returned by RepairLogin. Besides steering the REPAIRLOGIN case, it is only
        /// echoed into the log lines of later recovery steps.
        /// </summary>
        private int m_repairLoginErrorCode;
        
        /// <summary>
        /// Keeps track of whether any issue has been detected. Unless there is an issue
        /// with the quickbooks company file we don't need to process other requests.
        /// </summary>
        private bool m_issueDetected;

        /// <summary>
        /// Keeps track of whether any issue has been repaired. If not then wen
        /// need to RepairLoginError procedure and check if user name and password
        /// are valid
        /// </summary>
        private bool m_issueRepaired;

        /// <summary>
        /// Keeps track of whether we are able to login or not. This needs to change
        /// before we can actually open quickbooks company to check if issue has been 
        /// resolved or not.
        /// </summary>
        private bool m_loginSuccess;


        /// <summary>
        /// Keeps track of whether we have backed up the company file or not
        /// </summary>
        private bool m_backupDone;

        /// <summary>
        /// Tracks the User Name and Password.
        /// </summary>
        private Utilities.LoginInfo m_loginInfo;

        /// <summary>
        /// Forces fixing of MAX entity id. In some cases because of other repair applied before it, layout agreement may not be resolved correctly.
        /// </summary>
        private bool m_forceFix6130;

        /// <summary>
        /// Force Turning ON of Data Sync/DTD
        /// </summary>
        private bool m_forceDataSyncFix;

        /// <summary>
        /// Used for storing the state of the CheckBox. If selected, will only do NDT for remote computer.
        /// </summary>
        public bool m_remoteHostNDT;

        /// <summary>
        /// Set through UserAction.LocalHostNDT. When true, FileSelected starts neither login nor
        /// the file version thread, DoDiagnoseNetworkConnectivity shows the local checking text,
        /// and the network worker does not turn on the wait cursor.
        /// </summary>
        public bool m_localHostNDT;
        
        /// <summary>
        /// used to determine if user opted for file diagnostics only
        /// </summary>
        public bool m_fileDiagOnly;

        // Added manualUR Flag for manual UR
        private bool m_manualUR;

        /// <summary>
        /// The initial back ground work is carried out by m_primaryBackgroundWorker
        /// It runs on a separate thread than the UI thread and calls
        /// m_primaryBackgroundWorker_DoWork method to do background work, 
        /// whenever its RunWorkerAsync method is called.
        /// </summary>
        private BackgroundWorker m_primaryBackgroundWorker;

        /// <summary>
        /// The BackgroundAction variable records, what action is to be performed
        /// by m_primaryBackgroundWorker during its RunWorkerAsync method
        /// </summary>
        private BackgroundAction m_backgroundAction;

        // publicized to view in at the advanced tab
        public DBRepairCore.DBRepairCore m_DBCore;

        // networking core
        public NetworkRepairCore.NetworkRepair m_NWCore;
        
        // this is the second background thread that does job for network diagnosis and repair
        // it is different from the  m_primaryBackgroundWorker, that does the job for repairing
        // quickbooks company file and keeping users informed about its progress.
        private BackgroundWorker m_networkBackgroundThread;

        // this is needed as the network fix runs on a different thread.
        private NetworkAction m_networkAction;
                        
        /// <summary>
        /// Upload phase kept by UpdateUploadProgress. DoCancel reads it to decide whether Cancel
        /// stops a running transfer and parks it on the ResumeUpload screen.
        /// </summary>
        public UploadState m_currentUploadState;

        /// <summary>
        /// Transfer object for the current upload. DoFileUpload replaces it on each upload;
        /// SaveUploadData, DoMetaDataUpload and the completion handler read its offset, session ID
        /// and speed afterwards.
        /// </summary>
        private FDTFileUpload.FileTransferUpload m_ftu;

        /// <summary>
        /// Resume data written to the UPLOAD_LOG file. A positive FileOffset makes DoUploadFile
        /// skip the customer screen and makes DoFileUpload continue the saved session instead of
        /// starting a new one.
        /// </summary>
        private FDTFileUpload.UploadDataState m_uploadInfo;

        /// <summary>
        /// Customer details taken from the CustomerInformation screen, or restored from
        /// m_uploadInfo when an upload resumes. The metadata record and the case ID message read
        /// its names, phone and e-mail.
        /// </summary>
        private Utilities.CustomerData m_custData;

        /// <summary>
        /// Filled by GetFileMetaData just before DoMetaDataUpload builds the record that is sent
        /// after a finished upload.
        /// </summary>
        private Utilities.FileMetaData m_fileMetaData;

        /// <summary>
        /// ADR copy handler for the selected file. FileSelected clears it, and DoADRCheck creates
        /// it on first use, so each newly chosen file gets its own instance.
        /// </summary>
        private Utilities.AutoDataRecovery m_adr;

        /// <summary>
        /// Created on first use by DoRegistrationCheck and then reused for later validations.
        /// </summary>
        private FDTFileUpload.QBRegInfo m_qbRegInfo;

        /// <summary>
        /// Outcome of the license check. It starts as a default-constructed value and is replaced
        /// as a whole by DoRegistrationCheck on the license thread. Its IsValid flag picks the
        /// upload variants of the failure screens and decides whether DoClose sends tracking data.
        /// </summary>
        private FDTFileUpload.QBRegInfo.ValidationResult m_registrationValidation;
        /// <summary>
        /// Static, and recreated by each constructor call. It is used only there, to send the
        /// launch record asynchronously; a failure is logged and does not stop setup.
        /// </summary>
        private static DBRepairTool.FDTUploadDataToQuickbase.FDTUploadDataToQuickbase fdtUploadData;

        /// <summary>
        /// Collects results, counts and network data over a run. It is sent by CheckDataUpload,
        /// either on close or straight after a successful hard recovery.
        /// </summary>
        public Utilities.CleanSheetTracker m_tracker;

        /// <summary>
        /// Whether fix attemted/Tracked or not
        /// </summary>
        private bool m_trackData;


        /// <summary>
        /// tells, on which we are operating 
        /// </summary>
        public Utilities.QBProducts m_qbProducts;

        /// <summary>
        /// if user chooses to run FDT only, not NDT, then in the login screen/file select screen, upon clicking, the Skip QB Opening screen, we should not run NDT at all.
        /// </summary>
        public bool m_RunFDTOnly;

        /// <summary>
        /// if user want to see the result of Network check but doesnt want to fix it then to give 
        /// option to show the results
        /// </summary>
        public bool m_bNDTResultOnly;

        /// <summary>
        /// Signature that matches UpdateUploadProgress; m_DelegateUpdateStatus wraps that method
        /// with it.
        /// </summary>
        public delegate void UpdateStatus(string s, int i);
        /// <summary>
        /// Signature of CheckDataUpload, so that DoClose can run it through BeginInvoke and finish
        /// it in CallbackFunct.
        /// </summary>
        public delegate void UpdateTrackingDelegate();
        public UpdateStatus m_DelegateUpdateStatus;

        /// <summary>
        /// Wraps UpdateProgressToLog and is handed to the repair core. Core status text is
        /// therefore always logged, but reaches the UI only while the DiagnoseRepair screen is
        /// current.
        /// </summary>
        public DBRepairCore.DBRepairCore.StatusUpdater m_statusUpdateDelegate;

        /// <summary>
        /// Set by the constructor when network diagnosis cannot run for lack of rights or of an
        /// installation.
        /// </summary>
        private string m_extraNetworkDiagnoseMsg = string.Empty;
        private string m_CFDirPath = string.Empty;
        /// <summary>
        /// Version, release and flavour strings filled by GetFileData after a successful login,
        /// then copied into the upload metadata. They stay empty when GetFileData never ran.
        /// </summary>
        private string m_fversion = string.Empty;
        private string m_rnumber = string.Empty;
        private string m_qbFlavour = string.Empty;

        /// <summary>
        /// These paths are filled in by the constructor from the startup and assembly folders.
        /// Being static, they hold whatever the most recently built controller set.
        /// </summary>
        private static string CONFIG_INI_FILE = string.Empty;
        private static string INI_FILE = string.Empty;
        private static string INI_LOG = string.Empty;
        private static string INI_FILE_NAME = string.Empty;
        private static string UPLOAD_LOG = string.Empty;
        private static string INI_TEMP = string.Empty;

        /// <summary>
        /// Pieces of the message shown after an upload. GetCaseIDMessage puts the case ID between
        /// the first and second piece and the customer e-mail between the second and third.
        /// </summary>
        private static string AFTER_UPLOAD_SUCCESS1 = "Thank you! We've received your company file.\n Please note your Case ID: ";
        private static string AFTER_UPLOAD_SUCCESS2 = " We've sent an email to ";
        private static string AFTER_UPLOAD_SUCCESS3 = " with details about what to do next. An agent will contact you shortly.";
        /// <summary>
        /// Progress texts sent through UpdateProgress as each background step starts. Like all
        /// UpdateProgress output, they appear only when the current screen routes messages.
        /// </summary>
        private static string BACK_UP = "Copying company file for analysis...";
        private static string REPAIR_LOGIN = "Repairing company file login...";
        private static string LOGIN = "Trying to log in to the company file...";
        private static string DIAGNOSE = "Diagnosing company file...";
        private static string REPAIR = "Repairing company file...";
        private static string DIAGNOSE_AFTER_REPAIR = "Diagnosing company file after repair...";
        private static string CHECKING_NETWORK = "Checking connectivity set up of computer hosting QuickBooks...";
        private static string CHECKING_NETWORK_LOCAL = "Checking connectivity set up for hosting QuickBooks...";
        /// <summary>
        /// Shown by FileSelected when the extension is not in m_supportedFileTypes.
        /// </summary>
        private static string FILE_SELECT_ERROR = "Please choose a valid QuickBooks file (with the extension .QBW or .QBA).";
        /// <summary>
        /// Shown by FileSelected when GetQualifiedFileName returns false.
        /// </summary>
        private static string FILE_SELECT_NOFILE_ERROR = "Sorry, we can't find the file you've chosen. Please check if the file exists.";
        private static string RESUME_UPLOAD = "Click Resume to continue uploading your file.";
        /// <summary>
        /// Start of the no-installation message. DoOpenQuickBooksInstance and ShowNoQBMessage add
        /// an optional edition, a version label and one of the two endings below.
        /// </summary>
        private static string NO_MATCHING_QB = "Sorry, we could not find an installation of ";
        private static string NO_MATCHING_QB2 = " on your computer, to open the copy with.\n\n Note: You can try to open your QuickBooks company file manually.";
        private static string NO_MATCHING_QB3 = " on your computer, to open the new company file with.\n\n Note: You can try to open your QuickBooks company file manually.";
        /// <summary>
        /// Shown when an instance is already running, both from DoOpenQuickBooksInstance and from
        /// the ADR invocation.
        /// </summary>
        private static string QB_RUNNING_ALREADY = "Sorry, we can't open your QuickBooks file copy as another instance of QuickBooks is already running. Please close QuickBooks and try again.";
        /// <summary>
        /// Generic failure text for the launch and ADR recovery paths when no more specific status
        /// applies.
        /// </summary>
        private static string ADR_INVOCATION_ERROR = "Sorry, we've run into a problem recovering your QuickBooks file copy. Please try again later.";
        /// <summary>
        /// Set by the constructor to a file in the assembly folder and given to the network core,
        /// including a core recreated by DoDiagnoseNetworkConnectivity.
        /// </summary>
        private static string NETWORKDIAG_INIFILE = string.Empty;

        public static bool bTrackingUpdated = false;

        /// <summary>
        /// caseId, if case was succesfully created and new Case ID was generated.
        /// </summary>
        private string m_caseId = "";

        /// <summary>
        /// Extensions accepted by FileSelected, compared case-insensitively against the end of the
        /// chosen path.
        /// </summary>
        private string[] m_supportedFileTypes = { ".qbw", ".qba" };

        //diagnose/repair result needs to be captured by the controller as if its a
        //login issue, the control has to go to repair login method.
        private string m_diagnoseOrRepairResult = "NotSet";

        //to support only file diagnostics screen, by default LocalHostNDT is false, and RemoteHostNDT is false.
        public bool m_bOptionFileAndNetwork = true;
        /// <summary>
        /// Set by the network worker from QBServersCheck. It is true when no listed server was
        /// found stopped, or when every stopped server restarted in repair mode.
        /// </summary>
        private bool bAllServersRunning = false;

        /// <summary>
        /// Result code for manual UR runs. CheckDataUpload reports it in place of the normal
        /// tracking result when m_manualUR is set.
        /// </summary>
        private string qbFDTErrorCode = "";
        public string FDTErrorCode
        {
            get
            {
                return qbFDTErrorCode;
            }
            set
            {
                qbFDTErrorCode = value;
            }
        }
        /// <summary>
        /// This thread is used to validate the license from License Process for Valid Subscription.
        /// </summary>
        private Thread m_licenseValidateThread = null;

        /// <summary>
        /// This thread validates the version of the selected company file.
        /// </summary>
        private Thread m_FileVersionValidateThread;

        /// <summary>
        /// Passed to the repair core by the DIAGNOSE_REPAIR step and read on both the UI and worker
        /// threads; volatile makes each read see the latest write. When true,
        /// DoDiagnoseRepairCompleted skips the network result query and a repaired file leads to
        /// QBFDUpgradeResultScreen.
        /// </summary>
        public volatile bool autoUpgradeFlag;
        
        /// <summary>
        /// Accessor for the current screen.
        /// </summary>
        public Screen CurrentScreen
        {
            // Read by UpdateProgress, UpdateProgressToLog and DoCancel to route messages and
            // navigation. GoToScreen does not set it, so it holds whatever the UI last assigned.
            get;
            set;
        }

        public Screen PreviousScreen
        {
            // Return target that DoCancel uses from the network and Advanced screens. It is only
            // assigned from outside this class.
            get;
            set;
        }

        /// <summary>
        /// Current file's full path
        /// </summary>
        public string CompanyFileFullPath
        {
            // Path that every step works on. GetQualifiedFileName may rewrite it to a UNC path or
            // a corrected extension, and a successful DIAGNOSE_REPAIR may point it at the
            // recovered file.
            get;
            set;
        }


        /// <summary>
        /// ORIGINAL company file's full path
        /// </summary>
        public string orgCompanyFileFullPath
        {
            // When set, DoClose saves this path as the last checked file instead of
            // CompanyFileFullPath, which may by then name a recovered copy.
            get;
            set;
        }

        /// <summary>
        /// Last checked company file in the quickbooks db tool
        /// Between multiple usages the same file name can be used. 
        /// The file paths will be passed but the quickbooks 
        /// server after diagnose and repair can change the file name extension, 
        /// then the path to the file must be changed. This variable backs up the file 
        /// name before repairs were performed.
        /// </summary>
        public string LastCheckedCompanyFile
        {
            // Loaded from INI_FILE in the constructor and passed back to Util.SaveState in
            // DoClose.
            get;
            set;
        }

        /// <summary>
        /// File is on remote machine then hostname
        /// will be different.
        /// </summary>
        public string HostName
        {
            // Target host for network diagnosis. HostSelected sets it, and
            // DoDiagnoseNetworkConnectivity copies it into the network core for local or remote
            // host checks.
            get;
            set;
        }

        public bool NeedAdminProcess
        {
            // Set by the constructor from IsElevatedAdminPrivilegeReq for users who are not
            // administrators or lack the privilege. For non-administrators it also turns RunNDT
            // off when elevation is required.
            get;
            set;
        }

        //This variable is used to store diagnose result missing mount/missing row info
        //and display it.
        public string DiagResMissingNames
        {
            // Filled by ShowMissingNameListFixScreens with the problem text and solution text,
            // joined by a space, for the rebuild screens.
            get;
            set;
        }

        // adding variable for querying os version.
        public bool IsOSVistaORHigherVer
        {
            // Set once, in the constructor, from the network core.
            get;
            set;
        }

        /// <summary>
        /// to check our latest network diagnosis result
        /// </summary>
        public NetworkRepairCore.NetworkConnectivityStatus NetworkCheckStatus
        {
            // Null until the constructor finds a rights or installation problem, or until a
            // network check or repair completes. The network completion handler then replaces it
            // with the worker's result object.
            get;
            set;
        }

        /// <summary>
        /// to check if we should show Network check result status
        /// </summary>
        public bool ShowNDTResult { get; set; }

        /// <summary>
        /// Delegate used to run the tracking data upload asynchronously while closing.
        /// </summary>
        public static Controller.UpdateTrackingDelegate delegate4Tracking;

        #region Custom Events

        /// <summary>
        /// Screen change event handler members.
        /// Clients register delegates with this handler to get notification
        /// on the current screen being changed.
        /// </summary>
        public event ScreenChangeEventHandler ScreenChangeEvent;
        /// <summary>
        /// Raised by OnStatusMessageChange for every UpdateUIMessage call, carrying the
        /// UpdateState, the message and, for uploads, the extra text and the percentage.
        /// </summary>
        public event StatusMessageChangeEventHandler StatusMessageChangeEvent;
        /// <summary>
        /// Raised after the application has been started with the company file, or when the user is
        /// told to open the file manually.
        /// </summary>
        public event CloseApplicationEventHandler CloseAppEvent;
        public event BringApplicationToFrontEventHandler BringAppFrontEvent;
        public event NetworkDiagnosisMsgChangeEventhandler NWDiagMsgChangeEvent;
        /// <summary>
        /// Raised wherever a file or network flow ends: after file diagnosis, after a network check
        /// or repair, and after the folder sharing steps.
        /// </summary>
        public event UpdateTrackingHandler TrackDataEvent;
        /// <summary>
        /// Raised by DoClose before the asynchronous tracking upload starts.
        /// </summary>
        public event CloseBtnGrayOutEventHandler CloseBtnGrayOutEvent;

        #endregion //Custom Events

        /// <summary>
        /// Builds paths, helper objects and both background workers, then decides up front whether
        /// network diagnosis may run. The whole body is wrapped, so a failure is logged rather than
        /// thrown to the form that creates the controller.
        /// </summary>
        public Controller()
        {
            try
            {
                               
                //error/crash handling
                try
                {
                    // The launch record is sent asynchronously inside its own try, so a failure
                    // there does not stop the rest of setup.
                    fdtUploadData = new FDTUploadDataToQuickbase.FDTUploadDataToQuickbase();
                    fdtUploadData.LogToolLaunchAndFeedbackToQuickbaseAsync("ToolLaunched", Assembly.GetExecutingAssembly().GetName().Version.ToString(),"LaunchCount");
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("FDTUploadData: " + e);
                }

                NetworkCheckStatus = null;
                NeedAdminProcess = false;
                // RunNDT starts as true so that the administrator and installation checks below
                // can switch it off.
                RunNDT = true;
                m_fileDiagOnly = false;
                //set up the lONG path file names
                HostName = string.Empty;
                // INI_FILE holds the last checked file beside the executable. UPLOAD_LOG goes
                // under the APPDATA folder of the current user.
                INI_FILE = Application.StartupPath + "\\QBDBDiagnostics.ini";
                INI_LOG = Application.StartupPath + "\\QBHistory.ini";
                UPLOAD_LOG = Environment.GetEnvironmentVariable("APPDATA") + "\\FDTUpload.log";
                // The assembly folder is used for the tool and network INI names, while the other
                // files use Application.StartupPath.
                string currentLoc = Assembly.GetExecutingAssembly().Location;
                System.IO.FileInfo fi = new System.IO.FileInfo(currentLoc);
                string folder = fi.Directory.FullName;
                INI_FILE_NAME = folder + "\\QBDBDiagnosticTool.ini";
                INI_TEMP = Application.StartupPath + "\\Temp.txt";
                //config location
                CONFIG_INI_FILE = Application.StartupPath + "\\Config.ini";
                NETWORKDIAG_INIFILE = folder + "\\QBConnTool.ini";
                // if files do not exist, just create and leave
                
                if (!System.IO.File.Exists(INI_FILE))
                {
                    // Creating empty files when they are missing lets Util.GetLastCF and later
                    // history writes assume that both files exist.
                    StreamWriter swriter = new StreamWriter(INI_FILE);
                    swriter.Close();
                }

                if (!System.IO.File.Exists(INI_LOG))
                {
                    StreamWriter swriter = new StreamWriter(INI_LOG);
                    swriter.Close();
                }
                
                m_uploadInfo = new FDTFileUpload.UploadDataState();
                m_uploadInfo.LogFile = UPLOAD_LOG;
                m_fileMetaData = new Utilities.FileMetaData();
                // Both progress delegates are created before any worker or upload can start, so
                // the core and the uploader always have a target to report to.
                m_statusUpdateDelegate = new DBRepairCore.DBRepairCore.StatusUpdater(this.UpdateProgressToLog);
                m_DelegateUpdateStatus = new UpdateStatus(UpdateUploadProgress);
                m_qbProducts = new Utilities.QBProducts();
                Logger.WriteToFileInfo("No. of QuickBooks products installed on system = " + m_qbProducts.NumberOfQBVersions);
                m_NWCore = new NetworkRepairCore.NetworkRepair();
                m_NWCore.iniFile = NETWORKDIAG_INIFILE;
                IsOSVistaORHigherVer = m_NWCore.IsOSVistaHigher();
                // A non-administrator keeps network diagnosis only when
                // IsElevatedAdminPrivilegeReq reports that no elevation is needed. An
                // administrator without the privilege only gets NeedAdminProcess updated, and
                // RunNDT stays on.
                if (!m_NWCore.IsAdminUser())
                {
                    m_extraNetworkDiagnoseMsg = NW_NOT_ADMIN_USER;
                    NetworkCheckStatus = new NetworkRepairCore.NetworkConnectivityStatus();
                    NetworkCheckStatus.IsAdminUser = false;
                    Logger.WriteToFileInfo(NW_NOT_ADMIN_USER);
                    NeedAdminProcess = m_NWCore.IsElevatedAdminPrivilegeReq();
                    RunNDT = !NeedAdminProcess;
                }
                else if (!m_NWCore.IsAdminPvgUser())
                {
                    Logger.WriteToLog("The User is an admin user now check if he has system privileges.");
                    NetworkCheckStatus = new NetworkRepairCore.NetworkConnectivityStatus();
                    NetworkCheckStatus.IsAdminUser = true;
                    NeedAdminProcess = m_NWCore.IsElevatedAdminPrivilegeReq();
                }
                Logger.WriteToLog("Is Admin Previliage required? " + NeedAdminProcess);

                // With no installed product, network diagnosis is turned off regardless of the
                // admin checks. NetworkCheckStatus is replaced by a new object whose IsQBInstalled
                // reads false.
                if (m_qbProducts.NumberOfQBVersions == 0)
                {
                    m_extraNetworkDiagnoseMsg = NW_QB_NOT_INSTALLED;
                    NetworkCheckStatus = new NetworkRepairCore.NetworkConnectivityStatus();
                    NetworkCheckStatus.IsQBInstalled = false;
                    RunNDT = false;
                    Logger.WriteToLog("No QB Instances found, Network Fixes are disabled");
                    Logger.WriteToFileInfo(NW_QB_NOT_INSTALLED);
                }
                
                // Now create the background thread
                m_primaryBackgroundWorker = new BackgroundWorker();
                // The handlers are wired once here, and every later background step reuses this
                // worker.
                InitBackgroundWorker();

                //for NDT
                m_networkBackgroundThread = new BackgroundWorker();
                InitNetworkBackgroundThread();
                m_tracker = new Utilities.CleanSheetTracker();
                m_registrationValidation = new FDTFileUpload.QBRegInfo.ValidationResult();
                m_strings = new Utilities.Strings();
                // The screen starts at Screen.None until the UI assigns one.
                CurrentScreen = Screen.None;

                try
                {
                    // Reading the last file and creating the repair core sit in their own try. A
                    // failure here is logged, and the license check below still starts.
                    LastCheckedCompanyFile = Utilities.Util.GetLastCF(INI_FILE);

                    m_DBCore = new DBRepairCore.DBRepairCore();
                    m_tracker.ToolVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    Logger.WriteToLog("**Tool version " + m_tracker.ToolVersion.ToString());
                    // QFDMode starts at 3, the value UserAction.RunNDT also sets. Other user
                    // actions change it to 0, 1 or 2.
                    m_tracker.QFDMode = 3;
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("Exception in Controller(), " + e);
                    //this will also have caused a crash, so that would be reported.
                    Logger.WriteToLog("Aborting loading of QuickBooks Company File Diagnostics Tool!");
                }
                // The license check runs on its own thread so that construction does not wait for
                // it. Until the thread finishes, m_registrationValidation keeps its default value.
                DoLicenseValidation();

            }
            catch (Exception e)
            {
                Logger.WriteToLog("Exception while creating Main Form" + e + e.StackTrace);
            }
        }

        #region Background Work

        /// <summary>
        /// Wires the handlers once. The completion handler is what chains one background action to
        /// the next.
        /// </summary>
        private void InitBackgroundWorker()
        {
            m_primaryBackgroundWorker.DoWork += new DoWorkEventHandler(m_primaryBackgroundWorker_DoWork);
            m_primaryBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_primaryBackgroundWorker_RunWorkerCompleted);
            m_primaryBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(m_primaryBackgroundWorker_ProgressChanged);
        }

        /// <summary>
        /// Runs on a pool thread and performs the single step named by m_backgroundAction. Each
        /// branch leaves its outcome in e.Result for the completion handler, which casts it to the
        /// type its case expects: ulong for DIAGNOSE_REPAIR, string for DIAGNOSE and REPAIR, and
        /// int for the others.
        /// </summary>
        private void m_primaryBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (m_backgroundAction == BackgroundAction.DIAGNOSE_REPAIR)
                {
                    try
                    {
                        // Stopping the database services is best effort. Any exception is
                        // swallowed so that the diagnosis still runs.
                        NetworkRepairCore.QBConnectivity qbConnectivity = new NetworkRepairCore.QBConnectivity();
                        qbConnectivity.StopQBDBServices();
                    }
                    catch (Exception)
                    {
                    }
                    string backupFile = "";
                    string backupTlgFile = "";
                    try
                    {
                        // The backup is made before the combined diagnose and repair, and its file
                        // and log names are handed to the core.
                        Util.CreateCompanyFileBackup(CompanyFileFullPath, out backupFile, out backupTlgFile);
                        m_DBCore.bCompanyFileName = backupFile;
                        m_DBCore.bTlgFileName = backupTlgFile;
                        e.Result = m_DBCore.Diagnose_RepairFileIssues(CompanyFileFullPath, m_loginInfo.UserName, m_loginInfo.Password, m_forceFix6130, m_manualUR, autoUpgradeFlag);
                    }
                    catch (Exception ex)
                    {
                        // 1024 marks an exception in this step. The completion handler treats it
                        // as an issue that was detected but not repaired.
                        e.Result = 1024UL;
                        Logger.WriteToLog("Exception : " + ex.ToString() + ex.StackTrace);
                    }
                }
                else if (m_backgroundAction == BackgroundAction.BACKUP)
                {
                    string backupFile = "";
                    string backupTlgFile = "";
                    Util.CreateCompanyFileBackup(CompanyFileFullPath, out backupFile, out backupTlgFile);
                }
                else if (m_backgroundAction == BackgroundAction.LOGIN)
                {
                    try
                    {
                        NetworkRepairCore.QBConnectivity qbConnectivity = new NetworkRepairCore.QBConnectivity();
                        qbConnectivity.StopQBDBServices();
                    }
                    catch (Exception)
                    {
                    }
                    // The transaction log is backed up before the credentials are checked against
                    // the file.
                    m_DBCore.BackupTlgFile(CompanyFileFullPath);
                    e.Result = m_DBCore.ValidateUserIdPwd(m_statusUpdateDelegate, CompanyFileFullPath, m_loginInfo.UserName, m_loginInfo.Password);
                }
                else if (m_backgroundAction == BackgroundAction.DIAGNOSE)
                {
                    e.Result = m_DBCore.DiagnoseFileProblem(CompanyFileFullPath);
                }
                else if (m_backgroundAction == BackgroundAction.REPAIRLOGIN)
                {
                    string backupFile = "";
                    string backupTlgFile = "";
                    // The file is backed up before RepairLogin changes it.
                    Util.CreateCompanyFileBackup(CompanyFileFullPath, out backupFile, out backupTlgFile);
                    e.Result = m_DBCore.RepairLogin();
                }
                else if (m_backgroundAction == BackgroundAction.RUN_DB_IN_FMODE)
                {
                    Logger.WriteToLog("Trying -f mode...");
                    // The file's .TLG companion is removed before the -f mode run; for
                    // C:\Data\Co.qbw that is C:\Data\Co.qbw.TLG. DeleteFile also succeeds when
                    // that file is absent.
                    DeleteFile(CompanyFileFullPath + ".TLG");
                    e.Result = m_DBCore.RunDbInFMode(CompanyFileFullPath);
                }
                else if (m_backgroundAction == BackgroundAction.REPAIR)
                {
                    e.Result = m_DBCore.RepairCompanyFile(m_forceFix6130);
                }
                else if (m_backgroundAction == BackgroundAction.VALIDATE_PROCEDURE_LOGIN_ERROR)
                {
                    e.Result = m_DBCore.RepairLoginError(CompanyFileFullPath, m_statusUpdateDelegate, m_loginInfo.UserName, m_loginInfo.Password);
                }
                else if (m_backgroundAction == BackgroundAction.RUN_HARD_RECOVER_METHOD)
                {
                    try
                    {
                        // A hard recovery that throws is reported as 0, the same value as an
                        // unsuccessful one, so the completion handler takes its failure branch.
                        e.Result = RunDbRecoveryMergeSilently();
                    }
                    catch (Exception)
                    {
                        e.Result = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Other exceptions are only logged. e.Result then stays null, the cast in the
                // completion handler throws, and its catch ends the run as unrepaired.
                Logger.WriteToLog("Exception : " + ex.ToString() + ex.StackTrace);
            }
        }

        /// <summary>
        /// Forwards the text passed to ReportProgress to the DiagnoseRepair status area.
        /// </summary>
        private void m_primaryBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string message = e.UserState as string;
            UpdateUIMessage(UpdateState.DiagnoseRepair, message);
        }

        /// <summary>
        /// Runs after each background step and chooses the next one. BackgroundWorker clears its
        /// busy state before raising this event, so calling RunWorkerAsync again from here is
        /// allowed. Any exception ends the run as unrepaired through DoDiagnoseRepairCompleted.
        /// </summary>
        private void m_primaryBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                switch (m_backgroundAction)
                {
                    case BackgroundAction.DIAGNOSE_REPAIR:
                        {
                            // Result codes of the combined step: 1024 is the exception marker set
                            // in DoWork, 0 means no issues, and 4096 a failed auto upgrade. Any
                            // other value is read as bit flags below.
                            ulong result = (ulong)e.Result;
                            if (result == 1024UL)
                            {
                                Logger.WriteToFileInfo("exception occurs during file diagnoses...");
                                m_issueRepaired = false;
                                m_issueDetected = true;
                                DoDiagnoseRepairCompleted();
                            }
                            else if (result == 0UL)
                            {
                                Logger.WriteToFileInfo("no issues found...");
                                m_issueRepaired = false;
                                m_issueDetected = false;
                                m_tracker.Result = "Noissues";
                                DoDiagnoseRepairCompleted();
                            }
                            else if (result == 4096UL)
                            {
                                Logger.WriteToFileInfo("***Error auto upgrade failed...");
                                m_issueRepaired = false;
                                m_issueDetected = true;
                                DoDiagnoseRepairCompleted();
                            }
                            else
                            {
                                // Problems found are the fixed count plus the non-fixed count, and
                                // every problem found counts as attempted. For example, 3 fixed
                                // and 1 not fixed give ProblemFound 4, ProblemFixed 3 and
                                // FixAttempted 4.
                                m_tracker.ProblemFound = m_DBCore.GetNumIssueFixedCount() + m_DBCore.GetNumNonFixedCount();
                                m_tracker.ProblemFixed = m_DBCore.GetNumIssueFixedCount();
                                m_tracker.FixAttempted = m_tracker.ProblemFound;
                                m_tracker.Result = m_DBCore.GetResultForTracking();
                                if (m_tracker.ProblemFound > 0)
                                {
                                    m_issueDetected = true;
                                }
                                Logger.WriteToFileInfo("DIAGNOSE_REPAIR result" + m_tracker.Result);
                                // Bit value 2 means a login problem, unless the core reports
                                // FileRecoveredState 1. For example, a result of 6 has 6 & 2 == 2
                                // and goes to the login screen when the file was not recovered.
                                if ((result & 2UL) == 2UL && m_DBCore.FileRecoveredState != 1)
                                {
                                    Logger.WriteToFileInfo("Invalid Username and password " + m_tracker.Result);
                                    GoToScreen(Screen.LoginWithMessage);
                                }
                                else if (result == (ulong)DBRepairCore.QBFD_ERRORS.QBFD_ERROR_DB_ASSERTION || result == 2048UL
                                    || (result & (ulong)DBRepairCore.QBFD_ERRORS.QBFD_ERROR_DB_CORRUPTION) == (ulong)DBRepairCore.QBFD_ERRORS.QBFD_ERROR_DB_CORRUPTION
                                    || (result & (ulong)DBRepairCore.QBFD_ERRORS.QBFD_ERROR_CORRUPT_DB_LIVING_IN_VALID_QBW_FILE) == (ulong)DBRepairCore.QBFD_ERRORS.QBFD_ERROR_CORRUPT_DB_LIVING_IN_VALID_QBW_FILE)
                                {
                                    // Reached for the assertion code, the value 2048 or either
                                    // corruption bit. The first two are matched exactly and the
                                    // corruption flags by bit test, and all of them go to hard
                                    // recovery instead of finishing.
                                    Logger.WriteToFileInfo("****return result" + result.ToString());
                                    m_issueRepaired = false;
                                    DoRunRepairWorkerAsyncThread(BackgroundAction.RUN_HARD_RECOVER_METHOD);
                                }
                                else
                                {
                                    if (m_DBCore.FileRecoveredState == 1)
                                    {
                                        Logger.WriteToFileInfo("File recovered from file asseration successfully...");
                                    }
                                    // When the core has produced a recovered file that exists, the
                                    // later steps and the result screen work on that file.
                                    if (File.Exists(m_DBCore.Recovered_FileName))
                                    {
                                        CompanyFileFullPath = m_DBCore.Recovered_FileName;
                                    }
                                    if (m_tracker.ProblemFixed > 0)
                                    {
                                        m_issueRepaired = true;
                                    }
                                    DoDiagnoseRepairCompleted();
                                }
                            }
                            break;
                        }
                    case BackgroundAction.LOGIN:
                        // -103 means bad credentials, 1 a successful login, and 0 a file that
                        // could not be opened and is examined further below.
                        m_validateLoginResult = (int)e.Result;
                        switch (m_validateLoginResult)
                        {
                            case -103:
                                Logger.WriteToFileInfo("Invalid Username and password " + m_tracker.Result);
                                GoToScreen(Screen.LoginWithMessage);
                                break;
                            case 1:
                                m_loginSuccess = true;
                                GoToScreen(Screen.DiagnoseRepair);
                                DoRunRepairWorkerAsyncThread(BackgroundAction.DIAGNOSE_REPAIR);
                                break;
                            case 0:
                                {
                                    string startOffset = "";
                                    // The working directory is switched to the application base
                                    // folder for the health check and restored straight after it.
                                    m_DBCore.SetSystemQBDbVersion();
                                    string currentWorkingDir = Directory.GetCurrentDirectory();
                                    Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                                    m_statusUpdateDelegate("Checking file status");
                                    DBRepairCore.DBRepairCore.QBW_FILE_STATE fileState = m_DBCore.GetFileHealthStatus(CompanyFileFullPath, ref startOffset);
                                    Directory.SetCurrentDirectory(currentWorkingDir);
                                    // A structurally valid file that still fails to log in counts
                                    // as one more problem found and goes through the combined
                                    // diagnose and repair. Any other state turns network diagnosis
                                    // off and goes straight to hard recovery with a fixed tracking
                                    // result.
                                    if (fileState == DBRepairCore.DBRepairCore.QBW_FILE_STATE.VALIDE_QBW_FILE)
                                    {
                                        m_issueDetected = true;
                                        m_tracker.ProblemFound += 1;
                                        if (m_tracker.Result.Length == 0)
                                        {
                                            m_tracker.Result = m_DBCore.GetResultForTracking();
                                        }
                                        GoToScreen(Screen.DiagnoseRepair);
                                        if (m_DBCore.IsFileFixable())
                                        {
                                            Logger.WriteToFileInfo("file has Login problem " + m_tracker.Result + " and can be repaired");
                                        }
                                        DoRunRepairWorkerAsyncThread(BackgroundAction.DIAGNOSE_REPAIR);
                                    }
                                    else
                                    {
                                        // When the file is not a valid company file, network
                                        // checks are switched off and the hard recovery runs
                                        // straight away.
                                        RunNDT = false;
                                        m_issueDetected = true;
                                        m_tracker.Result = "-6150 error";
                                        DoRunRepairWorkerAsyncThread(BackgroundAction.RUN_HARD_RECOVER_METHOD);
                                        Directory.SetCurrentDirectory(currentWorkingDir);
                                    }
                                    break;
                                }
                        }
                        break;
                    case BackgroundAction.BACKUP:
                        // A finished backup leads to one of three paths: diagnose and read file
                        // data after a successful login, repair the login when the core says the
                        // file is fixable, or finish.
                        m_backupDone = (bool)e.Result;
                        if (m_backupDone)
                        {
                            if (m_loginSuccess)
                            {
                                DoDiagnose();
                                GetFileData();
                            }
                            else if (m_DBCore.IsFileFixable())
                            {
                                DoRepairLogin();
                            }
                            else
                            {
                                DoDiagnoseRepairCompleted();
                            }
                        }
                        else
                        {
                            DoDiagnoseRepairCompleted();
                        }
                        break;
                    case BackgroundAction.REPAIRLOGIN:
                        // 1 counts as one repair and diagnoses the file. 0 escalates to
                        // VALIDATE_PROCEDURE_LOGIN_ERROR, which on failure escalates to -f mode
                        // and then to hard recovery.
                        m_repairLoginErrorCode = (int)e.Result;
                        switch (m_repairLoginErrorCode)
                        {
                            case -103:
                                GoToScreen(Screen.LoginWithMessage);
                                break;
                            case 1:
                                Logger.WriteToFileInfo("login issue is fixed with the File" + m_repairLoginErrorCode.ToString() + "now file can be diagnosed for the errors ");
                                m_loginSuccess = true;
                                m_issueRepaired = true;
                                m_tracker.ProblemFixed += 1;
                                DoDiagnose();
                                break;
                            case 0:
                                DoRunRepairWorkerAsyncThread(BackgroundAction.VALIDATE_PROCEDURE_LOGIN_ERROR);
                                break;
                        }
                        break;
                    case BackgroundAction.RUN_DB_IN_FMODE:
                        Logger.WriteToFileInfo("RUN_DB_IN_FMODE....");
                        // Both 1 and -103 count as recovered and finish the run with network
                        // diagnosis back on. Anything else goes on to hard recovery, the last step
                        // in the chain.
                        if ((int)e.Result == 1 || (int)e.Result == -103)
                        {
                            Logger.WriteToFileInfo("file is recovered sucessfully" + m_repairLoginErrorCode.ToString() + "now file can be diagnosed for the errors ");
                            RunNDT = true;
                            m_loginSuccess = true;
                            m_issueRepaired = true;
                            m_tracker.ProblemFixed += 1;
                            DoDiagnoseRepairCompleted();
                        }
                        else
                        {
                            DoRunRepairWorkerAsyncThread(BackgroundAction.RUN_HARD_RECOVER_METHOD);
                        }
                        break;
                    case BackgroundAction.VALIDATE_PROCEDURE_LOGIN_ERROR:
                        {
                            Logger.WriteToLog("VALIDATE_PROCEDURE_LOGIN_ERROR...");
                            int result = (int)e.Result;
                            // The same success rule as -f mode: 1 or -103 finishes as repaired,
                            // and any other value tries the -f mode run next.
                            if (result == -103 || result == 1)
                            {
                                Logger.WriteToFileInfo("login issue is fixed with the File" + m_repairLoginErrorCode.ToString() + "now file can be diagnosed for the errors ");
                                RunNDT = true;
                                m_loginSuccess = true;
                                m_issueRepaired = true;
                                m_tracker.ProblemFixed += 1;
                                DoDiagnoseRepairCompleted();
                            }
                            else
                            {
                                DoRunRepairWorkerAsyncThread(BackgroundAction.RUN_DB_IN_FMODE);
                            }
                            break;
                        }
                    case BackgroundAction.RUN_HARD_RECOVER_METHOD:
                        {
                            Logger.WriteToLog("RUN_HARD_RECOVER_METHOD...");
                            // Only 1 counts as success, and then network diagnosis is turned back
                            // on. Otherwise it is turned off and the run ends as unrepaired.
                            int result = (int)e.Result;
                            if (result == 1)
                            {
                                Logger.WriteToFileInfo("login issue is fixed with the File" + m_repairLoginErrorCode.ToString() + "now file can be diagnosed for the errors ");
                                m_loginSuccess = true;
                                m_issueRepaired = true;
                                RunNDT = true;
                                m_tracker.ProblemFixed += 1;
                                DoDiagnoseRepairCompleted();
                            }
                            else
                            {
                                RunNDT = false;
                                Logger.WriteToFileInfo("login issue with the File tool cannot repair the file error code= " + m_repairLoginErrorCode.ToString());
                                m_issueRepaired = false;
                                DoDiagnoseRepairCompleted();
                            }
                            break;
                        }
                    case BackgroundAction.DIAGNOSE:
                        // "Failed" adds one problem found, and the tracking result is set only if
                        // still empty, so the first error text is kept. While the file is fixable
                        // and under the cap, a repair runs and comes back here through REPAIR. A
                        // file that keeps failing goes Failed, Success, Failed until
                        // m_repairCounter reaches 3.
                        m_diagnoseOrRepairResult = e.Result as string;
                        if (m_diagnoseOrRepairResult.Equals("Failed"))
                        {
                            m_issueDetected = true;
                            m_tracker.ProblemFound += 1;
                            if (m_tracker.Result.Length == 0)
                            {
                                m_tracker.Result = m_DBCore.GetResultForTracking();
                            }
                            if (m_DBCore.IsFileFixable() && m_repairCounter++ < MAX_REPAIR_RETRIES)
                            {
                                Logger.WriteToFileInfo("Repairing the file iteration=" + m_repairCounter.ToString());
                                DoRepair();
                                break;
                            }
                            DoDiagnoseRepairCompleted();
                        }
                        else
                        {
                            DoDiagnoseRepairCompleted();
                        }
                        break;
                    case BackgroundAction.REPAIR:
                        m_diagnoseOrRepairResult = e.Result as string;
                        // A successful repair adds one repair and diagnoses again. DoDiagnose then
                        // shows the after-repair text because the last action was not BACKUP.
                        if (m_diagnoseOrRepairResult.Equals("Success"))
                        {
                            m_issueRepaired = true;
                            m_tracker.ProblemFixed += 1;
                            Logger.WriteToFileInfo("file is fixed diagnosisng again after repair =" + m_repairCounter.ToString());
                            DoDiagnose();
                        }
                        else
                        {
                            m_issueRepaired = false;
                            DoDiagnoseRepairCompleted();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // A completion failure of any kind ends the run as unrepaired, so the UI always
                // gets a final screen.
                Logger.WriteToLog("Exception occurs :" + ex.StackTrace);
                Logger.WriteToLog(ex.ToString());
                m_issueRepaired = false;
                DoDiagnoseRepairCompleted();
            }
        }

        private void InitNetworkBackgroundThread()
        {
            // Only DoWork and completion are wired; this worker posts no progress.
            m_networkBackgroundThread.DoWork += new DoWorkEventHandler(m_networkBackgroundThread_DoWork);
            m_networkBackgroundThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_networkBackgroundThread_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs the network check or repair on a pool thread. The wait cursor is set only for the
        /// combined file and network flow, not for host-only checks. The check reports server
        /// status with QBServersCheck(false), while the repair calls it with true to attempt
        /// restarts. Services are stopped at the end of both.
        /// </summary>
        private void m_networkBackgroundThread_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!m_localHostNDT && !m_remoteHostNDT)
            {
                Application.UseWaitCursor = true;
            }
            if (m_networkAction == NetworkAction.TestNetworkIssues)
            {
                e.Result = m_NWCore.CheckNetworkAccessToFile();
                bAllServersRunning = !QBServersCheck(false);
                m_NWCore.StopQBServices();
            }
            else if (m_networkAction == NetworkAction.RepairNetworkIssues)
            {
                e.Result = m_NWCore.RepairNetworkAccessToFile();
                bAllServersRunning = !QBServersCheck(true);
                m_NWCore.StopQBServices();
            }
        }

        private void m_networkBackgroundThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (m_networkAction)
            {
                case NetworkAction.TestNetworkIssues:
                    // A failed check starts the network repair at once; otherwise the flow ends
                    // with TrackDataEvent. The m_bNDTResultOnly branches only write log lines.
                    NetworkCheckStatus = e.Result as NetworkRepairCore.NetworkConnectivityStatus;
                    // true records the values measured before any repair.
                    UpdateNetworkTrackingData(true);
                    if (NetworkCheckStatus.Result == NetworkRepairCore.ConnectivityStatus.Fail)
                    {
                        Logger.WriteToFileInfo("File has Network connectivity problems tring to fix them now.. ");
                        DoRepairNetworkConnectivity();
                    }
                    else
                    {
                        if (m_bNDTResultOnly)
                        {
                            Logger.WriteToLog("m_networkBackgroundThread_RunWorkerCompleted:NDTResultOnly is true");
                        }
                        else
                        {
                            Logger.WriteToLog("m_networkBackgroundThread_RunWorkerCompleted:NDTResultOnly is false");
                        }
                        TrackDataEvent();
                    }
                    break;
                case NetworkAction.RepairNetworkIssues:
                    NetworkCheckStatus = e.Result as NetworkRepairCore.NetworkConnectivityStatus;
                    // false appends the after-repair values to the ones recorded before. The
                    // firewall state is then read again from the network core.
                    UpdateNetworkTrackingData(false);
                    NetworkCheckStatus.WindowsFirewall = m_NWCore.GetWindowsFirewallInfo();
                    // Results are raised only while RunNDT is on. A local, unshared folder on a
                    // machine that is not a workstation goes to the SharingFolders screen first;
                    // that screen's actions raise TrackDataEvent later.
                    if (RunNDT)
                    {
                        if (!m_remoteHostNDT && !NetworkCheckStatus.IsCompanyFileFolderShared)
                        {
                            Logger.WriteToLog("Company file is not shared");
                            if (!m_NWCore.IsWorkStation())
                            {
                                Logger.WriteToLog("Server selected so sharing the company file folder");
                                GoToScreen(Screen.SharingFolders);
                                break;
                            }
                        }
                        if (m_bNDTResultOnly)
                        {
                            Logger.WriteToLog("m_networkBackgroundThread_RunWorkerCompleted:NDTResultOnly is true");
                        }
                        else
                        {
                            Logger.WriteToLog("m_networkBackgroundThread_RunWorkerCompleted:NDTResultOnly is false");
                        }
                        TrackDataEvent();
                    }
                    break;
            }
            // The cursor is cleared after either action, including when the wait cursor was never
            // set.
            Application.UseWaitCursor = false;
        }

        #endregion // Background Work

        #region User Actions

        /// <summary>
        /// Accessor for whether ndt is set to run or not.
        /// </summary>
        public bool RunNDT
        {
            get;
            set;
        }

        /// <summary>
        /// In case user is going for file diagnosis only then set RunNDT to false,
        /// so that when file diagnosis only is selected, NDT is not even run.
        /// </summary>
        public bool FileDiagnosis
        {
            get 
            {
                return m_fileDiagOnly;   
            }
            // Setting true also turns RunNDT off. Setting false leaves RunNDT as it was.
            set
            {
                m_fileDiagOnly = value;
                if (m_fileDiagOnly)
                {
                    this.RunNDT = false;
                }
            }
        }          

        /// <summary>
        /// Notifies the controller of an action taken by the user.
        /// </summary>
        public void NotifyUserAction(UserAction action)
        {
            // Convenience overload for actions that carry no data.
            NotifyUserAction(action, null);
        }   // NotifyAction

        /// <summary>
        /// Dispatches a UI action. obj is cast per action: bool for the option toggles, LoginInfo
        /// for login and upgrade, CustomerData for customer info, and string for OpenUpgradedFile.
        /// Exceptions from any handler are logged and not rethrown.
        /// </summary>
        public void NotifyUserAction(UserAction action, object obj)
        {
            try
            {
                switch (action)
                {
                    case UserAction.Close:
                        DoClose();
                        break;
                    case UserAction.Cancel:
                        DoCancel();
                        break;
                    case UserAction.Login:
                        DoLogin(obj);
                        break;
                    case UserAction.UploadFile:
                        DoUploadFile();
                        break;
                    case UserAction.UploadCustInfo:
                        DoGatherCustInfo(obj);
                        break;
                    case UserAction.ResumeUpload:
                        DoResumeUpload();
                        break;
                    case UserAction.UseADR:
                        DoADRInvocation();
                        break;
                    case UserAction.ForceFix6130:
                        // Only stored here. The next DIAGNOSE_REPAIR or REPAIR step passes it to
                        // the core.
                        m_forceFix6130 = (bool)obj;
                        break;
                    case UserAction.ForceFixDataSync:
                        DoDataSyncFixSetUp((bool)obj);
                        break;
                    case UserAction.AdvancedFix:
                        DoAdvancedFixSetUp();
                        break;
                    case UserAction.ViewLog:
                        DoViewLog();
                        break;
                    case UserAction.ViewReadMeFile:
                        DoViewReadMeFile();
                        break;
                    case UserAction.ViewBackupFolder:
                        DoViewBackupFolder();
                        break;
                    case UserAction.UploadLog:
                        DoUploadLog();
                        break;
                    case UserAction.SendFeedBack:
                        DoSendFeedback();
                        break;
                    case UserAction.NeedSupport:
                        DoOpenSupportSite();
                        break;
                    case UserAction.AcceptFixed:
                        DoOpenQuickBooksInstance();
                        break;
                    //NDT and FDT Network Check Operations.
                    case UserAction.RunNDT:
                        // QFDMode follows the last mode chosen: 3 here, 1 or 0 for the remote
                        // toggle, 2 for local host, and 0 after a network diagnosis starts.
                        RunNDT = (bool)obj;
                        this.m_tracker.QFDMode = 3;
                        break;
                    case UserAction.RemoteHostNDT:
                        m_remoteHostNDT = (bool)obj;
                        m_tracker.QFDMode = m_remoteHostNDT ? 1 : 0;
                        break;
                    //manual UR flag, m_RunFDTOnly set to same
                    case UserAction.ManualUR: 
                        // Manual UR also means file diagnosis only, so both flags take the same
                        // value. ValidateQBFileVersion then skips the older-version check.
                        m_RunFDTOnly = m_manualUR = (bool)obj;
                        break;
                    case UserAction.LocalHostNDT:
                        m_localHostNDT = (bool)obj;
                        m_tracker.QFDMode = 2;
                        break;
                    case UserAction.FixAdvNetworkSharingOptions:
                        DoAdvNetworkSettings();
                        break;
                    case UserAction.CheckIfFolderShared:
                        DoCheckIfFolderIsShared();
                        break;
                    case UserAction.ShareCompanyFileFolder:
                        DoShareCompanyFileFolder();
                        break;
                    case UserAction.ShowDataSycDisableLink:
                        DoShowDataSyncDisableLink();
                        break;
                    case UserAction.ShowFileDiagnosisResult:
                        if (m_bNDTResultOnly)
                        {
                            Logger.WriteToLog("NotifyUserAction:NDTResultOnly is true");
                        }
                        else
                        {
                            Logger.WriteToLog("NotifyUserAction:NDTResultOnly is false");
                        }
                        TrackDataEvent();

                        break;
                    case UserAction.DoNetworkDiagnosis:
                        DoDiagnoseNetworkConnectivity();
                        m_tracker.QFDMode = 0;
                        break;
                    case UserAction.CareAgentUsed:
                        DoStoreCareAgentInfo();
                        break;
                    case UserAction.QBUpgradeAction:
                        // The credentials are stored now so that later steps started from the
                        // upgrade screen have them.
                        m_loginInfo = obj as LoginInfo;
                        GoToScreen(Screen.QBUpgradeScreen);
                        break;
                    case UserAction.OpenUpgradedFile:
                        DoOpenQuickBooksFile(obj as string);
                        break;
                }   // switch (action)
            }   // try
            catch (Exception ex)
            {
                Logger.WriteToLog("DoUserAction: " + ex.ToString());
            }
        }

        private void DoShowDataSyncDisableLink()
        {
            Util.OpenURL(DataSyncInfoLink);
        }

        private void DoCheckIfFolderIsShared()
        {
            // A local, unshared folder on a machine that is not a workstation goes to
            // SharingFolders. A path starting with a backslash, a shared folder, a workstation or
            // a null NetworkCheckStatus ends the flow with TrackDataEvent instead.
            if (NetworkCheckStatus != null && !NetworkCheckStatus.IsCompanyFileFolderShared && !CompanyFileFullPath.StartsWith(@"\") && !m_NWCore.IsWorkStation())
            {
                if (!m_NWCore.IsWorkStation())
                {
                    GoToScreen(Screen.SharingFolders);
                }
            }
            else
            {
                if (m_bNDTResultOnly)
                {
                    Logger.WriteToLog("DoCheckIfFolderIsShared:NDTResultOnly is true");
                }
                else
                {
                    Logger.WriteToLog("DoCheckIfFolderIsShared:NDTResultOnly is false");
                }
                TrackDataEvent();
            }
            Application.UseWaitCursor = false;

        }

        /// <summary>
        /// Do avanced network settings.
        /// </summary>
        private void DoAdvNetworkSettings()
        {
            //store control panel network sharing stuff here.
            string advSharingMsg = "In order to access the company file from this folder from other computers,\n" +
            "you need to do some additional network configuration settings to share the folder over the network.\n\n" +
            "1. Turn on network discovery. \n" +
            "2. Turn on sharing so anyone with network access can read andwrite files in the public folders. \n" +
            "3. Turn off password protected sharing. \n\n" +
            "Click Yes to go ahead and open control panel network sharing window for you to do the changes.\n" +
            "Click No if you plan to do these changes later. ";
            // OK opens the control panel sharing window; any other dialog result just closes the
            // dialog.
            AdvNetworkSettingsMsg mmsg = new AdvNetworkSettingsMsg(advSharingMsg);
            DialogResult result = mmsg.ShowDialog();
            if (result == DialogResult.OK)
            {
                m_NWCore.LaunchControlPanelNetworkSharingWnd();
            }
            else
            {
                mmsg.Close();
            }
        }

        /// <summary>
        /// Try to share the company file folder
        /// </summary>
        private void DoShareCompanyFileFolder()
        {
            // The click is tracked before the try, so it counts even when sharing throws.
            this.m_tracker.FolderShareClicked = 1;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // ShareFolder codes: 0 failed, 1 shared, 2 share name in use, 3 access denied, 4
                // invalid name. Only 1 records success in tracking. Any other code shows no
                // message and leaves the shared flag unchanged.
                int nCode = m_NWCore.ShareFolder(CompanyFileFullPath);
                string sMsg = "";
                switch (nCode)
                {
                    case 0:
                        sMsg = "Folder could not be shared.";
                        NetworkCheckStatus.IsCompanyFileFolderShared = false;
                        break;
                    case 1:
                        sMsg = string.Empty;
                        NetworkCheckStatus.IsCompanyFileFolderShared = true;
                        this.m_tracker.FolderShareSuceeded = 1;
                        break;
                    case 2:
                        sMsg = "Folder with this name is already shared. Please rename the company file folder and try again.";
                        NetworkCheckStatus.IsCompanyFileFolderShared = false;
                        break;
                    case 3:
                        sMsg = "Access denied while trying to share folder.";
                        NetworkCheckStatus.IsCompanyFileFolderShared = false;
                        break;
                    case 4:
                        sMsg = "Invalid share name, please check.";
                        NetworkCheckStatus.IsCompanyFileFolderShared = false;
                        break;
                    default:
                        break;
                }
                Logger.WriteToFileInfo(sMsg);
                // An empty message, after success or an unknown code, skips the error popup. The
                // flow then always ends with TrackDataEvent.
                if (sMsg.Length > 0)
                {
                    UpdateUIMessage(UpdateState.ShowUserErrMsg, sMsg);
                }

                //show result
                if (m_bNDTResultOnly)
                {
                    Logger.WriteToLog("DoCheckIfFolderIsShared:NDTResultOnly is true");
                }
                else
                {
                    Logger.WriteToLog("DoCheckIfFolderIsShared:NDTResultOnly is false");
                }
                TrackDataEvent();
            }
            catch (Exception ex)
            {
                Logger.WriteToFileInfo("Exception while sharing the company file folder" + ex.ToString());
            }

            // The cursor is restored after the catch, so it also resets when sharing throws.
            Cursor.Current = Cursors.Default;
        }


        private void DoSendFeedback()
        {

            // Non-modal, so the controller keeps running while the dialog is open; DoUploadLog
            // opens the same dialog.
            Feedback feedbackDlg = new Feedback();
            feedbackDlg.Show();

        }

        private void DoUploadLog()
        {
            Feedback sendLogFileDialog = new Feedback();
            sendLogFileDialog.Show();

        }

        private void DoOpenSupportSite()
        {
            Util.OpenURL(SUPPORT_URL);
        }
        
        private void DoViewBackupFolder()
        {
            // Util.ViewBackupFolder works from the current file path, which may by now name a
            // recovered copy.
            Util.ViewBackupFolder(CompanyFileFullPath);
        }

        private void DoViewLog()
        {
            Util.ViewFile(Logger.LogFile);
        }   // DoViewLog

        /// <summary>
        /// DoViewReadMeFile
        /// </summary>

        private void DoViewReadMeFile()
        {
            // ReadMe.txt is looked up in the assembly folder, not the working directory.
            Util.ViewFile(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ReadMe.txt");
        }   // DoViewReadMeFile

        /// <summary>
        /// Method to handle Care Agent Information feedback displayed in case Login Message screen.
        /// </summary>
        private void DoStoreCareAgentInfo()
        {
        }

        private void DoAdvancedFixSetUp()
        {
            // Only changes the screen. The Advanced screen reads the current options through
            // GetAdvancedFixFlags.
            GoToScreen(Screen.Advanced);
        }   // DoAdvancedFixSetUp

        #region upload

        /// <summary>
        /// With saved resume data, the upload goes straight to the Upload screen and the transfer
        /// runs on the thread pool. Otherwise customer details are collected first. A refused
        /// upload shows the localized in-use text followed by FILE_INUSE_ERRMSG.
        /// </summary>
        private void DoUploadFile()
        {
            /* Disable file upload if the file is in use. */
            if (CanUploadOrResumeFile())
            {
                if (m_uploadInfo.FileOffset > 0)
                {
                    GoToScreen(Screen.Upload);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DoFileUpload));
                }
                else
                {
                    GoToScreen(Screen.CustomerInformation);
                }
            }
            else
            {
                //display the proper message to user, file is in use or on a read only file location.
                string fileInUseMsg = m_strings.GetString("FILE_IN_USE");
                fileInUseMsg = fileInUseMsg + "\n" + FILE_INUSE_ERRMSG;
                UpdateUIMessage(UpdateState.ShowUserErrMsg, fileInUseMsg);
            }
        }

        /// <summary>
        /// Opens the file in a matching installation and closes the tool. A missing file or
        /// unreadable version info only yields a manual-open hint, and closes the tool when some
        /// product is installed. Otherwise the not-found text names the file's edition and version
        /// label.
        /// </summary>
        private void DoOpenQuickBooksInstance()
        {
            ShowMsgBox = true;
            if (m_qbProducts == null)
            {
                m_qbProducts = new Utilities.QBProducts();
            }
            QBFileVersionInfo ver = new QBFileVersionInfo();
            if (!File.Exists(CompanyFileFullPath) || !Util.GetDataFileVersionInfo(CompanyFileFullPath, ref ver))
            {
                if (m_qbProducts.NumberOfQBVersions > 0)
                {
                    UpdateProgress(OPEN_QUICKBOOKS_MANUALLY);
                    CloseAppEvent();

                }
                else
                {
                    UpdateProgress(NO_MATCHING_QB + "QuickBooks " + NO_MATCHING_QB3);
                }
                return;
            }

            string qbName = NO_MATCHING_QB;
            if (ver.stratum.Length > 0)
            {
                qbName += ver.stratum + " edition of ";
            }
            qbName += "QuickBooks ";
            if (ver.majorVer > 0)
            {
                // The label is majorVer - 10 + 2000, so a majorVer of 22 shows 2012. A majorVer of
                // 0 shows no number.
                qbName += (ver.majorVer - 10 + 2000).ToString();
            }
            qbName += NO_MATCHING_QB3;
            if (m_qbProducts.NumberOfQBVersions > 0)
            {

                string exePath = "";
                // A matching installation is started only when none is already running and a
                // non-empty executable path came back. Otherwise the user gets the already-running
                // text or the generic error.
                if (Util.IsMatchingInstallationFound(CompanyFileFullPath, true, ref exePath))
                {
                    if (Util.IsQBRunning())
                    {

                        UpdateProgress(QB_RUNNING_ALREADY);
                    }
                    else
                    {
                        if (exePath.Length > 0)
                        {

                            Util.StartProcess(exePath, CompanyFileFullPath);
                            CloseAppEvent();
                        }
                        else
                        {
                            UpdateProgress(ADR_INVOCATION_ERROR);
                        }
                    }
                }
                else
                {
                    UpdateProgress(qbName);
                }
            }
            else
            {
                UpdateProgress(qbName);
            }
            ShowMsgBox = false;
        }

        private void DoGatherCustInfo(object obj)
        {
            try
            {
                // If obj is not CustomerData, the as-cast gives null, the CaseID access throws
                // into the catch, and no upload starts.
                m_custData = obj as Utilities.CustomerData;

                if (m_custData.CaseID.Length > 0)
                {
                    // A supplied case ID marks the run as not self-service before the transfer
                    // starts.
                    m_tracker.SelfService = 0;
                }
                m_tracker.UploadClicked = 1;
                GoToScreen(Screen.Upload);
                ThreadPool.QueueUserWorkItem(new WaitCallback(DoFileUpload));
            }
            catch (Exception e)
            {
                Logger.WriteToLog("DoGatherCustInfo: " + e.ToString());
            }
        }

        private void DoResumeUpload()
        {
            /* Disable file upload if the file is in use. */
            if (CanUploadOrResumeFile())
            {
                GoToScreen(Screen.Upload);
                ThreadPool.QueueUserWorkItem(new WaitCallback(DoFileUpload));
            }
        }

        #endregion // upload

        #region cancel/ close

        private void DoCancel()
        {
            // Cancel depends on the screen. From the network screen it returns to PreviousScreen.
            // From Advanced it goes to FileSelect unless remote host mode and NDT are both on, and
            // then to HostingServer when the user came from a file-select screen. An active upload
            // is cancelled and parked on ResumeUpload. Customer information closes the tool, and
            // anything else goes to Screen.None.
            if (CurrentScreen == Screen.NetworkCheckRepair)
            {
                GoToScreen(PreviousScreen);
            }
            else if (CurrentScreen == Screen.Advanced)
            {
                if (RunNDT == false || m_remoteHostNDT == false)
                {
                    GoToScreen(Screen.FileSelect);
                }
                else
                {
                    if (m_remoteHostNDT == true)
                    {
                        if (PreviousScreen == Screen.FileSelect || PreviousScreen == Screen.FileSelectWithMessage)
                        {
                            GoToScreen(Screen.HostingServer);
                        }
                        else
                        {
                            GoToScreen(PreviousScreen);
                        }
                    }
                    else
                    {
                        GoToScreen(PreviousScreen);
                    }
                }
            }
            else if (m_currentUploadState == UploadState.UPLOADING || m_currentUploadState == UploadState.CHECKING_HASH)
            {
                if (m_ftu != null)
                {
                    Logger.WriteToFileInfo("Cancelling file upload.");
                    // Cancellation is asynchronous. UpdateUploadProgress later receives
                    // UPLOAD_CANCELLED and saves the resume data.
                    m_ftu.CancelAsync();
                }
                GoToScreen(Screen.ResumeUpload);
            }
            else
            {
                if (CurrentScreen == Screen.CustomerInformation)
                {
                    DoClose();
                }
                else
                {
                    GoToScreen(Screen.None);
                }
            }
        }

        #region Async Call for Thread.
        /// <summary>
        /// This call should appear just once.
        /// </summary>
        /// <param name="t"></param>
        public void CallbackFunct(IAsyncResult t)
        {
            // Ends the BeginInvoke call made by DoClose, rethrowing any exception CheckDataUpload
            // ended with, then exits the application.
            delegate4Tracking.EndInvoke(t);
            Application.UseWaitCursor = false;
            Application.Exit();
        }
        #endregion

        private void DoClose()
        {
            try
            {
                // With a valid registration, tracking data is sent on a pool thread and the
                // application exits later in CallbackFunct. Otherwise it exits at once. Either way
                // the last checked file is saved afterwards, preferring the original path over a
                // recovered one.
                m_tracker.NDTUserResponse = true;
                if (isUploadAvailable())
                {
                    CloseBtnGrayOutEvent();
                    
                    Application.UseWaitCursor = true;
                    m_tracker.FileName = CompanyFileFullPath;
                    delegate4Tracking = new UpdateTrackingDelegate(CheckDataUpload);
                    // The callback runs once the upload finishes, which can take as long as the
                    // license thread join inside CheckDataUpload.
                    delegate4Tracking.BeginInvoke(new AsyncCallback(CallbackFunct), null);
                }
                else
                {
                    Application.Exit();
                }

                //LastCheckedCompanyFile - helps in diagnosing multiple company files which have the same name - a case for testing and sample files.
                //use orig. File name here.
                if (string.IsNullOrEmpty(orgCompanyFileFullPath))
                {
                    Util.SaveState(LastCheckedCompanyFile, CompanyFileFullPath, INI_FILE, INI_TEMP);
                }
                else
                {
                    Util.SaveState(LastCheckedCompanyFile, orgCompanyFileFullPath, INI_FILE, INI_TEMP);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception in DoClose " + ex.ToString());
            }
        }

        #endregion // cancel/ close

        #region Diagnose /Repair

        private void DoLogin(object obj)
        {
            try
            {
                // A null obj keeps the previous credentials, so a retry from the message screen
                // can reuse them.
                if (obj != null)
                {
                    m_loginInfo = obj as LoginInfo;
                }
                GoToScreen(Screen.DiagnoseRepair);
                UpdateProgress(LOGIN);
                // The action is set before RunWorkerAsync because DoWork and the completion
                // handler both read it. An exception here, such as starting a busy worker, is
                // swallowed.
                m_backgroundAction = BackgroundAction.LOGIN;
                m_primaryBackgroundWorker.RunWorkerAsync();
            }
            catch (Exception)
            {
            }
        }   // DoLogin

        private void DoRepairLogin()
        {
            UpdateProgress(REPAIR_LOGIN);
            m_backgroundAction = BackgroundAction.REPAIRLOGIN;
            m_primaryBackgroundWorker.RunWorkerAsync();
            // Each login repair counts as one attempt in tracking.
            m_tracker.FixAttempted += 1;
        }   // DoRepairLogin

        private void DoBackup()
        {
            // Starting BACKUP also decides the text of the next DoDiagnose call.
            UpdateProgress(BACK_UP);
            m_backgroundAction = BackgroundAction.BACKUP;
            m_primaryBackgroundWorker.RunWorkerAsync();
        }   // DoBackup

        private void DoDiagnose()
        {
            // The text depends on the previous action: right after BACKUP this is the first
            // diagnosis, otherwise it follows a repair.
            if (m_backgroundAction == BackgroundAction.BACKUP)
            {
                UpdateProgress(DIAGNOSE);
            }
            else
            {
                UpdateProgress(DIAGNOSE_AFTER_REPAIR);
            }

            m_backgroundAction = BackgroundAction.DIAGNOSE;
            m_primaryBackgroundWorker.RunWorkerAsync();
        }   // DoDiagnose

        private void DoRepair()
        {
            UpdateProgress(REPAIR);
            m_backgroundAction = BackgroundAction.REPAIR;
            // Each repair counts as one attempt, separately from m_repairCounter.
            m_primaryBackgroundWorker.RunWorkerAsync();
            m_tracker.FixAttempted += 1;
        }

        private void DoRunRepairWorkerAsyncThread(BackgroundAction action)
        {
            // Chained steps such as hard recovery and -f mode all show the generic repair text,
            // and each counts as one attempt.
            UpdateProgress(REPAIR);
            m_backgroundAction = action;
            m_primaryBackgroundWorker.RunWorkerAsync();
            m_tracker.FixAttempted += 1;
        }   // DoRepair

        /// <summary>
        /// Method to spawn thread to validate the license in local or cached mode and ask for confirmation for valid subscription only if
        /// validation is successfully completed or launch step up page.
        /// </summary>
        private void DoLicenseValidation()
        {
            // The thread is kept so that CheckDataUpload can join it, with a time limit, before
            // sending tracking data.
            m_licenseValidateThread = new Thread(new ThreadStart(DoRegistrationCheck));
            m_licenseValidateThread.Start();
        }// DoLicenseValidation

        public bool isUploadAvailable()
        {
            // Reads the default validation result until DoRegistrationCheck has finished on its
            // thread.
            return m_registrationValidation.IsValid;
        }

        //diff fix for two diff issues: missinglist and missing char mounts, add here.
        private void ShowMissingNameListFixScreens(string errString, string problemTxt, string slnTxt)
        {
            // Sync publications take priority: any count above zero shows the data sync screen,
            // whatever errString says. Otherwise a Rebuild hint stores the texts and picks a
            // rebuild screen. Each failure screen has an upload variant, used when the
            // registration is valid.
            int syncCount = m_DBCore.GetPublications();
            if (syncCount > 0)
            {
                GoToScreen(Screen.MissingListFixFailDataSyncErr);
            }
            else if (errString.Contains("Rebuild"))
            {
                DiagResMissingNames = problemTxt + " " + slnTxt;

                if (m_registrationValidation.IsValid)
                {

                    GoToScreen(Screen.MissingListFixFailRebuildErrUpload);
                }
                else
                {

                    GoToScreen(Screen.MissingListFixFailRebuildErr);
                }


            }
            else
            {
                if (m_registrationValidation.IsValid)
                {

                    GoToScreen(Screen.FixFailedWithUpload);
                }
                else
                {

                    GoToScreen(Screen.FixFailed);
                }
            }
        }

        private void ShowPostFixInstructionsForMissingNameFix()
        {
            // The instruction page sits beside the assembly. BringAppFrontEvent is raised after it
            // is opened.
            string currentLoc = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (Program.IsConnectedToInternet())
            {
                Util.OpenURL(currentLoc + "\\PostFixInstructions.html");
            }
            else
            {
                Util.OpenURL(currentLoc + "\\PostFixInstructions.html");
            }
            BringAppFrontEvent();
        }

        private void DoDiagnoseRepairCompleted()
        {
            // File-only and auto upgrade runs clear m_bNDTResultOnly. Then, with network diagnosis
            // on and neither of those set, the user is asked about network results; otherwise
            // TrackDataEvent ends the flow.
            if (this.FileDiagnosis)
            {
                m_bNDTResultOnly = false;
            }

            //bugfix.: 401849 - file to file converted before it reaches fdt network chk screen.
            if (autoUpgradeFlag)
                m_bNDTResultOnly = false;

            if (RunNDT && !this.FileDiagnosis && !autoUpgradeFlag)
            {
                GoToScreen(Screen.QueryUserToShowNetworkResults);
            }
            else
            {
                if (m_bNDTResultOnly)
                {
                    Logger.WriteToLog("DoDiagnoseRepairCompleted:NDTResultOnly is true");
                }
                else
                {
                    Logger.WriteToLog("DoDiagnoseRepairCompleted:NDTResultOnly is false");
                }
                TrackDataEvent();
            }
        }

        public void DoShowDiagnosisScreen()
        {
            // Maps the shared flags to a result screen. Repaired issues go to ProblemFixed or the
            // upgrade result. Unrepaired duplicate name IDs go to the missing-name screens, and
            // other failures to a failure screen chosen by ADR copy presence and registration
            // validity. No issue gives NoProblem. The tracker then gets the result text and the
            // file size.
            Cursor.Current = Cursors.WaitCursor;
            Logger.WriteToLog("DOShowDiagnosisScreen: start");

            //when only file check is done, what the previous function call used to do now is done here.
            if (!m_bOptionFileAndNetwork && ( m_localHostNDT == true || m_remoteHostNDT == true))
            {
                if (m_bNDTResultOnly)
                {
                    Logger.WriteToLog("DoShowDiagnosisScreen:NDTResultOnly is true");
                }
                else
                {
                    Logger.WriteToLog("DoShowDiagnosisScreen:NDTResultOnly is false");
                }
                TrackDataEvent();
            }
            else
            {
                if (m_issueDetected)
                {
                    Logger.WriteToLog("Issue detected");
                    if (m_issueRepaired)
                    {
                        
                        Logger.WriteToLog("Issue Repaired");
                        if (!autoUpgradeFlag)
                        {
                            GoToScreen(Screen.ProblemFixed);
                        }
                        else//for autoupgrade after fix option screen shows
                        {
                            GoToScreen(Screen.QBFDUpgradeResultScreen);
                        }
                        // Post-repair instructions open only when the core flags one of the two
                        // name list repairs.
                        if (m_DBCore.ShouldShowNameListFixMessage() || m_DBCore.ShouldShowAllActiveNamesFixMessage())
                        {
                            ShowPostFixInstructionsForMissingNameFix();
                        }
                    }
                    else
                    {
                        Logger.WriteToLog("Issue not repaired");
                        string errString = m_DBCore.GetResultForTracking();
                        if (errString.Contains("Duplicate Name IDs"))
                        {
                            string problemText = "";
                            string slnText = "";
                            m_DBCore.GetFileDiagnosticStatus(CompanyFileFullPath, ref problemText, ref slnText);
                            ShowMissingNameListFixScreens(errString, problemText, slnText);
                        }
                        else                        //missing name mount fix fails/partially succeeds com error
                        {
                            // The ADR check runs first because both the screen choice and the copy
                            // date shown depend on it. The date is sent through UpdateProgress
                            // formatted as month/day/year with a 12-hour time.
                            DoADRCheck();
                            if (m_registrationValidation.IsValid)
                            {
                                if (m_adr != null && m_adr.ADRFound)
                                {
                                    GoToScreen(Screen.FixFailedWithADRAndUpload);
                                    UpdateProgress(m_adr.ADRCopyCreationTime.ToString("MM/dd/yyyy h:mm tt"));
                                }
                                else
                                {
                                    GoToScreen(Screen.FixFailedWithUpload);
                                }
                            }
                            else
                            {
                                if (m_adr != null && m_adr.ADRFound)
                                {
                                    GoToScreen(Screen.FixFailedWithADR);
                                    UpdateProgress(m_adr.ADRCopyCreationTime.ToString("MM/dd/yyyy h:mm tt"));
                                }
                                else
                                {
                                    GoToScreen(Screen.FixFailed);
                                }
                            }
                        }
                    }
                }
                else
                {
                    GoToScreen(Screen.NoProblem);
                }
            }

            //bugfix  - tracking fails because of the exceptoin here m_tracker.Result, tracking needs unique error codes when login error occurs. tlg delete issue.
            string problemText1 = "";
            string slnText1 = "";
            try
            {
                // The tracking fields are filled inside a try, so a missing file or core error
                // leaves the screen change already made and skips only the tracking fields.
                m_DBCore.GetFileDiagnosticStatus(CompanyFileFullPath, ref problemText1, ref slnText1);
                if (m_tracker.Result.Length == 0)
                {
                    m_tracker.Result = m_DBCore.GetResultForTracking();
                    Logger.WriteToFileInfo("Error in File is = " + m_tracker.Result);
                }

                System.IO.FileInfo fi = new System.IO.FileInfo(CompanyFileFullPath);
                // Size in MiB rounded to two places: 5,242,880 bytes give 5.00 and 1,572,864 bytes
                // give 1.50.
                m_tracker.FileSize = fi.Length > 0 ? Math.Round((decimal)fi.Length / (1024 * 1024), 2) : 0;//BugFix- 687

            }
            catch (Exception)
            {
            }
            Cursor.Current = Cursors.Default;
            if (Application.UseWaitCursor == true)
                Application.UseWaitCursor = false;
        }
        #endregion // Diagnose / Repair

        /// <summary>
        /// Do registration check.
        /// </summary>
        private void DoRegistrationCheck()
        {
            try
            {
                // Runs on m_licenseValidateThread. The result object is replaced whole, then the
                // license number and validity, as 0 or 1, go to the tracker. On an exception the
                // earlier result stays.
                if (m_qbRegInfo == null)
                {
                    m_qbRegInfo = new FDTFileUpload.QBRegInfo();
                }
                m_registrationValidation = m_qbRegInfo.ValidateRegistration();
                m_tracker.LicenseNo = m_registrationValidation.LicenseNo;
                Logger.WriteToLog("DoRegistrationCheck :" + m_tracker.LicenseNo);
                m_tracker.SupportValid = Convert.ToInt16(m_registrationValidation.IsValid);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Registration Check exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Do ADR check.
        /// </summary>
        private void DoADRCheck()
        {
            try
            {
                //if quickbooks is running, close it.
                if (!Util.DeleteRunningQBProcs(true))
                {
                    // The first call passes true, and a false return from it tells the user to
                    // close the application. The second call, with false, runs either way.
                    UpdateUIMessage(UpdateState.ShowUserErrMsg, "QuickBooks is open. Please close it and Click OK to continue.");
                }
                // we need to delete any qbw32.exe processs still running.
                Util.DeleteRunningQBProcs(false);
                //after qk is closed/running the process killed, create adr.


                if (m_adr == null)
                {
                    // m_adr is created only once per selected file. A missing directory throws to
                    // the catch below, which only logs.
                    m_adr = new AutoDataRecovery(CompanyFileFullPath);
                    if (m_adr.FileDirectory == null)
                    {
                        throw new Exception("Failed to find ADR directory");
                    }
                }
                // When an ADR copy is found, its version, release and flavour go to tracking.
                if (m_adr.CheckForADRFile())
                {
                    m_tracker.AdrFound = 1;
                    m_tracker.ADRMajorVersion = (int)m_adr.AdrCopyMajorVer;
                    m_tracker.ADRMinorVersion = (int)m_adr.AdrCopyRelease;
                    m_tracker.ADRFlavour = m_adr.AdrCopyFlavour;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog(e.ToString());
            }
        }

        /// <summary>
        /// AdrUsed becomes 1 on any attempt and 2 only on a successful recovery. Without an ADR
        /// copy nothing else happens. Without an installed product, the copy's version info is read
        /// so that ShowNoQBMessage can name it.
        /// </summary>
        private void DoADRInvocation()
        {
            m_tracker.AdrUsed = 1;
            ShowMsgBox = false;

            if (m_adr != null)
            {
                if (m_adr.ADRFound)
                {
                    ShowMsgBox = true;
                    if (m_qbProducts == null)
                    {
                        m_qbProducts = new Utilities.QBProducts();
                    }

                    if (m_qbProducts.NumberOfQBVersions > 0)
                    {
                        Utilities.AutoDataRecovery.ADRInvocationStatus adrStatus;
                        adrStatus = m_adr.RecoverCompanyFile();
                        switch (adrStatus)
                        {
                            case AutoDataRecovery.ADRInvocationStatus.Success:
                                m_tracker.AdrUsed = 2;
                                break;
                            case AutoDataRecovery.ADRInvocationStatus.NoQBAvailable:
                                ShowNoQBMessage();
                                break;
                            case AutoDataRecovery.ADRInvocationStatus.QBAlreadyRunning:
                                UpdateProgress(QB_RUNNING_ALREADY);
                                return;
                            case AutoDataRecovery.ADRInvocationStatus.MadeCopyAsCompanyFile:
                                // This status asks for the ADR copy to be made the main file here,
                                // and the user is then told to open it manually.
                                if (m_adr.MakeADRCopyAsMainCompanyFile())
                                {
                                    UpdateProgress(OPEN_QUICKBOOKS_MANUALLY);
                                }
                                else
                                {
                                    UpdateProgress(ADR_INVOCATION_ERROR);
                                }
                                break;
                            default:
                                UpdateProgress(ADR_INVOCATION_ERROR);
                                break;
                        }
                    }
                    else
                    {
                        m_adr.GetADRCopyQBVersionInfo();
                        ShowNoQBMessage();
                    }
                }
            }
        }

        // Method to initiate diagnose connectivity process.
        private void DoDiagnoseNetworkConnectivity()
        {
            // The network core is recreated when missing, with the same INI file the constructor
            // uses.
            if (m_NWCore == null)
            {
                m_NWCore = new NetworkRepairCore.NetworkRepair();
                m_NWCore.iniFile = NETWORKDIAG_INIFILE;
            }

            m_NWCore.RemoteHosting = m_remoteHostNDT;
            m_NWCore.LocalHostingOnly = m_localHostNDT;

            // Only local file checks get the file path; remote host checks rely on HostName.
            if (m_remoteHostNDT == false)
            {
                m_NWCore.FileFullName = CompanyFileFullPath;
            }
            
            // Only host-only modes switch to DiagnoseRepair and show a checking text. The combined
            // flow starts its check without a screen change.
            if (m_remoteHostNDT || m_localHostNDT)
            {
                m_NWCore.HostName = HostName;
                GoToScreen(Screen.DiagnoseRepair);
                UpdateProgress(m_remoteHostNDT ? CHECKING_NETWORK : CHECKING_NETWORK_LOCAL);
            }
            m_networkAction = NetworkAction.TestNetworkIssues;
            m_networkBackgroundThread.RunWorkerAsync();

        }

        // Method to initiate repair connectivity process.
        private void DoRepairNetworkConnectivity()
        {
            // Reuses the network worker. This is called from its completion handler, after the
            // worker is no longer busy.
            m_networkAction = NetworkAction.RepairNetworkIssues;
            m_networkBackgroundThread.RunWorkerAsync();
        }   // DoRepairNetworkConnectivity 

        private void ShowNoQBMessage()
        {
            // Same label rule as DoOpenQuickBooksInstance, but built from the ADR copy's edition
            // and version. An AdrCopyMajorVer of 23 shows 2013 before NO_MATCHING_QB2.
            string qbName = NO_MATCHING_QB;
            if (m_adr.AdrCopyStratum.Length > 0)
            {
                qbName += m_adr.AdrCopyStratum + " edition of ";
            }
            qbName += "QuickBooks ";
            if (m_adr.AdrCopyMajorVer > 0)
            {
                qbName += (m_adr.AdrCopyMajorVer - 10 + 2000).ToString();
            }
            qbName += NO_MATCHING_QB2;
            UpdateProgress(qbName);

        }

        private void DoDataSyncFixSetUp(bool fix)
        {
            // The core setting changes first; the flag is then kept for GetAdvancedFixFlags.
            m_DBCore.SetColumnReorderStat(fix);
            m_forceDataSyncFix = fix;
        }   // DoFixSetUp

        #endregion // User Actions

        public void UpdateProgressToLog(string logMessage)
        {
            // Always logs, and forwards to UpdateProgress only while DiagnoseRepair is current.
            // Core messages sent during other screens reach only the log.
            Logger.WriteToLog(logMessage);
            if (CurrentScreen == Screen.DiagnoseRepair)
            {
                UpdateProgress(logMessage);
            }
        }   // UpdateProgressToLog

        public void UpdateProgress(string logMessage, string extraMessage, int percent)
        {
            // Routes a message to the UI state that matches CurrentScreen. Only the upload screens
            // also get extraMessage and percent. Login, NoProblem, the plain failure screens and
            // any unlisted screen drop the message.
            switch (CurrentScreen)
            {
                case Screen.DiagnoseRepair:
                    UpdateUIMessage(UpdateState.DiagnoseRepair, logMessage);
                    break;
                case Screen.Upload:
                case Screen.ResumeUpload:
                case Screen.UploadCompleted:
                    UpdateUIMessage(UpdateState.Upload, logMessage, extraMessage, percent);
                    break;
                case Screen.CustomerInformation:
                    UpdateUIMessage(UpdateState.CustomerInformation, logMessage);
                    break;
                case Screen.FileSelect:
                    UpdateUIMessage(UpdateState.FileSelect, logMessage);
                    break;
                case Screen.FileSelectWithMessage:
                    UpdateUIMessage(UpdateState.FileSelect, logMessage);
                    break;
                case Screen.FixFailedWithADR:
                case Screen.FixFailedWithADRAndUpload:
                    // ShowMsgBox marks messages posted by a recovery or launch attempt, as opposed
                    // to the ADR copy date shown when the screen opens.
                    if (m_adr != null && ShowMsgBox)
                    {
                        UpdateUIMessage(UpdateState.Recovery, logMessage);
                    }
                    else
                    {
                        UpdateUIMessage(UpdateState.ADRFound, logMessage);
                    }
                    break;

                case Screen.ProblemFixed:
                    UpdateUIMessage(UpdateState.Recovery, logMessage);
                    break;
                case Screen.Login:
                case Screen.LoginWithMessage:
                case Screen.NoProblem:
                case Screen.FixFailed:
                case Screen.FixFailedWithUpload:
                    break;
            }   // switch (CurrentScreen)
        }   // UpdateProgress

        public void UpdateProgress(string logMessage)
        {
            // Overload for plain status text, with no extra message and zero percent.
            UpdateProgress(logMessage, string.Empty, 0);
        }   // UpdateProgress

        #region Screen Update

        protected virtual void OnScreenChange(ScreenChangeEventArgs e)
        {
            // Handlers run on the calling thread, which for chained steps is the thread that
            // raises RunWorkerCompleted.
            if (ScreenChangeEvent != null)
            {
                ScreenChangeEvent(this, e);
            }
        }

        private void GoToScreen(Screen nextScreen)
        {
            // Only raises ScreenChangeEvent; CurrentScreen is not set here. An UpdateProgress call
            // right after GoToScreen sees the new screen only if a handler assigned it during the
            // event.
            ScreenChangeEventArgs retArgs = new ScreenChangeEventArgs(nextScreen);
            OnScreenChange(retArgs);

        }   // GoToProgress

        #endregion // Screen Update

        /// <summary>
        /// method that notifies Network diagnosis completion, so that it gets captured by the main form.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnNetworkResult(NetworkDiagnosisMsgChangeEventArgs e)
        {
            // Raised only when a handler is registered.
            if (NWDiagMsgChangeEvent != null)
            {
                NWDiagMsgChangeEvent(this, e);
            }
        }

        /// <summary>
        /// method to update network diagnosis tracking data before and after network repair.
        /// </summary>
        private void UpdateNetworkTrackingData(bool first)
        {
            try
            {
                // Called with true after a check and with false after a repair. The first call
                // stores before values; the second appends " - " and the after values to the
                // string fields, so FileOpenStatus can read "Red - Green". NDTProblemFixed is 1
                // only when a repair was attempted and the network-only result is Success.
                m_tracker.NDTChecked = (RunNDT) ? 1 : 0;

                if (NetworkCheckStatus != null)
                {
                    if (!first)
                    {

                        m_tracker.FileOpenStatus += " - ";
                        m_tracker.PortFinderService += " - ";
                        m_tracker.WindowsFirewall += " - ";

                        m_tracker.NDTFixAttempted = NetworkCheckStatus.FixAttempted ? 1 : 0;

                        if(m_tracker.NDTFixAttempted == 1)
                            m_tracker.NDTProblemFixed = (NetworkCheckStatus.NWOnlyResult == NetworkRepairCore.ConnectivityStatus.Success) ? 1 : 0;
                        else
                            m_tracker.NDTProblemFixed = 0;

                        m_tracker.PortFinderServiceAfter = (NetworkCheckStatus.PortFinderService == NetworkRepairCore.ConnectivityStatus.Success) ? 1 : 0;
                        m_tracker.DBServiceReachableAfter = (NetworkCheckStatus.DBServiceReachable) ? 1 : 0;
                        m_tracker.FileDirWritableAfter = (NetworkCheckStatus.FileDirWritable) ? 1 : 0;
                        // The firewall counts as repaired only when it was blocking before and
                        // exceptions are now defined.
                        m_tracker.WindowsFirewallFixed = (m_tracker.WindowsFirewallBlocking == 1 && NetworkCheckStatus.WindowsFirewall == NetworkRepairCore.FirewallStatus.ExceptionsDefined) ? 1 : 0;
                    }
                    else
                    {
                        m_tracker.NDTProblemFound = (NetworkCheckStatus.NWOnlyResult == NetworkRepairCore.ConnectivityStatus.Fail) ? 1 : 0;
                        m_tracker.PortFinderServiceBefore = (NetworkCheckStatus.PortFinderService == NetworkRepairCore.ConnectivityStatus.Success) ? 1 : 0;
                        m_tracker.DBServiceReachable = (NetworkCheckStatus.DBServiceReachable) ? 1 : 0;
                        m_tracker.FileDirWritable = (NetworkCheckStatus.FileDirWritable) ? 1 : 0;
                        m_tracker.WindowsFirewallBlocking = (NetworkCheckStatus.WindowsFirewall == NetworkRepairCore.FirewallStatus.ExceptionsNotDefined) ? 1 : 0;
                        m_tracker.FolderShared = (NetworkCheckStatus.IsCompanyFileFolderShared) ? 1 : 0;
                    }
                    m_tracker.FileOpenStatus += NetworkCheckStatus.FileOpenStatus == NetworkRepairCore.ConnectivityStatus.Success ? "Green" : NetworkCheckStatus.FileOpenStatus == NetworkRepairCore.ConnectivityStatus.Fail ? "Red" : "Not Tested";
                    // A remote hosting server is not tested for hosting mode; otherwise the flag
                    // maps to ON or OFF.
                    m_tracker.HostingMode = NetworkCheckStatus.RemoteHostingServer ? "Not Tested" : (NetworkCheckStatus.HostingMode) ? "ON" : "OFF";
                    // Overall result colour: Fail is Red, Warning Yellow, Success Green. The two
                    // setup states get their own text, and anything else is Unknown.
                    switch (NetworkCheckStatus.Result)
                    {
                        case NetworkRepairCore.ConnectivityStatus.Fail:
                            m_tracker.NDTResult = "Red";
                            break;
                        case NetworkRepairCore.ConnectivityStatus.Warning:
                            m_tracker.NDTResult = "Yellow";
                            break;
                        case NetworkRepairCore.ConnectivityStatus.Success:
                            m_tracker.NDTResult = "Green";
                            break;
                        case NetworkRepairCore.ConnectivityStatus.QBNotInstalled:
                            m_tracker.NDTResult = "QB not Installed";
                            break;
                        case NetworkRepairCore.ConnectivityStatus.NotAdmin:
                            m_tracker.NDTResult = "Not Admin User";
                            break;
                        default:
                            m_tracker.NDTResult = "Unknown";
                            break;
                    }
                    m_tracker.NetworkConnectivity = NetworkCheckStatus.NetworkConnectivity ? 1 : 0;
                    m_tracker.PortFinderService += NetworkCheckStatus.PortFinderService == NetworkRepairCore.ConnectivityStatus.Success ? "Green" : NetworkCheckStatus.PortFinderService == NetworkRepairCore.ConnectivityStatus.Fail ? "Red" : "Not Tested";
                    m_tracker.ReverseIPLookup = NetworkCheckStatus.ReverseIPLookup ? 1 : 0;
                    m_tracker.WindowsFirewall += GetWindowsFirewallStatus();
                    m_tracker.ThirdPartyFirewall = GetThirdPartyFirewallStatus();
                }


            }
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in UpdateNetworkTrackingData: " + e.Message);
            }
        }

        // Retrieves Third-party firewall names (if any.) in a sorted list.
        public string GetThirdPartyFirewallStatus()
        {
            string thirdPartyFirewallStatus = string.Empty;
            try
            {
                // Sorts the names in place on NetworkCheckStatus and joins them with " ,", so
                // {"B","A"} becomes "A ,B". A null array gives "None", and an exception, such as a
                // null NetworkCheckStatus, gives an empty string.
                if (NetworkCheckStatus.ThirdPartyFirewall == null)
                {
                    return "None";
                }

                Array.Sort(NetworkCheckStatus.ThirdPartyFirewall);

                thirdPartyFirewallStatus = string.Join(" ,", NetworkCheckStatus.ThirdPartyFirewall);
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in GetThirdPartyFirewallStatus : " + e.Message);
            }
            return thirdPartyFirewallStatus;
        }

        private string GetWindowsFirewallStatus()
        {
            // Unlisted firewall states give an empty string, which is appended as is to the
            // tracker field.
            String windowsFirewallStatus = String.Empty;

            switch (NetworkCheckStatus.WindowsFirewall)
            {
                case NetworkRepairCore.FirewallStatus.Unknown:
                    windowsFirewallStatus = "Unknown";
                    break;
                case NetworkRepairCore.FirewallStatus.ICSEnabled:
                    windowsFirewallStatus = "ICSEnabled";
                    break;
                case NetworkRepairCore.FirewallStatus.DisabledExceptionDefined:
                    windowsFirewallStatus = "DisabledExceptionDefined";
                    break;
                case NetworkRepairCore.FirewallStatus.DisabledExceptionNotDefined:
                    windowsFirewallStatus = "DisabledExceptionNotDefined";
                    break;
                case NetworkRepairCore.FirewallStatus.ExceptionsDefined:
                    windowsFirewallStatus = "ExceptionsDefined";
                    break;
                case NetworkRepairCore.FirewallStatus.ExceptionsNotDefined:
                    windowsFirewallStatus = "ExceptionsNotDefined";
                    break;
                default:
                    break;
            }
            return windowsFirewallStatus;
        }

        #region Message Update

        protected virtual void OnStatusMessageChange(StatusMessageChangeEventArgs e)
        {
            // Raised only when a handler is registered; the handler receives this controller as
            // sender.
            if (StatusMessageChangeEvent != null)
            {
                StatusMessageChangeEvent(this, e);
            }
        }

        private void UpdateUIMessage(UpdateState state, string message)
        {
            // Short form for states that carry no extra text or percentage.
            StatusMessageChangeEventArgs retArgs = new StatusMessageChangeEventArgs(state, message);
            OnStatusMessageChange(retArgs);
        }

        private void UpdateUIMessage(UpdateState state, string message, string extraMessage, int percent)
        {
            // Used by UpdateProgress for the upload screens, where extra text and percentage
            // matter.
            StatusMessageChangeEventArgs retArgs = new StatusMessageChangeEventArgs(state, message, extraMessage, percent);
            OnStatusMessageChange(retArgs);
        }

        #endregion // Message Update

        public void FileSelected(string fileName)
        {

            //for case, user reselects a remote file
            if (fileName.StartsWith(@"\"))
            {
                //make connection to remote host
                string remoteUNCPath = fileName;
                int num = remoteUNCPath.LastIndexOf('\\');
                remoteUNCPath = remoteUNCPath.Substring(0, num);
                if (DBRepairCore.DBRepairCore.ConnectToRemoteMachine(remoteUNCPath))
                {
                    Logger.WriteToFileInfo("File is on another computer and able connection to remote machine is successful. ");
                }
                else
                {
                    Logger.WriteToFileInfo("File selected on the remote machine, unable to connect to this machine");
                }
            }

            bool supportedFile = false;
            foreach (string type in m_supportedFileTypes)
            {
                // The assignment inside the condition keeps the result of the last comparison, so
                // the loop stops with true at the first matching extension.
                if (supportedFile = fileName.ToLower().EndsWith(type.ToLower()))
                {
                    break;
                }
            }

            if (!supportedFile)
            {
                GoToScreen(Screen.FileSelectWithMessage);
                UpdateProgress(FILE_SELECT_ERROR);
                return;
            }
            CompanyFileFullPath = fileName;
            // Clearing the ADR handler makes DoADRCheck build a new one for this file.
            m_adr = null;

            if (GetQualifiedFileName())
            {
                m_trackData = true;
                // Host-only modes with network diagnosis on go to the network result query first.
                if (RunNDT)
                {
                    if (m_localHostNDT || m_remoteHostNDT)
                    {
                        GoToScreen(Screen.QueryUserToShowNetworkResults);
                    }
                }
                
                if (!m_localHostNDT)
                {
                    // FDT-only runs, including manual UR, turn network diagnosis off before login.
                    if (m_RunFDTOnly == true)
                    {
                        RunNDT = false;
                    }

                    GoToScreen(Screen.Login);
                    m_uploadInfo.FileName = CompanyFileFullPath;
                    // Version validation runs alongside login; WaitForQBFileVersionThread joins
                    // it.
                    m_FileVersionValidateThread = new Thread(new ThreadStart(ValidateQBFileVersion));
                    m_FileVersionValidateThread.Start();
                    return;
                }
            }
            else
            {
                GoToScreen(Screen.FileSelectWithMessage);
                UpdateProgress(FILE_SELECT_NOFILE_ERROR);
            }
        }

        private bool GetQualifiedFileName()
        {
            // Returns true for an empty name and for any file that exists. A mapped-drive path is
            // turned into its UNC form when the core resolves one. A missing file with a space
            // before its extension is retried with .QBW, so "C:\D\Co .qbw" becomes "C:\D\Co.QBW".
            // The result is false only when reading access control on the final name throws.
            bool nRet = true;
            string fileName = CompanyFileFullPath;
            string sFileName = fileName;
            if (fileName.Equals(""))
            {
                return nRet;
            }
            //Get the unc name if fileName is not unc type if it is not obtainable use the given fileName..
            if (!sFileName.StartsWith("\\\\"))
            {
                StringBuilder nbuf = new StringBuilder("");
                // Only a non-empty UNC result with NO_ERROR replaces the path; otherwise the local
                // path is kept.
                if (DBRepairCore.DBRepairCore.GetUncPathFromLocalPath(sFileName, nbuf) == DBRepairCore.DBRepairCore.NO_ERROR && nbuf.Length > 0)
                {
                    sFileName = nbuf.ToString();
                    Logger.WriteToLog("UNC Conversion for mapped drive is " + sFileName);
                }
            }

            CompanyFileFullPath = sFileName;
            if (!File.Exists(sFileName))
            {
                string fpath1 = sFileName;
                int extstart = fpath1.LastIndexOf('.');

                if (sFileName[extstart - 1] == ' ')
                {
                    fpath1 = fpath1.Substring(0, extstart - 1);
                    fpath1 = fpath1 + ".QBW";
                    sFileName = fpath1;
                    if (File.Exists(sFileName))
                    {
                        CompanyFileFullPath = sFileName;
                    }
                }
                //check for database if it has already opened in exclusive mode raise an exception..

                try
                {
                    System.IO.File.GetAccessControl(sFileName);
                }
                catch (UnauthorizedAccessException ex)
                {
                    nRet = false;
                    Logger.WriteToLog("GetQualifiedFileName: " + ex.ToString());
                }
                catch (Exception ex)
                {
                    nRet = false;
                    Logger.WriteToLog("GetQualifiedFileName: " + ex.ToString());
                }
            }

            return nRet;
        }

        public void HostSelected(string hostName)
        {
            // Host diagnosis uses the same tracking flag as file selection, then starts the
            // network check at once.
            m_trackData = true;
            HostName = hostName;
            DoDiagnoseNetworkConnectivity();
        }
        
        private bool CanUploadOrResumeFile()
        {
            // Both checks must pass, and each reports its own reason. The size check is skipped
            // when the file is in use.
            return (CanUploadFile() && DoPreUploadCheck());
        }

        private bool CanUploadFile()
        {
            // Refuses a file that is in use. When an ADR copy exists and was already invoked, the
            // original file must first be restored for upload, or the upload is refused.
            bool nRet = true;
            /* Check if file in any use. */
            if (Util.FileIsInUse(CompanyFileFullPath))
            {
                string fileInUseMsg = m_strings.GetString("FILE_IN_USE");
                UpdateProgress(fileInUseMsg);
                nRet = false;
            }
            else if (m_adr != null && m_adr.CheckForADRFile())
            {
                if (m_adr.ADRInvokeSuccess == true && m_adr.GetBackOriginalFileForUpload() == false)
                {
                    nRet = false;
                }
            }
            return nRet;
        }

        private void DoFileUpload(object fileInfo)
        {
            //create the file state data.
            m_ftu = new FDTFileUpload.FileTransferUpload();
            string sessionId = System.Guid.NewGuid().ToString();
            string filePath = CompanyFileFullPath;
            long fileOffset = 0;

            m_ftu.ProgressChanged += new ProgressChangedEventHandler(ftu_ProgressChanged);
            m_ftu.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ftu_RunWorkerCompleted);

            m_ftu.Guid = sessionId;
            m_ftu.AutoSetChunkSize = true;

            if (m_uploadInfo.FileOffset > 0)
            {
                Logger.WriteToLog("Found usable upload state data. So will be resuming upload.");
                m_ftu.SessionId = m_uploadInfo.SessionID;
                m_ftu.FileOffset = m_uploadInfo.FileOffset;
                fileOffset = m_ftu.FileOffset;
                m_custData = m_uploadInfo.CustomerData;
            }
            else
            {
                m_ftu.SessionId = sessionId;
            }
            m_ftu.LocalFilePath = filePath;

            m_ftu.IncludeHashVerification = true;

            m_ftu.RunWorkerSync(new DoWorkEventArgs(fileOffset));
        }

        private void ftu_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState carries the tagged status text that UpdateUploadProgress parses.
            UpdateUploadProgress(e.UserState.ToString(), e.ProgressPercentage);
        }
        private void ftu_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The average upload speed is recorded for tracking however the transfer ended.
            m_tracker.AverageUploadSpeed = m_ftu.AverageUploadSpeed();
        }

        private void UpdateUploadProgress(string message, int progress)
        {
            // Parses the status tag and updates m_currentUploadState. Max retries and a user
            // cancel save resume data, while a hash mismatch or completion deletes it.
            // Unrecognized statuses are plain progress and are checked for a slow-upload warning.
            string status = Util.ParseStatusString(message, FDTFileUpload.FileTransferUpload.PROGRESS_STATUS_TAG);
            string extraMessage = string.Empty;
            if (status.Equals(FDTFileUpload.FileTransferUpload.UPLOAD_STARTED))
            {
                m_currentUploadState = UploadState.UPLOADING;
            }
            else if (status.Equals(FDTFileUpload.FileTransferUpload.UPLOAD_RESUME))
            {
                m_currentUploadState = UploadState.UPLOADING;
            }
            else if (status.Equals(FDTFileUpload.FileTransferUpload.UPLOAD_MAXRETRIES))
            {
                m_currentUploadState = UploadState.ERROR;
                SaveUploadData();
                Logger.WriteToLog("Connection time out after max retries.");
                if (!Util.IsNetworkAvailable())
                {
                    extraMessage = m_strings.GetString("NO_INTERNET");
                    Logger.WriteToFileInfo("Network not available.or NO INTERNET CONNECTIVITY");
                }
                else
                {
                    extraMessage = m_strings.GetString("SERVER_DOWN");
                    Logger.WriteToFileInfo(" SERVER DOWN: Unable to connect to upload server.");
                }
            }
            else if (status.Equals(FDTFileUpload.FileTransferUpload.UPLOAD_HASHMISMATCH))
            {
                m_currentUploadState = UploadState.HASH_ERROR;
                m_uploadInfo.DeleteFromFile();
                Logger.WriteToFileInfo("Server/Local hash mismatch. File upload incomplete.");
                m_tracker.UploadIncompleteReason = "Hash mismatch";
            }
            else if (status.Equals(FDTFileUpload.FileTransferUpload.UPLOAD_CANCELLED))
            {
                // A cancel that follows a max-retry error keeps the ERROR state and its message.
                if (m_currentUploadState != UploadState.ERROR)
                {
                    m_currentUploadState = UploadState.CANCELLED;
                    extraMessage = RESUME_UPLOAD;
                    SaveUploadData();
                    Logger.WriteToFileInfo("File upload cancelled by user.");
                    m_tracker.UploadIncompleteReason = "User cancelled";
                }
            }
            else if (status.Equals(FDTFileUpload.FileTransferUpload.UPLOAD_COMPLETED))
            {
                if (m_currentUploadState != UploadState.CANCELLED)
                {
                    GoToScreen(Screen.UploadCompleted);
                    // The metadata upload runs on its own thread but is joined straight away, so
                    // m_caseId is set before the case ID message is built.
                    Thread thrd = new Thread(new ThreadStart(DoMetaDataUpload));
                    thrd.Start();
                    m_currentUploadState = UploadState.NOT_STARTED;
                    m_uploadInfo.DeleteFromFile();
                    Logger.WriteToFileInfo("File upload completed successfully.");
                    thrd.Join();
                    extraMessage = GetCaseIDMessage() + " ";
                    m_tracker.UploadSucceeded = 1;
                    m_tracker.UploadIncompleteReason = "";
                }
            }
            else if (status.Equals(FDTFileUpload.FileTransferUpload.UPLOAD_CHECKINGHASH))
            {
                m_currentUploadState = UploadState.CHECKING_HASH;
            }
            else
            {
                extraMessage = GetSlowUploadMessage(message);
            }
            UpdateProgress(status, extraMessage, progress);
        }   // UpdateUploadProgress

        private string GetSlowUploadMessage(string message)
        {
            string extraMessage = string.Empty;
            // Five or more remaining hours add the four-line slow connection text: 7 does, 4 does
            // not, and a non-numeric value is ignored by the catch.
            string strRemainingHours = Util.ParseStatusString(message, FDTFileUpload.FileTransferUpload.HOURS_LEFT_TAG);
            try
            {
                int remainingHours = Int32.Parse(strRemainingHours);
                if (remainingHours >= 5)
                {
                    extraMessage = m_strings.GetString("SLOW_INTERNET") + Environment.NewLine +
                        m_strings.GetString("SLOW_INTERNET2") + Environment.NewLine +
                        m_strings.GetString("SLOW_INTERNET3") + Environment.NewLine +
                        m_strings.GetString("SLOW_INTERNET4");
                }
            }
            catch (Exception)
            {
            }
            return extraMessage;
        }


        private string GetCaseIDMessage()
        {
            string msg = string.Empty;
            // Without a case ID the message is empty and only an error is logged.
            if (m_caseId.Length > 0)
            {
                msg = AFTER_UPLOAD_SUCCESS1;
                msg = msg + m_caseId + ".$";
                msg += AFTER_UPLOAD_SUCCESS2;
                msg += m_custData.EmailID;
                msg += AFTER_UPLOAD_SUCCESS3;
                Logger.WriteToLog("CaseID: " + m_caseId);
            }
            else
            {
                Logger.WriteToFileInfo("Error: No case ID generated after a successful upload.");
            }
            return msg;
        }

        private bool DoPreUploadCheck()
        {
            // Refuses files over 2 GiB (2,147,483,648 bytes) or under 5 KiB (5,120 bytes), each
            // with a message and a tracked reason. A file of exactly either size passes.
            string msg = string.Empty;
            FileInfo fi = new FileInfo(CompanyFileFullPath);

            const double KBYTE = 1024;
            const double MBYTE = KBYTE * KBYTE;
            const double GBYTE = KBYTE * MBYTE;

            if (fi.Length > (GBYTE * 2))
            {
                Logger.WriteToFileInfo("File size " + fi.Length.ToString() + " > 2GB. Upload will not start.");
                GoToScreen(Screen.Upload);
                msg = m_strings.GetString("FILE_TOO_BIG");
                msg = msg + " " + m_strings.GetString("NEED_HELP");
                msg += "QB_DATASERV_FDTCS_FTBIG. ";
                msg += m_strings.GetString("NEED_HELP_LINK");

                UpdateProgress(string.Empty, msg, 0);
                m_tracker.UploadIncompleteReason = "File >2GB";
                return false;
            }
            else if (fi.Length < (KBYTE * 5))
            {
                Logger.WriteToFileInfo("File size " + fi.Length.ToString() + " < 5KB. Upload will not start.");
                GoToScreen(Screen.Upload);
                msg = m_strings.GetString("FILE_TOO_SMALL");
                UpdateProgress(string.Empty, msg, 0);
                m_tracker.UploadIncompleteReason = "File <5KB";
                return false;
            }
            return true;
        }

        private void ShowNoSupportMessage()
        {
            // Uses the validation message when there is one, otherwise the localized
            // no-entitlement text with its help code and link.
            string msg = string.Empty;

            if (m_registrationValidation.Message != null &&
                m_registrationValidation.Message.Length > 0)
            {
                msg = m_registrationValidation.Message;
            }
            if (msg.Length == 0)
            {
                msg = m_strings.GetString("NO_ENTITLEMENT");
                msg = msg + " " + m_strings.GetString("NEED_HELP");
                msg += "QB_DATASERV_FDTCS_ENTFAIL. ";
                msg += m_strings.GetString("NEED_HELP_LINK");
            }
            UpdateProgress(string.Empty, msg, 0);
        }

        private void SaveUploadData()
        {
            // Saves size, offset, session, last write time and customer data so that a later run
            // can resume. Nothing is saved before an upload has created m_ftu.
            try
            {
                if (m_ftu != null)
                {
                    FileInfo fi = new FileInfo(CompanyFileFullPath);
                    m_uploadInfo.FileSize = fi.Length;
                    m_uploadInfo.FileOffset = m_ftu.FileOffset;
                    m_uploadInfo.SessionID = m_ftu.SessionId;
                    m_uploadInfo.LastModifiedDate = fi.LastWriteTime;
                    m_uploadInfo.LastUploadTime = DateTime.Now;
                    m_uploadInfo.CustomerData = m_custData;
                    m_uploadInfo.WriteData();
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog(e.ToString());
            }
        }

        private void DoMetaDataUpload()
        {
            // Builds a record from the upload session, the customer and the file metadata, and
            // sends it to the RecordServiceUrl from the application settings. The returned value
            // becomes m_caseId; a failure is logged and leaves the case ID unchanged.
            GetFileMetaData();

            try
            {
                FDTFileUpload.FDTRequest.FDTRequest resource = new FDTFileUpload.FDTRequest.FDTRequest();
                resource.Url = System.Configuration.ConfigurationManager.AppSettings["RecordServiceUrl"];
                FDTFileUpload.FDTRequest.DSRecord record = new FDTFileUpload.FDTRequest.DSRecord();
                record.SessionId = m_ftu.SessionId;
                record.FirstName = m_custData.FirstName;
                record.LastName = m_custData.LastName;
                record.Email = m_custData.EmailID;
                record.PhoneNumber = m_custData.PhoneNumber;
                record.FileName = m_fileMetaData.FileName;
                record.FileSize = m_fileMetaData.FileSize.ToString();
                record.FileVersion = m_fileMetaData.FileVersion;
                record.FileReleaseNumber = m_fileMetaData.ReleaseNumber;
                record.SKU = m_fileMetaData.QBFlavour;
                record.DBVersion = m_fileMetaData.DBVersion;
                record.FileGUID = m_fileMetaData.FileGUID;
                record.ErrorString = m_fileMetaData.ErrorString;
                record.CRIS_CaseID = m_custData.CaseID;
                m_caseId = resource.CreateRecord(record);
            }
            catch (Exception e)
            {
                Logger.WriteToLog(e.ToString());
            }
        }

        private void GetFileMetaData()
        {
            // Size and name are taken only when the file exists. GUID and database version come
            // from the core only after a successful login; otherwise they are sent empty.
            string fullFilePath = CompanyFileFullPath;

            FileInfo fi = new FileInfo(fullFilePath);
            if (fi.Exists)
            {
                m_fileMetaData.FileSize = fi.Length;
                m_fileMetaData.FileName = fi.Name;
            }
            string fileGUID = "";
            string dbVersion = "";

            if (m_loginSuccess)
            {
                try
                {
                    m_DBCore.GetCFGUIDAndDBVersion(ref fileGUID, ref dbVersion);
                }
                catch (Exception e)
                {
                    Logger.WriteToLog(e.ToString());
                }
            }

            m_fileMetaData.FileVersion = m_fversion;
            m_fileMetaData.ReleaseNumber = m_rnumber;
            m_fileMetaData.QBFlavour = m_qbFlavour;
            m_fileMetaData.FileGUID = fileGUID;
            m_fileMetaData.DBVersion = dbVersion;
        }

        private void GetFileData()
        {
            // Reads version, release and flavour for tracking and the upload record. Parse errors
            // are swallowed, so later fields may stay unset.
            try
            {
                m_DBCore.GetCompanyFileInformation(ref m_fversion, ref m_rnumber);
                m_DBCore.GetCFQBFlavour(ref m_qbFlavour);

                //populate the count semantics here for tracking
                if (!string.IsNullOrEmpty(m_fversion) && m_fversion.Length > 0 && m_fversion.StartsWith("QuickBooks "))
                {
                    // Substring(11) skips the 11-character prefix tested above. A version string
                    // ending in 2012 gives FileMajorVersion 22.
                    m_tracker.FileMajorVersion = Int32.Parse(m_fversion.Substring(11)) - 1990;
                }
                if (!string.IsNullOrEmpty(m_rnumber) && m_rnumber.Length > 0 && m_rnumber.StartsWith("R"))
                {
                    // A release of R7 gives FileMinorVersion 7.
                    m_tracker.FileMinorVersion = Int32.Parse(m_rnumber.Substring(1));
                }
                m_tracker.FileFlavour = m_qbFlavour;
            }
            catch (Exception)
            {
            }
        }

        private void stopProcess(string processName)
        {
            // Kills every process whose name equals processName exactly. ProcessName has no .exe
            // suffix.
            System.Diagnostics.Process[] runningProcesses = System.Diagnostics.Process.GetProcesses();
            for (int i = 0; i <= runningProcesses.GetUpperBound(0); i++)
            {
                if (runningProcesses[i].ProcessName == processName)
                {
                    runningProcesses[i].Kill();
                }
            }
        }   // stopProcess

        public int NumberOfQuickBooks()
        {
            // Creates the product list on first use, so it never returns without a count.
            if (m_qbProducts != null)
            {                
                return m_qbProducts.NumberOfQBVersions;
            }
            m_qbProducts = new Utilities.QBProducts();
            return m_qbProducts.NumberOfQBVersions;
        }

        public void GetAdvancedFixFlags(out bool fix6130, out bool fixDataSync, out bool runNDT,
            out bool remoteHost, out bool localHost, out bool enableNwCheck, out string versionString)
        {
            // Gathers the current options for the Advanced screen. The version string is "V "
            // followed by the assembly version, or empty if reading it fails.
            fix6130 = m_forceFix6130;
            fixDataSync = m_forceDataSyncFix;
            remoteHost = m_remoteHostNDT;
            localHost = m_localHostNDT;
            // For cases like wrong os version or privilege issues and not-admin issues, networkcheckstatus is null.
            // for those cases the the networkcheck should be set to false.
            enableNwCheck = (NetworkCheckStatus != null ? (NetworkCheckStatus.IsAdminUser && NetworkCheckStatus.IsQBInstalled) : true);
            runNDT = RunNDT;
            try
            {
                versionString = "V " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                versionString = string.Empty;
            }
        }

        public String MachineHostName()
        {
            // Returns the host name if known, otherwise the IP address.
            try
            {
                // A null network core or host name lands in the catch and yields an empty string.
                string machineName = m_NWCore.HostName;
                if (machineName.Length > 0)
                {
                    return machineName;
                }
                else if (m_NWCore.IPAddress.Length > 0)
                {
                    return m_NWCore.IPAddress;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("Exception in MachineHostName" + e);
            }
            return "";
        }

        /// <summary>
        /// to decide if file is referencing a local path or remote path [if it is on another machine]
        /// </summary>
        /// <returns></returns>
        public bool IsFileLocal()
        {
            try
            {
                // Defaults to true when reading the flag throws, for example with no network core.
                return m_NWCore.m_isIpAddressLocal;
            }
            catch (Exception e)
            {
                Logger.WriteToLog("exception in IsFileLocal" + e);
            }
            return true;
        }

        /// <summary>
        /// to fill in the information about blocking ports
        /// </summary>
        /// <param name="errString"></param>
        /// <returns></returns>
        public bool GetBlockingPortsInfo(out string errString)
        {
            // Passes straight through to the network core, which fills errString.
            return m_NWCore.GetBlockingPortsInfo(out errString);
        }

        /// <summary>
        /// Uploads the tracking data.
        /// </summary>
        public void CheckDataUpload()
        {
            try
            {
                // Sends tracking data once and is skipped when DataTracked is already set. The
                // license thread gets at most 4 seconds, so the license fields can be filled
                // before sending without delaying shutdown further. Manual UR runs replace the
                // result with FDTErrorCode.
                if (!m_tracker.DataTracked)
                {
                    //to ensure that this doesnt hold too long for license parsing, wait with a timeout to unblock app shutdown.
                    try
                    {
                        if (m_licenseValidateThread != null && m_licenseValidateThread.IsAlive)
                        {
                            m_licenseValidateThread.Join(4000);// no need to check license too long. so wait for 4 seconds.
                            m_licenseValidateThread = null;
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.WriteToLog("exception i =" + e.Message + "stack trace : " + e.StackTrace);
                    }
                    m_tracker.FileName = CompanyFileFullPath;
                    //manual ur request error codes should show up instead of backup, so if manualur is attempted
                    //code will use fdterror code rather than usual backup error codes.
                    if (m_manualUR)
                    {
                        m_tracker.Result = FDTErrorCode;
                    }

                    m_tracker.UpdateTrackingData();
                    m_tracker.DataUpload();
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("exception in getelevationtype =" + e.Message + "stack trace : " + e.StackTrace);
            }
        }

        /// <summary>
        /// The method to check if QB servers are running and restart if they are not.
        /// </summary>
        /// <param name="bRepair">
        /// Whether to attempt restart or just revert status of server on machine is running.
        /// </param>
        /// <returns>
        /// True if any server is not running (or failed to restart) else false
        /// </returns>
        /// <note>To be called after authentication</note>
        private bool QBServersCheck(bool bRepair)
        {
            // Checks every entry of the server list under the service name built from
            // DB_SERVICE_NAME. In repair mode a stopped service gets a start with a 10-second
            // limit; in check mode it counts as not running at once. The display name is the text
            // after the last backslash, so C:\Svc\dbsrv.exe gives dbsrv.exe. An exception for one
            // entry is logged and does not change the result.
            Hashtable h = m_NWCore.GetServerList();
            // True means at least one server is not running, or failed to restart within the
            // 10-second limit.
            bool bAnyNotRunning = false;
            foreach (DictionaryEntry entry in h)
            {
                try
                {
                    string sDBServiceName = string.Format(DB_SERVICE_NAME, entry.Key);
                    ServiceController sc = SvcMgr.GetServiceControlObject(sDBServiceName);
                    int idx = entry.Value.ToString().LastIndexOf("\\", StringComparison.Ordinal);
                    string displayName = entry.Value.ToString().Substring(idx + 1, entry.Value.ToString().Length - idx - 1);
                    if (SvcMgr.isRunning(sc))
                    {
                        Logger.WriteToLog(displayName + " Server Running...");
                    }
                    else
                    {
                        if (bRepair)
                        {
                            Logger.WriteToLog(displayName + " Server not Running...");
                            Logger.WriteToLog("Attempting to restart...");
                            if (SvcMgr.StartService(sc, 10) != SvcMgr.smReturnCodes.Success)
                            {
                                Logger.WriteToLog(displayName + " Failed to restart...");
                                bAnyNotRunning = true;
                            }
                            else
                            {
                                Logger.WriteToLog(displayName + " Successfully restarted...");
                            }

                        }
                        else
                        {
                            Logger.WriteToLog(displayName + " Server not Running...");
                            bAnyNotRunning = true;
                        }
                    }
                }
                catch (Exception)
                {
                    Logger.WriteToLog("Failure while starting/checking Server");
                }
            }
            return bAnyNotRunning;
        }

        //-6150 recovery method: restores the company file from the ADR copy and replays the transaction log files.
        private int RunDbRecoveryMergeSilently()
        {
            // Returns 1 only when replaying at least one transaction log into the ADR copy
            // succeeds. Every other path returns 0 through Cleanup, which removes the core's
            // temporary files and restores the working directory.
            int ret = 0;
            string startOffset = "";
            string errorCodeDetectedDuringFileDiag = m_DBCore.GetResultForTracking();
            Logger.WriteToLog("error Code :" + errorCodeDetectedDuringFileDiag);

            // Database and application processes are ended first, and the working directory is
            // switched to the application folder for the core calls.
            Util.KillDbProc();
            String CurrentWorkingDir = System.IO.Directory.GetCurrentDirectory();

            Logger.WriteToLog("Runing recovery silently....");
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Util.DeleteRunningQBProcs(false);
            Logger.WriteToLog(CompanyFileFullPath + " file is corrupted fully....");

            string tlgInputFileOffset = "";
            string tlg2InputFileOffset = "";
            string tlg2FileOffset = "";
            Utilities.AutoDataRecovery adr = null;
            TlgFileSearch srch = new TlgFileSearch();
            string tlgBackupFile = null;
            string tlg2BackupFile = null;
            string qbwFile = CompanyFileFullPath;
            FileInfo fi = new FileInfo(CompanyFileFullPath);
            string qbwFileDir = fi.DirectoryName;
            Logger.WriteToLog("checking input file status");
            m_statusUpdateDelegate("Checking file status");
            DBRepairCore.DBRepairCore.QBW_FILE_STATE qbwFileHealthChk = m_DBCore.GetFileHealthStatus(CompanyFileFullPath, ref startOffset);
            Logger.WriteToLog(string.Format("file state {0}", qbwFileHealthChk));
            // A valid file needs no hard recovery and goes straight to Cleanup with 0.
            if (qbwFileHealthChk != DBRepairCore.DBRepairCore.QBW_FILE_STATE.VALIDE_QBW_FILE)
            {
                // In the QBW_TLG_FILE state the selected file itself is the primary log, and the
                // log found next to it, or failing that the core's saved log, is the second.
                // Otherwise the found log is primary and the core's log second.
                if (qbwFileHealthChk == DBRepairCore.DBRepairCore.QBW_FILE_STATE.QBW_TLG_FILE)
                {
                    tlgBackupFile = CompanyFileFullPath;//filepath
                    tlg2BackupFile = srch.GetTlgFile(CompanyFileFullPath);//location where tlg file should have been
                    if (tlgBackupFile == null)
                    {
                        tlgBackupFile = m_DBCore.TLG_FileName;
                    }
                    else if (tlg2BackupFile == null)
                    {
                        tlg2BackupFile = m_DBCore.TLG_FileName;
                    }
                    if ((tlgBackupFile == null) && (tlg2BackupFile == null))
                    {
                        Logger.WriteToLog("Tlg file not found ...1");
                        goto Cleanup;
                    }
                }
                else
                {
                    // 100% data corruption case.
                    tlgBackupFile = srch.GetTlgFile(CompanyFileFullPath);
                    if (tlgBackupFile == null)
                    {
                        tlgBackupFile = m_DBCore.TLG_FileName;
                    }
                    else
                    {
                        tlg2BackupFile = m_DBCore.TLG_FileName;
                    }
                    if (tlgBackupFile == null)
                    {
                        Logger.WriteToLog("Tlg file not found...2");
                        goto Cleanup;
                    }
                }
                Logger.WriteToLog("tlg_backupfile name :" + m_DBCore.TLG_FileName);
                // Each candidate's start offset is read. The return value of isValidQBWFile is
                // ignored because only the offsets are compared.
                isValidQBWFile(tlgBackupFile, ref tlgInputFileOffset);
                if (tlg2BackupFile != null)
                {
                    isValidQBWFile(tlg2BackupFile, ref tlg2InputFileOffset);
                    Logger.WriteToLog(string.Format("{0} tlg2 file offset :{1} ", tlg2BackupFile, tlg2InputFileOffset));
                }
                Logger.WriteToLog(string.Format("{0} tlg file offset :{1} ", tlgBackupFile, tlgInputFileOffset));
                if (!string.IsNullOrEmpty(m_DBCore.TLG_FileName))
                {
                    isValidQBWFile(m_DBCore.TLG_FileName, ref tlg2FileOffset);
                    Logger.WriteToLog(string.Format("{0} m_DBCore.TLG_FileName file offset :{1} ", m_DBCore.TLG_FileName, tlg2FileOffset));
                }
                string ValidStartOffset = "";
                try
                {
                    //PIEWS-8078
                    if (string.IsNullOrWhiteSpace(tlgInputFileOffset) &&
                      string.IsNullOrWhiteSpace(tlg2InputFileOffset) &&
                      string.IsNullOrWhiteSpace(tlg2FileOffset))
                    {
                        Logger.WriteToLog("tlg file offset not found");
                        goto Cleanup;
                    }
                    else if (string.IsNullOrEmpty(tlgInputFileOffset) &&
                        string.IsNullOrEmpty(tlg2InputFileOffset) &&
                        string.IsNullOrEmpty(tlg2FileOffset))
                    {
                        goto Cleanup;
                    }
                    else
                    {
                        // An ADR copy must exist, and every candidate log present must share its
                        // start offset. Offsets X, X and X with an ADR copy at X go on to restore;
                        // any log at a different offset stops recovery.
                        adr = new Utilities.AutoDataRecovery(CompanyFileFullPath);
                        adr.CheckForADRFile();
                        if (adr.ADRFound)
                        {
                            isValidQBWFile(adr.ADR_FileFullPath, ref ValidStartOffset);
                            if ((tlgInputFileOffset == ValidStartOffset) && ((tlg2BackupFile == null) || (tlg2InputFileOffset == ValidStartOffset)) &&
                                ((string.IsNullOrEmpty(m_DBCore.TLG_FileName)) || (tlg2FileOffset == ValidStartOffset)) //bugfix: PIEWS-8244
                                )
                            {
                                //maintain
                            }
                            else
                            {
                                Logger.WriteToLog("tlg & adr offset are not matching...");
                                goto Cleanup;
                            }
                        }
                        else
                        {
                            Logger.WriteToLog("ADR file not found");
                            goto Cleanup;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToLog("ADR copy check failed : " + e.Message);
                    goto Cleanup;
                }
                Logger.WriteToLog("trying to restore company file");
                string backupFileTemp = "";
                if (qbwFileHealthChk == DBRepairCore.DBRepairCore.QBW_FILE_STATE.QBW_TLG_FILE)
                {
                    // In the QBW_TLG_FILE state the selected file is first copied into BackupFile,
                    // and that copy becomes the primary log before MakeADRCopyAsMainCompanyFile
                    // runs. The replays then target the file's original path.
                    tlgBackupFile = CopyToBackupFolder(fi.DirectoryName, fi.Name);
                }
                adr.MakeADRCopyAsMainCompanyFile();
                backupFileTemp = string.Format("{0}\\{1}", fi.DirectoryName, fi.Name);
                if (!string.IsNullOrEmpty(backupFileTemp))
                {
                    if (string.IsNullOrEmpty(tlgBackupFile) == false && tlgInputFileOffset == ValidStartOffset)
                    {
                        FileInfo fiTlgBackupFile = new FileInfo(tlgBackupFile);
                        // Only logs above 320 KiB are replayed: Length / 1024 > 320 needs at least
                        // 328,704 bytes. Every qualifying log is replayed, and ret keeps the first
                        // success.
                        if (fiTlgBackupFile.Length / 1024 > 320)
                        {
                            ret = m_DBCore.RecoveryDbUsingTlgFile(backupFileTemp, tlgBackupFile);
                            if (ret == 1)
                            {
                                m_statusUpdateDelegate("Recovered corrupted company file sucessfully");
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(tlg2BackupFile) && tlg2BackupFile != tlgBackupFile && tlg2InputFileOffset == ValidStartOffset)
                    {
                        FileInfo fiTlg2BackupFile = new FileInfo(tlg2BackupFile);
                        if (fiTlg2BackupFile.Length / 1024 > 320)
                        {
                            int tlgRet = m_DBCore.RecoveryDbUsingTlgFile(backupFileTemp, tlg2BackupFile);
                            if (tlgRet == 1 && ret != 1)
                            {
                                m_statusUpdateDelegate("Recovered corrupted company file sucessfully");
                                ret = tlgRet;
                            }
                        }
                    }
                    // The core's saved log is replayed too, unless it is the same path as the
                    // primary log.
                    if ((string.IsNullOrEmpty(m_DBCore.TLG_FileName) == false) && tlgBackupFile != m_DBCore.TLG_FileName && tlg2FileOffset == ValidStartOffset)
                    {
                        FileInfo fiTlg2BackupFile = new FileInfo(m_DBCore.TLG_FileName);
                        if (fiTlg2BackupFile.Length / 1024 > 320)
                        {
                            int tlgRet = m_DBCore.RecoveryDbUsingTlgFile(backupFileTemp, m_DBCore.TLG_FileName);
                            if (tlgRet == 1 && ret != 1)
                            {
                                m_statusUpdateDelegate("Recovered corrupted company file sucessfully");
                                ret = tlgRet;
                            }

                        }
                    }
                }
                if (ret == 1)
                {
                    Logger.WriteToLog("recovered company file sucessfully");
                    // On success the tracker records one problem found and one repaired, with a
                    // suffix on the result, and is sent straight from the worker thread.
                    // DataTracked is cleared before DataUpload and CheckDataUpload run.
                    m_tracker.Result = m_DBCore.GetResultForTracking() + "hrd6150";  
                    m_tracker.FileName = CompanyFileFullPath;
                    m_tracker.ProblemFound = 1;
                    m_tracker.ProblemFixed = 1;
                    m_tracker.DataTracked = false;
                    m_tracker.DataUpload();
                    CheckDataUpload();
                    m_issueRepaired = true;                   
                }
            }
        Cleanup:
            m_DBCore.CleanTempFiles();
            System.IO.Directory.SetCurrentDirectory(CurrentWorkingDir);
            return ret;
        }

        private int isValidQBWFile(string qbwFile, ref string startOffset)
        {
            // Returns 1 only when the file is a valid company file. startOffset is filled in
            // whatever the state is, and callers rely on that offset rather than on the return
            // value.
            if (m_DBCore.GetFileHealthStatus(qbwFile, ref startOffset) == DBRepairCore.DBRepairCore.QBW_FILE_STATE.VALIDE_QBW_FILE)
            {
                return 1;
            }
            return 0;
        }

        private string CopyToBackupFolder(string dstDir, string filename)
        {
            string newFileName = "";
            try
            {
                // Copies into a BackupFile subfolder, created when missing, named with the current
                // long date and time. '/' and ':' become '_' so the name is a valid file name.
                if (!Directory.Exists(dstDir + "\\BackupFile"))
                {
                    Directory.CreateDirectory(dstDir + "\\BackupFile");
                }
                newFileName = string.Format("{0}\\BackupFile\\{1}_{2}_{3}", dstDir, filename, DateTime.Now.ToLongDateString().Replace('/', '_'), DateTime.Now.ToLongTimeString().Replace(':', '_'));
                FileCopy(string.Format("{0}\\{1}", dstDir, filename), newFileName);
            }
            catch (Exception) { }

            // Returns the intended path even if the copy failed, and an empty string only when an
            // exception occurs before the name is built.
            return newFileName;
        }

        private void FileCopy(string srcFile, string dstFile)
        {
            try
            {
                // An existing target is deleted first. A missing source leaves no copy, and errors
                // are swallowed.
                if (File.Exists(dstFile))
                {
                    File.Delete(dstFile);
                }
                if (File.Exists(srcFile))
                {
                    File.Copy(srcFile, dstFile, true);
                }
            }
            catch (Exception) { }
        }

        private bool DeleteFile(string file)
        {
            bool ret = false;
            try
            {
                if (File.Exists(file))
                {
                    // Attributes are cleared so that read-only files can be deleted. The result is
                    // true when the file is gone or never existed, and false only if an exception
                    // occurred.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                ret = true;
            }
            catch (Exception) { }
            return ret;
        }

        #region File Version Validation thread to pupulate fileversion info to file.
        /// <summary>
        /// Waits for the file version validation thread to finish.
        /// </summary>
        public void WaitForQBFileVersionThread()
        {
            // Blocks with no timeout until the version thread started by FileSelected ends. Before
            // any file is selected it returns at once.
            if (m_FileVersionValidateThread != null)
            {
                //wait for v to come out of database/file.
                m_FileVersionValidateThread.Join();
            }
        }

        /// <summary>
        /// To download file version info, just wrapper/call to qb core fev validation method.
        /// </summary>
        private void ValidateQBFileVersion()
        {
            //needs to be set so that on autoipeupgrade upload will happen for user selected file.
            m_NWCore.FileFullName = CompanyFileFullPath;
            // The network core gets the file path and its locality check before the version check
            // runs.
            m_NWCore.isLocalFile();
            // Manual UR runs skip the older-version validation.
            if (m_manualUR == false)
            {
                m_DBCore.ValidateQB2011OlderVersion(CompanyFileFullPath);
            }
        }
        #endregion

        private void DoOpenQuickBooksFile(string qbProName)
        {
            // Starts the first installed product whose name matches exactly, with the company
            // file. CloseAppEvent is raised whether or not a product matched.
            if(m_qbProducts != null)
            {
                foreach(Utilities.QBProducts.InstalledProductElement pro in m_qbProducts.InstalledQBProducts)
                {
                    if(pro.Name.Equals(qbProName))
                    {
                        Logger.WriteToLog(pro.Path);
                        Util.StartProcess(pro.Path, CompanyFileFullPath);
                        break;
                    }
                }
            }
            CloseAppEvent();
        }
    }   // Controller
}   // DBRepairTool
