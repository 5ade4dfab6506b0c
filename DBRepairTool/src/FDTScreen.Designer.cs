using System.Drawing;
using System.Windows.Forms;

namespace DBRepairTool
{
    public partial class FDTScreen
    {
        private Label TopLabel, DiagnosisResultLabel, FileSelectMessage, LoginError, ProgressLabel, ADRTimeLabel;
        private Label UploadStatusLabel, CustInfoMessage, HostErrorLabel, NDTQueryError, VersionLabel;
        private Panel FileSelectPanel, LoginPanel, ProgressPanel, NoSuccessPanel, CustomerPanel, UploadPanel;
        private Panel AdvancedPanel, NDTOptionsPanel, HostingPanel, NDTQueryPanel, SharingPanel, UpgradePanel, BottomPanel;
        private ComboBox CompanyFileComboBox, MultiQBComboBox;
        private Button BrowseButton, DiagnoseButton, LoginButton, UseADRButton, UploadButton, ResumeButton;
        private Button CheckConnectivityButton, AcceptBtn, CancelBtn;
        private TextBox UserNameText, PasswordText, FirstName, LastName, EmailID, PhoneNumber, CaseID;
        private TextBox ErrorInfoTextBox, Advance_warning_textbox, HostNameTextBox;
        private LinkLabel NoSuccessSupportLink, NoSuccessUploadLink, DataSyncLink, NoOptionsSupportLink, NWSettingsHelpLink;
        private CheckBox Fix6130CheckBox, FixDataSyncCheckBox, NetworkConnectivityCheckBox, FileDiagnosisButton;
        private RadioButton FullNDTRadioButton, RemoteHostNDTButton, LocalHostNDTButton, FileDiagnosisOnly;
        private RadioButton NDTQueryRadioBtnYes, NDTQueryRadioBtnNo, ShareFoldersRadioBtnYes, ShareFoldersRadioBtnNo;
        private ProgressBar UploadProgressBar;
        private RichTextBox UploadMessage;
        private OpenFileDialog OpenCompanyFileDialog;

        // Built at run time by ResizeAndSetNetworkResultWidgets.
        private Panel NetworkResultPanel;
        private RichTextBox NetworkResultDetail, NetworkResultSummary;
        private Label NetworkResultSummaryTitle, NetworkResultBody, NetworkResultBodySuffix, NetworkResultBodySuffix1;
        private Label NetworkResultForFirewallPortOpenStatus;
        private LinkLabel NetworkResultSupportLink;

        private static T Place<T>(Control parent, T control, string name, int x, int y, int width, int height, string text) where T : Control
        {
            control.Name = name;
            control.Location = new Point(x, y);
            control.Size = new Size(width, height);
            control.Text = text;
            parent.Controls.Add(control);
            return control;
        }

