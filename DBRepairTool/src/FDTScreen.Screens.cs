/*
 * Runs the tool's main window. The constructor makes the controller, hooks its events and sends
 * each of them through OnUIThread, so worker threads never touch the controls directly. Each
 * screen is drawn from a table of title, body and button caption. Message variants are mapped to
 * their base screen, and at most one content panel is made visible. SetScreen records the previous
 * and current screen on the controller before drawing. Input in the panels goes back to the
 * controller as user actions or as settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NetworkRepairCore;
using Utilities;

namespace DBRepairTool
{
    /// <summary>
    /// The tool's window: it shows the screen the Controller asks for and passes the user's
    /// actions on to it.
    /// </summary>
    public partial class FDTScreen
    {
        /// <summary>
        /// Captions for the bottom button; each table entry names one of them as its third text.
        /// </summary>
        private const string NEXT_TEXT = "Next";
        private const string CLOSE_TEXT = "Close";
        private const string OPEN_QB = "Open QuickBooks";
        private const string CONTINUE_TEXT = "Continue";
        private const string CANCEL_TEXT = "Cancel";
        /// <summary>
        /// ProblemFixed and QBFDUpgradeResultScreen share this title.
        /// </summary>
        private const string TOP_TEXT_SUCCESS = "Your company file was repaired.";
        private const string RESUME_UPLOAD = "Resuming the upload...";
        private const string NW_HELP_URL = "http://support.vendor.example/support/network-setup";
        /// <summary>
        /// Shown in gray. isFileSelected tells it apart from a real path by the AppWorkspace color,
        /// not by its text, so the text and the color must be set together.
        /// </summary>
        private const string FILE_PLACEHOLDER = "Browse to your company file";
        // The left margin of the network results' support link and firewall status.
        private const int NETWORK_RESULT_LEFT = 18;

        /// <summary>
        /// The failure bodies are FAILED_TEXT with ADR_TEXT and UPLOAD_TEXT appended. Each appended
        /// text starts with a space so the sentences join.
        /// </summary>
        private const string FAILED_TOP = "We could not repair your company file.";
        private const string FAILED_TEXT = "Restore a recent backup of the company file, or contact support.";
        private const string UPLOAD_TEXT = " You can also send the company file to support.";
        private const string ADR_TEXT = " QuickBooks kept an Auto Data Recovery copy of the file that you can use instead.";

        /// <summary>
        /// Maps a base screen to its title, body and button caption. Every Screen except None and
        /// the four message variants has an entry. An empty body is filled in at display time from
        /// the controller's missing-names result.
        /// </summary>
        private static readonly Dictionary<Screen, string[]> m_screenTexts = new Dictionary<Screen, string[]>
        {
            { Screen.FileSelect, new[] { "Choose your company file", "Browse to the company file (.QBW or .QBA) you want to check, then choose Diagnose File.", CANCEL_TEXT } },
            { Screen.Login, new[] { "Log in to your company file", "Enter the user name and password of the company file's administrator.", CANCEL_TEXT } },
            { Screen.QBUpgradeScreen, new[] { "Your company file will be upgraded", "This company file was made by a QuickBooks older than QuickBooks 2011. The tool upgrades it while it repairs it. Choose Next to go on.", NEXT_TEXT } },
            { Screen.QBFDUpgradeResultScreen, new[] { TOP_TEXT_SUCCESS, "The company file was upgraded. Choose the QuickBooks to open it in.", OPEN_QB } },
            { Screen.DiagnoseRepair, new[] { "Checking your company file", "This can take a while. Please keep the tool open.", CANCEL_TEXT } },
            { Screen.NetworkCheckRepair, new[] { "Checking the network set-up", "This can take a while. Please keep the tool open.", CANCEL_TEXT } },
            { Screen.NoProblem, new[] { "No problems found", "The tool found no problems to repair.", CLOSE_TEXT } },
            { Screen.ProblemFixed, new[] { TOP_TEXT_SUCCESS, "The tool found problems in your company file and repaired them. Choose Open QuickBooks to open the repaired file.", CLOSE_TEXT } },
            { Screen.FixFailed, new[] { FAILED_TOP, FAILED_TEXT, CLOSE_TEXT } },
            { Screen.FixFailedWithUpload, new[] { FAILED_TOP, FAILED_TEXT + UPLOAD_TEXT, CLOSE_TEXT } },
            { Screen.FixFailedWithADR, new[] { FAILED_TOP, FAILED_TEXT + ADR_TEXT, CLOSE_TEXT } },
            { Screen.FixFailedWithADRAndUpload, new[] { FAILED_TOP, FAILED_TEXT + ADR_TEXT + UPLOAD_TEXT, CLOSE_TEXT } },
            { Screen.MissingListFixFailDataSyncErr, new[] { "We could not repair the name lists", "The company file shares its data through data sync. Turn data sync off, then run the tool again.", CLOSE_TEXT } },
            { Screen.MissingListFixFailRebuildErr, new[] { "We could not repair the name lists", "", CLOSE_TEXT } },
            { Screen.MissingListFixFailRebuildErrUpload, new[] { "We could not repair the name lists", "", CLOSE_TEXT } },
            { Screen.CustomerInformation, new[] { "Send your company file to support", "Tell us how to reach you about your company file.", CANCEL_TEXT } },
            { Screen.Upload, new[] { "Uploading your company file", "Please keep the tool open until the upload completes.", CANCEL_TEXT } },
            { Screen.ResumeUpload, new[] { "The upload was stopped", "Choose Resume to go on from where the upload stopped.", CLOSE_TEXT } },
            { Screen.UploadCompleted, new[] { "Your company file was uploaded", "Support has received your company file.", CLOSE_TEXT } },
            { Screen.Advanced, new[] { "Advanced options", "Choose what the tool does with your company file.", CONTINUE_TEXT } },
            { Screen.HostingServer, new[] { "Check the computer that hosts the company file", "Type the name of the computer that hosts the company file, then choose Check.", CANCEL_TEXT } },
            { Screen.QueryUserToShowNetworkResults, new[] { "Check the network set-up", "Does this computer open the company file from another computer?", NEXT_TEXT } },
            { Screen.SharingFolders, new[] { "Share the company file's folder", "Other computers reach the company file through a shared folder. Share the folder now?", NEXT_TEXT } }
        };

        private readonly Controller m_controller;
        private readonly HotKeys m_hotKeys = new HotKeys();
        /// <summary>
        /// Taken once in the constructor. m_controller_TrackDataEvent compares the current status
        /// with it to tell whether a network check has run since start-up.
        /// </summary>
        private readonly NetworkConnectivityStatus m_initialNetworkStatus;
        /// <summary>
        /// Filled by InitWindowsFirewallMessages in the constructor, before any result can be
        /// shown.
        /// </summary>
        private Dictionary<FirewallStatus, String> m_firewallMessages;
        /// <summary>
        /// Replaced by a new list each time network results are shown, then filled by
        /// ParseNetworkResultForDisplay.
        /// </summary>
        private List<string> m_NetworkResultDispParams;
        private int m_resizeHeight;

        /// <summary>
        /// The controls must exist before the controller's events can update them. The box text and
        /// the first screen are set last, after the controller has supplied the last checked file.
        /// </summary>
        public FDTScreen()
        {
            InitializeComponent();
            m_controller = new Controller();
            m_controller.ScreenChangeEvent += m_controller_ScreenChangeEvent;
            // Controller events can come from worker threads, so each handler is wrapped in
            // OnUIThread before it touches a control.
            m_controller.StatusMessageChangeEvent += (sender, e) => OnUIThread(() => ShowStatusMessage(e));
            m_controller.CloseAppEvent += () => OnUIThread(Close);
            m_controller.BringAppFrontEvent += () => OnUIThread(Activate);
            m_controller.TrackDataEvent += () => OnUIThread(m_controller_TrackDataEvent);
            m_controller.CloseBtnGrayOutEvent += () => OnUIThread(() => CancelBtn.Enabled = false);
            // The status made at start-up only says why the network check can't run.
            m_initialNetworkStatus = m_controller.NetworkCheckStatus;
            InitWindowsFirewallMessages();
            // The un-elevated helper is started only when the core exists, the user runs elevated
            // as admin, and the system is Windows 10. isFileSelected relies on it under the same
            // two conditions.
            if (m_controller.m_DBCore != null && m_controller.m_DBCore.IsUserAsEvaluatedAdminPermision && m_controller.m_DBCore.isWin10OS)
            {
                m_controller.m_DBCore.StartEvaluatedProc();
            }
            // With no remembered file, the box holds the gray placeholder; the gray color later
            // marks the text as not a path.
            if (String.IsNullOrEmpty(m_controller.LastCheckedCompanyFile))
            {
                CompanyFileComboBox.Text = FILE_PLACEHOLDER;
                CompanyFileComboBox.ForeColor = SystemColors.AppWorkspace;
            }
            else
            {
                CompanyFileComboBox.Text = m_controller.LastCheckedCompanyFile;
            }
            SetScreen(Screen.FileSelect);
        }

        /// <summary>
        /// Invoke runs the action on the window's thread and blocks the caller until it is done.
        /// Any exception from the action or from Invoke, for example after the window is disposed,
        /// is logged and dropped, so a late event can't break the caller.
        /// </summary>
        private void OnUIThread(Action action)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("FDTScreen update failed: " + e.Message);
            }
        }

        /// <summary>
        /// Shows a screen and records it as the Controller's current one.
        /// </summary>
        private void SetScreen(Screen screen)
        {
            // All three steps run together on the UI thread, even when a worker thread calls.
            // PreviousScreen must take CurrentScreen before it is overwritten; in the other order
            // both would hold the new screen.
            OnUIThread(() =>
            {
                m_controller.PreviousScreen = m_controller.CurrentScreen;
                m_controller.CurrentScreen = screen;
                ActualSetScreen(screen);
            });
        }

        /// <summary>
        /// Shows a screen's controls and texts. A message variant shown alone leaves the current
        /// screen as it was, so its buttons go on acting for that screen.
        /// </summary>
        private void ActualSetScreen(Screen screen)
        {
            // None closes the window instead of drawing. CurrentScreen has already been set to
            // None by SetScreen.
            if (screen == Screen.None)
            {
                Close();
                return;
            }
            // A Screen value added without a table entry throws KeyNotFoundException here.
            string[] texts = m_screenTexts[BaseScreen(screen)];
            // Only the missing-list rebuild screens have an empty body. Theirs becomes the
            // controller's missing-names text followed by the rebuild advice.
            string resultText = texts[1].Length > 0 ? texts[1] : m_controller.DiagResMissingNames + " Rebuild the data in QuickBooks (File > Utilities > Rebuild Data), then run the tool again.";
            SetLabelText(texts[0], resultText);
            SetResultLabel(texts[0], texts[2]);
            // Re-enabled on every screen change, which undoes an earlier CloseBtnGrayOutEvent.
            CancelBtn.Enabled = true;
            // The accept button shows only on ProblemFixed.
            AcceptBtn.Visible = screen == Screen.ProblemFixed;
            // Every panel is hidden first, so each case below leaves at most one visible.
            // NetworkResultPanel stays null until network results are first built, hence the null
            // check.
            foreach (Control panel in new Control[] { FileSelectPanel, LoginPanel, ProgressPanel, NoSuccessPanel, CustomerPanel, UploadPanel,
                AdvancedPanel, HostingPanel, NDTQueryPanel, SharingPanel, UpgradePanel, NetworkResultPanel })
            {
                if (panel != null)
                {
                    panel.Visible = false;
                }
            }
            string name = screen.ToString();
            switch (BaseScreen(screen))
            {
                case Screen.FileSelect:
                    FileSelectMessage.Text = "";
                    FileSelectPanel.Visible = true;
                    break;
                case Screen.Login:
                    // LoginWithMessage adds the error text. Plain Login clears it so an earlier
                    // error doesn't linger.
                    LoginError.Text = screen == Screen.LoginWithMessage ? "The user name or password is not correct. Please try again." : "";
                    LoginPanel.Visible = true;
                    break;
                case Screen.QBUpgradeScreen:
                    // The upgrade notice shows no panel; showing it sets the controller's
                    // auto-upgrade flag.
                    m_controller.autoUpgradeFlag = true;
                    break;
                case Screen.QBFDUpgradeResultScreen:
                    MultiQBComboBox.Items.Clear();
                    // Lists the installed products by name and selects the first one, or none (-1)
                    // when none are installed.
                    foreach (QBProducts.InstalledProductElement product in new QBProducts().InstalledQBProducts)
                    {
                        MultiQBComboBox.Items.Add(product.Name);
                    }
                    MultiQBComboBox.SelectedIndex = MultiQBComboBox.Items.Count > 0 ? 0 : -1;
                    UpgradePanel.Visible = true;
                    break;
                case Screen.DiagnoseRepair:
                case Screen.NetworkCheckRepair:
                    ProgressLabel.Text = "";
                    ProgressPanel.Visible = true;
                    break;
                case Screen.CustomerInformation:
                    CustInfoMessage.Text = "";
                    CustomerPanel.Visible = true;
                    break;
                case Screen.Upload:
                case Screen.ResumeUpload:
                case Screen.UploadCompleted:
                    // The three upload screens share one panel, and Resume shows only on
                    // ResumeUpload.
                    ResumeButton.Visible = screen == Screen.ResumeUpload;
                    UploadPanel.Visible = true;
                    break;
                case Screen.Advanced:
                    ShowAdvancedOptions();
                    break;
                case Screen.HostingServer:
                    // HostingServerWithErrMsg adds the error label to the host panel; plain
                    // HostingServer hides it.
                    HostErrorLabel.Visible = screen == Screen.HostingServerWithErrMsg;
                    HostingPanel.Visible = true;
                    break;
                case Screen.QueryUserToShowNetworkResults:
                    // The Err variant shows the "choose Yes or No" prompt; the plain screen hides
                    // it.
                    NDTQueryError.Visible = screen == Screen.QueryUserToShowNetworkResultsErr;
                    NDTQueryPanel.Visible = true;
                    break;
                case Screen.SharingFolders:
                    SharingPanel.Visible = true;
                    break;
                default:
                    // The screens that report a failed repair offer what their names say.
                    NoSuccessPanel.Visible = name.Contains("Fail");
                    // For FixFailedWithADRAndUpload, the name contains Fail, ends with Upload and
                    // contains ADR, so the panel, the upload link, the ADR button and the ADR time
                    // all show. For MissingListFixFailRebuildErr only the panel and its support
                    // link show. NoProblem and ProblemFixed hide the panel.
                    NoSuccessUploadLink.Visible = name.EndsWith("Upload");
                    UseADRButton.Visible = ADRTimeLabel.Visible = name.Contains("ADR");
                    DataSyncLink.Visible = screen == Screen.MissingListFixFailDataSyncErr;
                    // Cleared here and filled afterwards by an ADRFound status.
                    ADRTimeLabel.Text = "";
                    break;
            }
        }

        /// <summary>
        /// The screen whose texts and controls a screen shares; the message variants add a message.
        /// </summary>
        private static Screen BaseScreen(Screen screen)
        {
            switch (screen)
            {
                case Screen.FileSelectWithMessage: return Screen.FileSelect;
                case Screen.LoginWithMessage: return Screen.Login;
                case Screen.HostingServerWithErrMsg: return Screen.HostingServer;
                case Screen.QueryUserToShowNetworkResultsErr: return Screen.QueryUserToShowNetworkResults;
                default: return screen;
            }
        }

        /// <summary>
        /// Reloads the controller's flags each time this screen shows. Setting Checked raises
        /// CheckedChanged when the value changes, so LocalHostNDTButton's handler, for example,
        /// sends the loaded value back to the controller as a user action.
        /// </summary>
        private void ShowAdvancedOptions()
        {
            bool fix6130, fixDataSync, runNDT, remoteHost, localHost, enableNwCheck;
            string versionString;
            m_controller.GetAdvancedFixFlags(out fix6130, out fixDataSync, out runNDT, out remoteHost, out localHost, out enableNwCheck, out versionString);
            Fix6130CheckBox.Checked = fix6130;
            FixDataSyncCheckBox.Checked = fixDataSync;
            // The network check box can be used only when the controller allows the network check.
            NetworkConnectivityCheckBox.Enabled = enableNwCheck;
            RemoteHostNDTButton.Checked = remoteHost;
            LocalHostNDTButton.Checked = localHost;
            VersionLabel.Text = versionString;
            // Hides a warning left over from an earlier visit to this screen.
            Advance_warning_textbox.Visible = false;
            AdvancedPanel.Visible = true;
        }

        /// <summary>
        /// Takes the path in the company-file box as the file to check. An elevated tool on
        /// Windows 10 can't see the user's mapped drives, so the un-elevated helper qualifies it.
        /// </summary>
        private bool isFileSelected()
        {
            // The gray placeholder color means nothing was typed or chosen, so the placeholder
            // text counts as empty.
            string file = CompanyFileComboBox.ForeColor == SystemColors.AppWorkspace ? "" : CompanyFileComboBox.Text.Trim();
            if (file.Length == 0)
            {
                // The redraw clears FileSelectMessage, so the message must be set after SetScreen.
                SetScreen(Screen.FileSelectWithMessage);
                FileSelectMessage.Text = "Please choose your company file.";
                return false;
            }
            // The path goes to the helper only when the tool runs elevated on Windows 10, the file
            // isn't found as given, and GetFileNWStatus returns true for it. Otherwise the path is
            // used as typed.
            if (m_controller.m_DBCore.IsUserAsEvaluatedAdminPermision && m_controller.m_DBCore.isWin10OS && !File.Exists(file)
                && m_controller.m_DBCore.GetFileNWStatus(file))
            {
                file = m_controller.m_DBCore.GetNWFilePath(file);
            }
            // The working path and the original path both start as the chosen file.
            m_controller.CompanyFileFullPath = file;
            m_controller.orgCompanyFileFullPath = file;
            return true;
        }

        /// <summary>
        /// An empty status keeps the earlier status text, so an update can change only the bar and
        /// the message.
        /// </summary>
        private void UpdateUploadWidgets(string status, int percent, string extraMessage)
        {
            if (status.Length > 0)
            {
                UploadStatusLabel.Text = status;
            }
            // The percent is clamped to the bar's default range of 0 to 100, because Value throws
            // outside it. For example, 130 shows as 100 and -5 as 0.
            UploadProgressBar.Value = Math.Max(0, Math.Min(100, percent));
            UploadMessage.Text = extraMessage;
        }

        /// <summary>
        /// Routes a status to the widgets of the matching screen; a state with no case is ignored.
        /// The message box is modal, so it blocks this thread until the user closes it.
        /// </summary>
        private void ShowStatusMessage(StatusMessageChangeEventArgs e)
        {
            switch (e.State)
            {
                case UpdateState.DiagnoseRepair:
                    ProgressLabel.Text = e.Message;
                    break;
                case UpdateState.ShowUserErrMsg:
                case UpdateState.Recovery:
                    MessageBox.Show(this, e.Message, Text);
                    break;
                case UpdateState.Upload:
                    UpdateUploadWidgets(e.Message, e.Percent, e.ExtraMessage);
                    break;
                case UpdateState.CustomerInformation:
                    CustInfoMessage.Text = e.Message;
                    break;
                case UpdateState.FileSelect:
                    FileSelectMessage.Text = e.Message;
                    break;
                case UpdateState.ADRFound:
                    // Fills the label that the failure screen cleared when it was drawn.
                    ADRTimeLabel.Text = "Auto Data Recovery copy made " + e.Message;
                    break;
            }
        }

        /// <summary>
        /// The Controller's work is done: shows the file's result, and under it the network
        /// results when a network check ran.
        /// </summary>
        private void m_controller_TrackDataEvent()
        {
            m_controller.DoShowDiagnosisScreen();
            // A null status, or the unchanged start-up status, means no network check ran, and
            // only the file result is shown.
            if (m_controller.NetworkCheckStatus != null && m_controller.NetworkCheckStatus != m_initialNetworkStatus)
            {
                // A new list each time keeps the values from an earlier check out of this display.
                m_NetworkResultDispParams = new List<string>();
                ParseNetworkResultForDisplay();
                AddNetworkResultWidgets();
                // The resized NoSuccessPanel reaches below the results' top: they are drawn over it.
                NetworkResultPanel.BringToFront();
            }
        }

        /// <summary>
        /// Once typed into, the box stops counting as the placeholder, and isFileSelected reads its
        /// text.
        /// </summary>
        private void CompanyFileComboBox_TextUpdate(object sender, EventArgs e)
        {
            // What the user types replaces the gray placeholder.
            CompanyFileComboBox.ForeColor = SystemColors.WindowText;
        }

        private void DataSyncLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.ShowDataSycDisableLink);
        }

        private void FileDiagnosisButton_CheckedChanged(object sender, EventArgs e)
        {
            // Sends the box's new state with the action, so unchecking sends false as well.
            m_controller.NotifyUserAction(UserAction.ManualUR, FileDiagnosisButton.Checked);
        }

        private void FullNDTRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Radio buttons raise CheckedChanged both when checked and when cleared, so the
            // controller also hears false when another option is chosen.
            m_controller.NotifyUserAction(UserAction.RunNDT, FullNDTRadioButton.Checked);
        }

        private void LocalHostNDTButton_CheckedChanged(object sender, EventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.LocalHostNDT, LocalHostNDTButton.Checked);
        }

        private void FileDiagnosisOnly_CheckedChanged(object sender, EventArgs e)
        {
            // Set directly on the controller instead of being sent as an action. Because the
            // handler also runs when the option is cleared, the flag follows the selection.
            m_controller.FileDiagnosis = FileDiagnosisOnly.Checked;
        }
    }
}
