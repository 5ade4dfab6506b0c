/*
 * Names the values that the window and its controller pass between them: the kind of background
 * work, the network check to run, the upload stage, the kind of status update, the user's action
 * and the screen to show.
 */
namespace DBRepairTool
{
    public enum BackgroundAction
    {
        DIAGNOSE_REPAIR,
        BACKUP,
        LOGIN,
        DIAGNOSE,
        REPAIRLOGIN,
        RUN_DB_IN_FMODE,
        REPAIR,
        VALIDATE_PROCEDURE_LOGIN_ERROR,
        RUN_HARD_RECOVER_METHOD
    }

    public enum NetworkAction
    {
        TestNetworkIssues,
        RepairNetworkIssues
    }

    public enum UploadState
    {
        NOT_STARTED,
        UPLOADING,
        CHECKING_HASH,
        ERROR,
        HASH_ERROR,
        CANCELLED
    }

    /// <summary>
    /// Chooses which widgets a status message updates. DiagnoseRepair goes to the progress text,
    /// Upload to the progress bar and upload labels, and ShowUserErrMsg and Recovery to a message
    /// box.
    /// </summary>
    public enum UpdateState
    {
        DiagnoseRepair,
        ShowUserErrMsg,
        Upload,
        CustomerInformation,
        FileSelect,
        Recovery,
        ADRFound
    }

    public enum UserAction
    {
        Close,
        Cancel,
        Login,
        UploadFile,
        UploadCustInfo,
        ResumeUpload,
        UseADR,
        ForceFix6130,
        ForceFixDataSync,
        AdvancedFix,
        ViewLog,
        ViewReadMeFile,
        ViewBackupFolder,
        UploadLog,
        SendFeedBack,
        NeedSupport,
        AcceptFixed,
        RunNDT,
        RemoteHostNDT,
        ManualUR,
        LocalHostNDT,
        FixAdvNetworkSharingOptions,
        CheckIfFolderShared,
        ShareCompanyFileFolder,
        ShowDataSycDisableLink,
        ShowFileDiagnosisResult,
        DoNetworkDiagnosis,
        CareAgentUsed,
        QBUpgradeAction,
        OpenUpgradedFile,
        NetworkCheckResult
    }

    /// <summary>
    /// The WithMessage, WithErrMsg and Err values reuse another screen's texts and panel. The
    /// window also reads the words Fail, Upload and ADR in the failure screens' names to choose
    /// their options, so renaming a value changes what that screen shows.
    /// </summary>
    public enum Screen
    {
        None,
        FileSelect,
        FileSelectWithMessage,
        Login,
        LoginWithMessage,
        QBUpgradeScreen,
        QBFDUpgradeResultScreen,
        DiagnoseRepair,
        NoProblem,
        ProblemFixed,
        FixFailed,
        FixFailedWithUpload,
        FixFailedWithADR,
        FixFailedWithADRAndUpload,
        MissingListFixFailDataSyncErr,
        MissingListFixFailRebuildErr,
        MissingListFixFailRebuildErrUpload,
        CustomerInformation,
        Upload,
        ResumeUpload,
        UploadCompleted,
        Advanced,
        NetworkCheckRepair,
        HostingServer,
        HostingServerWithErrMsg,
        QueryUserToShowNetworkResults,
        QueryUserToShowNetworkResultsErr,
        SharingFolders
    }
}