        private Panel ContentPanel(string name, int height)
        {
            Panel panel = Place(this, new Panel(), name, 0, 110, 600, height, "");
            panel.Visible = false;
            return panel;
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Text = "Company File Repair Tool";
            ClientSize = new Size(600, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Arial", 9.75F);
            StartPosition = FormStartPosition.CenterScreen;
            FormClosing += FDTScreen_FormClosing;

            TopLabel = Place(this, new Label(), "TopLabel", 20, 15, 560, 30, "");
            TopLabel.Font = new Font("Arial", 12F, FontStyle.Bold);
            DiagnosisResultLabel = Place(this, new Label(), "DiagnosisResultLabel", 20, 50, 560, 58, "");

            FileSelectPanel = ContentPanel("FileSelectPanel", 200);
            Place(FileSelectPanel, new Label(), "CompanyFileLabel", 20, 10, 400, 20, "Company file:");
            CompanyFileComboBox = Place(FileSelectPanel, new ComboBox(), "CompanyFileComboBox", 20, 32, 430, 24, "");
            CompanyFileComboBox.TextUpdate += CompanyFileComboBox_TextUpdate;
            BrowseButton = Place(FileSelectPanel, new Button(), "BrowseButton", 460, 31, 110, 26, "Browse...");
            BrowseButton.Click += BrowseButton_Click;
            DiagnoseButton = Place(FileSelectPanel, new Button(), "DiagnoseButton", 20, 70, 200, 30, "Diagnose File");
            DiagnoseButton.Click += DiagnoseButton_Click;
            FileSelectMessage = Place(FileSelectPanel, new Label(), "FileSelectMessage", 20, 110, 550, 60, "");
            FileSelectMessage.ForeColor = Color.Maroon;

            LoginPanel = ContentPanel("LoginPanel", 200);
            Place(LoginPanel, new Label(), "UserNameLabel", 20, 12, 170, 20, "Admin user name:");
            UserNameText = Place(LoginPanel, new TextBox(), "UserNameText", 200, 10, 250, 24, "");
            Place(LoginPanel, new Label(), "PasswordLabel", 20, 47, 170, 20, "Password:");
            PasswordText = Place(LoginPanel, new TextBox(), "PasswordText", 200, 45, 250, 24, "");
            PasswordText.PasswordChar = '*';
            LoginButton = Place(LoginPanel, new Button(), "LoginButton", 200, 85, 120, 30, "Log In");
            LoginButton.Click += LoginButton_Click;
            LoginError = Place(LoginPanel, new Label(), "LoginError", 20, 125, 550, 40, "");
            LoginError.ForeColor = Color.Maroon;

            ProgressPanel = ContentPanel("ProgressPanel", 200);
            ProgressLabel = Place(ProgressPanel, new Label(), "ProgressLabel", 20, 10, 560, 80, "");

            NoSuccessPanel = ContentPanel("NoSuccessPanel", 90);
            NoSuccessSupportLink = Place(NoSuccessPanel, new LinkLabel(), "NoSuccessSupportLink", 20, 0, 260, 20, "Contact support");
            NoSuccessSupportLink.LinkClicked += NoSuccessSupportLink_LinkClicked;
            NoSuccessUploadLink = Place(NoSuccessPanel, new LinkLabel(), "NoSuccessUploadLink", 20, 22, 260, 20, "Send your company file to support");
            NoSuccessUploadLink.LinkClicked += NoSuccessUploadLink_LinkClicked;
            DataSyncLink = Place(NoSuccessPanel, new LinkLabel(), "DataSyncLink", 20, 44, 260, 20, "How to turn off data sync");
            DataSyncLink.LinkClicked += DataSyncLink_LinkClicked;
            UseADRButton = Place(NoSuccessPanel, new Button(), "UseADRButton", 300, 0, 270, 28, "Use the Auto Data Recovery copy");
            UseADRButton.Click += UseADRButton_Click;
            ADRTimeLabel = Place(NoSuccessPanel, new Label(), "ADRTimeLabel", 300, 32, 270, 40, "");

            CustomerPanel = ContentPanel("CustomerPanel", 280);
            FirstName = CustomerField("First name:", "FirstName", 0);
            LastName = CustomerField("Last name:", "LastName", 1);
            EmailID = CustomerField("E-mail:", "EmailID", 2);
            PhoneNumber = CustomerField("Phone (10 digits):", "PhoneNumber", 3);
            PhoneNumber.KeyPress += PhoneNumber_KeyPress;
            CaseID = CustomerField("Case ID (if you have one):", "CaseID", 4);
            UploadButton = Place(CustomerPanel, new Button(), "UploadButton", 200, 160, 120, 30, "Upload");
            UploadButton.Click += UploadButton_Click;
            CustInfoMessage = Place(CustomerPanel, new Label(), "CustInfoMessage", 20, 200, 550, 40, "");

            UploadPanel = ContentPanel("UploadPanel", 280);
            UploadStatusLabel = Place(UploadPanel, new Label(), "UploadStatusLabel", 20, 5, 560, 40, "");
            UploadProgressBar = Place(UploadPanel, new ProgressBar(), "UploadProgressBar", 20, 50, 560, 20, "");
            UploadMessage = Place(UploadPanel, new RichTextBox(), "UploadMessage", 20, 80, 560, 120, "");
            UploadMessage.ReadOnly = true;
            UploadMessage.BorderStyle = BorderStyle.None;
            UploadMessage.BackColor = Color.White;
            UploadMessage.LinkClicked += UploadMessage_LinkClicked;
            ResumeButton = Place(UploadPanel, new Button(), "ResumeButton", 20, 210, 120, 30, "Resume");
            ResumeButton.Click += ResumeButton_Click;

            AdvancedPanel = ContentPanel("AdvancedPanel", 285);
            Fix6130CheckBox = Place(AdvancedPanel, new CheckBox(), "Fix6130CheckBox", 20, 0, 540, 22, "Force the fix for error -6130");
            Fix6130CheckBox.CheckedChanged += Fix6130CheckBox_CheckedChanged;
            FixDataSyncCheckBox = Place(AdvancedPanel, new CheckBox(), "FixDataSyncCheckBox", 20, 22, 540, 22, "Fix the data sync (column order) problems");
            FixDataSyncCheckBox.CheckedChanged += FixDataSyncCheckBox_CheckedChanged;
            FileDiagnosisButton = Place(AdvancedPanel, new CheckBox(), "FileDiagnosisButton", 20, 44, 540, 22, "Recover the company file by hand, for the QuickBooks error:");
            FileDiagnosisButton.CheckedChanged += FileDiagnosisButton_CheckedChanged;
            ErrorInfoTextBox = Place(AdvancedPanel, new TextBox(), "ErrorInfoTextBox", 40, 68, 300, 24, "Type in the QuickBooks error code");
            NetworkConnectivityCheckBox = Place(AdvancedPanel, new CheckBox(), "NetworkConnectivityCheckBox", 20, 98, 540, 22, "Check the network set-up:");
            NetworkConnectivityCheckBox.CheckedChanged += NetworkConnectivityCheckBox_CheckedChanged;
            NDTOptionsPanel = Place(AdvancedPanel, new Panel(), "NDTOptionsPanel", 40, 120, 540, 92, "");
            FullNDTRadioButton = NDTOption("FullNDTRadioButton", 0, "Check the company file and the network");
            FullNDTRadioButton.CheckedChanged += FullNDTRadioButton_CheckedChanged;
            RemoteHostNDTButton = NDTOption("RemoteHostNDTButton", 1, "Check the computer that hosts the company file, by its name");
            RemoteHostNDTButton.CheckedChanged += RemoteHostNDTButton_CheckedChanged;
            LocalHostNDTButton = NDTOption("LocalHostNDTButton", 2, "Check this computer as the host of the company file");
            LocalHostNDTButton.CheckedChanged += LocalHostNDTButton_CheckedChanged;
            FileDiagnosisOnly = NDTOption("FileDiagnosisOnly", 3, "Check the company file only");
            FileDiagnosisOnly.CheckedChanged += FileDiagnosisOnly_CheckedChanged;
            Advance_warning_textbox = Place(AdvancedPanel, new TextBox(), "Advance_warning_textbox", 20, 215, 550, 22,
                "Choose the manual recovery or the check of the hosting computer to continue.");
            Advance_warning_textbox.ReadOnly = true;
            Advance_warning_textbox.BorderStyle = BorderStyle.None;
            Advance_warning_textbox.ForeColor = Color.Maroon;
            Advance_warning_textbox.Visible = false;
            NoOptionsSupportLink = Place(AdvancedPanel, new LinkLabel(), "NoOptionsSupportLink", 20, 240, 200, 20, "Contact support");
            NoOptionsSupportLink.LinkClicked += NoOptionsSupportLink_LinkClicked;
            VersionLabel = Place(AdvancedPanel, new Label(), "VersionLabel", 400, 240, 180, 20, "");

            HostingPanel = ContentPanel("HostingPanel", 200);
            Place(HostingPanel, new Label(), "HostNameLabel", 20, 10, 550, 20, "Name of the computer that hosts the company file:");
            HostNameTextBox = Place(HostingPanel, new TextBox(), "HostNameTextBox", 20, 35, 300, 24, "");
            CheckConnectivityButton = Place(HostingPanel, new Button(), "CheckConnectivityButton", 330, 33, 120, 28, "Check");
            CheckConnectivityButton.Click += CheckConnectivityButton_Click;
            HostErrorLabel = Place(HostingPanel, new Label(), "HostErrorLabel", 20, 70, 550, 40, "Please enter a valid computer name or IP address.");
            HostErrorLabel.ForeColor = Color.Maroon;

            NDTQueryPanel = ContentPanel("NDTQueryPanel", 200);
            NDTQueryRadioBtnYes = Place(NDTQueryPanel, new RadioButton(), "NDTQueryRadioBtnYes", 20, 5, 550, 22, "Yes, this computer opens the company file from another computer");
            NDTQueryRadioBtnNo = Place(NDTQueryPanel, new RadioButton(), "NDTQueryRadioBtnNo", 20, 30, 550, 22, "No, this computer hosts the company file");
            NDTQueryError = Place(NDTQueryPanel, new Label(), "NDTQueryError", 20, 60, 550, 20, "Please choose Yes or No.");
            NDTQueryError.ForeColor = Color.Maroon;

            SharingPanel = ContentPanel("SharingPanel", 200);
            ShareFoldersRadioBtnYes = Place(SharingPanel, new RadioButton(), "ShareFoldersRadioBtnYes", 20, 5, 550, 22, "Yes, share the folder");
            ShareFoldersRadioBtnNo = Place(SharingPanel, new RadioButton(), "ShareFoldersRadioBtnNo", 20, 30, 550, 22, "No, not now");
            NWSettingsHelpLink = Place(SharingPanel, new LinkLabel(), "NWSettingsHelpLink", 20, 60, 400, 20, "Advanced sharing settings");
            NWSettingsHelpLink.LinkClicked += NWSettingsHelpLink_LinkClicked;

            UpgradePanel = ContentPanel("UpgradePanel", 200);
            Place(UpgradePanel, new Label(), "UpgradeLabel", 20, 10, 550, 20, "Open the upgraded company file in:");
            MultiQBComboBox = Place(UpgradePanel, new ComboBox(), "MultiQBComboBox", 20, 35, 300, 24, "");
            MultiQBComboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            BottomPanel = Place(this, new Panel(), "BottomPanel", 0, 400, 600, 60, "");
            AcceptBtn = Place(BottomPanel, new Button(), "AcceptBtn", 320, 15, 130, 30, "Open QuickBooks");
            AcceptBtn.Click += AcceptBtn_Click;
            CancelBtn = Place(BottomPanel, new Button(), "CancelBtn", 460, 15, 120, 30, "Cancel");
            CancelBtn.Click += CancelBtn_Click;

            OpenCompanyFileDialog = new OpenFileDialog();
            OpenCompanyFileDialog.Title = "QuickBooks desktop company file";
            ResumeLayout(false);
        }

        private TextBox CustomerField(string label, string name, int row)
        {
            Place(CustomerPanel, new Label(), name + "Label", 20, 5 + row * 30, 175, 20, label);
            return Place(CustomerPanel, new TextBox(), name, 200, 3 + row * 30, 250, 24, "");
        }

        private RadioButton NDTOption(string name, int row, string text)
        {
            RadioButton option = Place(NDTOptionsPanel, new RadioButton(), name, 0, row * 23, 540, 22, text);
            option.Enabled = false;
            return option;
        }
    }
}
