/*
 * Turns the controller's network check results into problem messages, lays those messages out in a
 * results panel, and handles the form's button, link, checkbox and key events. Nearly every
 * handler sends a UserAction to m_controller through NotifyUserAction. Handlers choose what to do
 * from the controller's CurrentScreen and from the text the shared cancel button currently shows.
 * ParseNetworkResultForDisplay appends lines to m_NetworkResultDispParams, and
 * ResizeAndSetNetworkResultWidgets later reads that list to build the panel and grow the form. The
 * parser must therefore run before the panel is built, or the panel reports that no problems were
 * found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DBRepairCore;
using NetworkRepairCore;
using Utilities;
using System.ServiceProcess;
using System.IO.Compression;
using System.Diagnostics;
using File = System.IO.File;
using Directory = System.IO.Directory;


namespace DBRepairTool
{
    public partial class FDTScreen : System.Windows.Forms.Form
    {
        /// <summary>
        /// Appends one message per detected network problem to m_NetworkResultDispParams and never
        /// clears the list first, so calling it twice repeats every message. It adds nothing when
        /// NetworkCheckStatus is null or when FileDiagnosis is true. Many checks are skipped when
        /// the network core is in workstation mode, because those checks only apply to the machine
        /// that hosts the file.
        /// </summary>
        private void ParseNetworkResultForDisplay()
        {
            // network_loc is a sentence ending and sharing is a phrase, both appended to messages.
            // When the file is remote but the host name is empty, both stay empty and messages
            // name no location.
            string network_loc = "";
            string sharing = "";
            if (!m_controller.IsFileLocal())
            {
                if (m_controller.MachineHostName().Length > 0)
                {
                    network_loc = " on \'" + m_controller.MachineHostName() + "\'.";
                    sharing = "on \'" + m_controller.MachineHostName() + "\'.";
                }
            }
            else
            {
                network_loc = " on this computer.";
                sharing = "on this computer.";
            }

            if (m_controller.NetworkCheckStatus != null)
            {
                if (!m_controller.FileDiagnosis)
                {
                    // For a remote hosting server, the hosting-mode, folder-writable and
                    // folder-shared checks are skipped entirely.
                    if (!m_controller.NetworkCheckStatus.RemoteHostingServer)//RemoteHostingServer
                    {
                        // Hosting mode being off is reported only outside workstation mode.
                        if (!m_controller.NetworkCheckStatus.HostingMode && !m_controller.m_NWCore.IsWorkStation())
                        {
                            m_NetworkResultDispParams.Add("* Hosting Mode is OFF.");
                        }

                        if (!m_controller.NetworkCheckStatus.FileDirWritable)
                        {
                            m_NetworkResultDispParams.Add("* Folder containing company file is not writable  " + sharing);
                        }
                       
                        if (!m_controller.m_NWCore.IsWorkStation() && !m_controller.NetworkCheckStatus.IsCompanyFileFolderShared)
                        {
                            m_NetworkResultDispParams.Add("* Folder containing company file is not shared.");
                        }
                           
                    }

                    // Connectivity is reported in every mode, unlike the reverse-lookup check
                    // below, which is skipped for workstations.
                    if (!m_controller.NetworkCheckStatus.NetworkConnectivity)
                    {
                        m_NetworkResultDispParams.Add("* No network connectivity.");
                    }

                    if (!m_controller.NetworkCheckStatus.ReverseIPLookup && !m_controller.m_NWCore.IsWorkStation())
                    {
                        m_NetworkResultDispParams.Add("* Network problem: IP reverse lookup has failed.");
                    }

                    // Before reporting a stopped monitor service, this block tries to start it.
                    // The problem is listed only if the service is still not running after the
                    // start attempt, or if no service controller could be obtained.
                    if ((m_controller.NetworkCheckStatus.PortFinderService == ConnectivityStatus.NotRunning) && !m_controller.m_NWCore.IsWorkStation())
                    {
                        // Just start this service for convenience
                        ServiceController svcController = SvcMgr.GetServiceControlObject("QBCFMonitorService");
                        if (null != svcController)
                        {
                            // Query the status, start the service only if it is not already running.
                            if (!SvcMgr.isRunning(svcController))
                            {
                                // The start call passes 500 through to SvcMgr unchanged, and the
                                // status is queried again right after it returns.
                                SvcMgr.StartService(svcController, 500);
                            }

                            // check again, if still not running then report problem
                            if (!SvcMgr.isRunning(svcController))
                            {
                                m_NetworkResultDispParams.Add("* QBCFMonitorService not running" + network_loc);
                            }
                        }
                        else
                        {
                            // A null controller means the service lookup failed, so the service is
                            // reported as not running without any start attempt.
                            m_NetworkResultDispParams.Add("* QBCFMonitorService not running" + network_loc);
                        }
                    }

                    // When the database service can't be reached, the message depends on the mode.
                    // The server names the local service, while a workstation tells a down server
                    // apart from an unreachable host by using HostIsReachable.
                    if (!m_controller.NetworkCheckStatus.DBServiceReachable)
                    {
                        if (!m_controller.m_NWCore.IsWorkStation())
                        {
                            m_NetworkResultDispParams.Add("* QBDBMgrN not running" + network_loc);
                        }
                        else
                        {
                            if (m_controller.NetworkCheckStatus.HostIsReachable)
                            {
                                m_NetworkResultDispParams.Add("* QBDBServer unreachable, Looks like QBDBServer is down. Order " +
                                    "to resolve this issue, please run this tool on the Server machine.");
                            }
                            else
                            {
                                m_NetworkResultDispParams.Add("* Server/Host machine is down, Please check the Server/Host machine status");
                            }
                        }
                    }

                    // Only these three firewall states produce a message, and each one's text
                    // comes from the m_firewallMessages lookup. Any other state adds nothing.
                    if ((m_controller.NetworkCheckStatus.WindowsFirewall == FirewallStatus.BlocksQB) ||
                        (m_controller.NetworkCheckStatus.WindowsFirewall == FirewallStatus.DontKnow) ||
                        (m_controller.NetworkCheckStatus.WindowsFirewall == FirewallStatus.Internal))
                    {
                        m_NetworkResultDispParams.Add(GetWindowsFirewallMessage(m_controller.NetworkCheckStatus.WindowsFirewall));
                    }

                    // Each third-party firewall name becomes its own line, for example "X" gives
                    // "* X on this computer and may be blocking QuickBooks."
                    if (null != m_controller.NetworkCheckStatus.ThirdPartyFirewall)
                    {
                        foreach (string s in m_controller.NetworkCheckStatus.ThirdPartyFirewall)
                        {
                            m_NetworkResultDispParams.Add("* " + s + " on this computer and may be blocking QuickBooks.");
                        }
                    }

                    // On the server, each port status string is listed as it is. On a workstation,
                    // any non-null list collapses to a single message telling the user to run the
                    // tool on the server.
                    if (null != m_controller.NetworkCheckStatus.PortsStatus)
                    {
                        if (!m_controller.m_NWCore.IsWorkStation())
                        {
                            foreach (string s in m_controller.NetworkCheckStatus.PortsStatus)
                            {
                                m_NetworkResultDispParams.Add("* " + s);
                            }
                        }
                        else
                        {
                            m_NetworkResultDispParams.Add("* QB Server ports are down, please run this tool in the Server machine.");
                        }
                    }

                    string strBlockingPorts = "";
                    // A false return from GetBlockingPortsInfo means blocking ports were found,
                    // and the out string holds their description.
                    if (!m_controller.GetBlockingPortsInfo(out strBlockingPorts))
                    {
                        m_NetworkResultDispParams.Add("*" + strBlockingPorts);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the results panel only when the message list exists. With a null list, no widgets
        /// are created and the form keeps its size.
        /// </summary>
        private void AddNetworkResultWidgets()
        {
            if (m_NetworkResultDispParams != null)
            {
                ResizeAndSetNetworkResultWidgets(m_NetworkResultDispParams.Count);
            }
        }

        /// <summary>
        /// Creates a fresh set of result controls on every call. It fills them from
        /// m_NetworkResultDispParams, stacks them vertically, then moves BottomPanel down and
        /// enlarges the form by however much the panel extends past BottomPanel's top.
        /// </summary>
        private void ResizeAndSetNetworkResultWidgets(int count)
        {
            NetworkResultDetail = new RichTextBox();
            NetworkResultPanel = new Panel();
            NetworkResultSummary = new RichTextBox();
            NetworkResultSummaryTitle = new Label();
            NetworkResultBody = new Label();
            NetworkResultBodySuffix = new Label();
            NetworkResultBodySuffix1 = new Label();
            NetworkResultSupportLink = new LinkLabel();
            NetworkResultForFirewallPortOpenStatus = new Label();

            NetworkResultDetail.BackColor = Color.White;
            NetworkResultDetail.ForeColor = Color.Maroon;
            NetworkResultDetail.BorderStyle = BorderStyle.None;
            NetworkResultDetail.Location = new System.Drawing.Point(25, 100);
            NetworkResultDetail.MaxLength = 10;
            NetworkResultDetail.Name = "NetworkResultDetail";
            NetworkResultDetail.ScrollBars = RichTextBoxScrollBars.None;
            // The width is 545 - 27 = 518 pixels, and the height starts at 20. The loop below adds
            // 20 pixels per message.
            NetworkResultDetail.Size = new Size(545 - 27, 20);
            NetworkResultDetail.TabIndex = 221;
            NetworkResultDetail.Text = "";
            NetworkResultDetail.ReadOnly = true;
            // 
            // NetworkResultSupportLink
            // 
            NetworkResultSupportLink.Location = new Point(NETWORK_RESULT_LEFT, 85+5);
            NetworkResultSupportLink.Name = "NetworkResultSupportLink";
            NetworkResultSupportLink.Size = new System.Drawing.Size(545 - 27, 40);
            NetworkResultSupportLink.AutoSize = true;
            NetworkResultSupportLink.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            NetworkResultSupportLink.Text = "See how to fix these problems";
            // The link is attached to the panel only when there is at least one problem. It opens
            // the network help page.
            NetworkResultSupportLink.LinkClicked += new LinkLabelLinkClickedEventHandler(NetworkResultSummary_LinkClicked);
            // 
            // NetworkResultPanel
            // 
            NetworkResultPanel.Controls.Add(NetworkResultSummaryTitle);
            NetworkResultPanel.Controls.Add(NetworkResultBody);
            NetworkResultPanel.Controls.Add(NetworkResultBodySuffix);
            NetworkResultPanel.Controls.Add(NetworkResultBodySuffix1);
            NetworkResultPanel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            NetworkResultPanel.Name = "NetworkResultPanel";
            NetworkResultPanel.Size = new System.Drawing.Size(570, 150);
            NetworkResultPanel.TabIndex = 223;
            NetworkResultPanel.Visible = true;
            NetworkResultPanel.BackColor = Color.White;

            // NetworkResultSummary
            NetworkResultSummary.BackColor = Color.White;
            NetworkResultSummary.BorderStyle = BorderStyle.None;
            NetworkResultSummary.ScrollBars = RichTextBoxScrollBars.None;
            NetworkResultSummary.Location = new System.Drawing.Point(20, 24);
            NetworkResultSummary.Name = "NetworkResultSummary";
            NetworkResultSummary.Size = new System.Drawing.Size(552, 10);
            NetworkResultSummary.TabIndex = 220;
            NetworkResultSummary.MaxLength = 10;

            NetworkResultSummaryTitle.Location = new Point(20, 10);
            NetworkResultSummaryTitle.Name = "NetworkResultSummaryTitle";
            NetworkResultSummaryTitle.Size = new System.Drawing.Size(552, 30);
            NetworkResultSummaryTitle.AutoSize = true;
            NetworkResultSummaryTitle.Font = new System.Drawing.Font("Arial", 10.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            NetworkResultSummaryTitle.TabIndex = 220;
            NetworkResultSummaryTitle.Text = "";

            NetworkResultBody.Location = new System.Drawing.Point(20, 34);
            NetworkResultBody.Name = "NetworkResultBody";
            NetworkResultBody.AutoSize = true;
            NetworkResultBody.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            NetworkResultBody.TabIndex = 220;
            NetworkResultBody.Text = "";

            NetworkResultBodySuffix.Location = new Point(275, 34);
            NetworkResultBodySuffix.Name = "NetworkResultBodySuffix";
            NetworkResultBodySuffix.AutoSize = true;
            NetworkResultBodySuffix.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            NetworkResultBodySuffix.TabIndex = 220;
            NetworkResultBodySuffix.Text = "";

            // This third text line sits at Y = 34 + 20 + 10 + 1 = 65, below the body and first
            // suffix lines, which share Y = 34.
            NetworkResultBodySuffix1.Location = new Point(20, 34 + 20 + 10 + 1);
            NetworkResultBodySuffix1.Name = "NetworkResultBodySuffix1";
            NetworkResultBodySuffix1.AutoSize = true;
            NetworkResultBodySuffix1.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            NetworkResultBodySuffix1.TabIndex = 220;
            NetworkResultBodySuffix1.Text = "";

            // The starting Y of 120 is provisional. The loop moves this label relative to the
            // support link each time it adds a message.
            NetworkResultForFirewallPortOpenStatus.Location = new Point(NETWORK_RESULT_LEFT, 120);
            NetworkResultForFirewallPortOpenStatus.Name = "NetworkResultForFirewallPortOpenStatus";
            NetworkResultForFirewallPortOpenStatus.Size = new System.Drawing.Size(545 - 27, 40);
            NetworkResultForFirewallPortOpenStatus.AutoSize = false;
            NetworkResultForFirewallPortOpenStatus.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            NetworkResultForFirewallPortOpenStatus.Text = "";
            NetworkResultForFirewallPortOpenStatus.ForeColor = Color.Green;


            // In network-only mode the title is always a heading. In the combined file-and-network
            // mode, the title stays empty unless the top label shows something other than the
            // success text, and then it becomes a reminder in a smaller bold font.
            if (!m_controller.m_bOptionFileAndNetwork)
            {
                this.NetworkResultSummaryTitle.Text = "Here's what we found:";
            }
            else
            {
                if (this.TopLabel.Text != TOP_TEXT_SUCCESS)
                {
                    this.NetworkResultSummaryTitle.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                    this.NetworkResultSummaryTitle.Text = "Note: Be sure to run File Doctor again after restoring your backup";

                }
            }

            // With no problems, only the success body is shown, and the detail box, support link
            // and firewall label are never added to the panel.
            if (count == 0)
            {
                this.NetworkResultBody.Text = "\nEverything is set up correctly for accessing your company file from other " +
                "\ncomputers on the network.";
            }
            else
            {
                if (!m_controller.m_bOptionFileAndNetwork)
                {
                    this.NetworkResultBody.Text = "\nRepair the following network problems ";
                    this.NetworkResultBodySuffix.Text = "\nbefore accessing your company file from";
                    this.NetworkResultBodySuffix1.Text = "other computers on the network.";
                }
                else 
                {
                    this.NetworkResultBody.Text = "\nRepair the following network problems ";
                    this.NetworkResultBodySuffix.Text = "\nbefore accessing your company file from";
                    this.NetworkResultBodySuffix1.Text = "other computers on the network.";
                }
                    
                // Each message grows both the detail box and the panel by 20 pixels and is also
                // written to the log. For 3 messages, the detail box goes from 20 to 80 pixels
                // high and the panel from 150 to 210. The panel then gets 30 more after the loop,
                // reaching 240.
                foreach (string Result in m_NetworkResultDispParams)
                {
                    NetworkResultDetail.Size = new System.Drawing.Size(NetworkResultDetail.Width, NetworkResultDetail.Height + 20);
                    NetworkResultPanel.Size = new Size(NetworkResultPanel.Width, NetworkResultPanel.Height + 20);
                    NetworkResultDetail.AppendText(Result + Environment.NewLine);
                    //Adding the network result to logs file
                    Logger.WriteToFileInfo(Result);
                    // This keeps the link 10 pixels under the detail box's bottom edge. With 3
                    // messages that is 100 + 80 + 10 = 190.
                    NetworkResultSupportLink.Location = new Point(NetworkResultSupportLink.Location.X, NetworkResultDetail.Height + NetworkResultDetail.Location.Y + 10);
                    NetworkResultForFirewallPortOpenStatus.Location = new Point(NetworkResultForFirewallPortOpenStatus.Location.X, NetworkResultSupportLink.Height + NetworkResultSupportLink.Location.Y - 20);
                }
                // Added for network result status
                NetworkResultPanel.Size = new Size(NetworkResultPanel.Width, NetworkResultPanel.Height + 30);



                // The firewall exception status text is shown in green just above where the
                // support link ends.
                NetworkResultForFirewallPortOpenStatus.Text = m_controller.NetworkCheckStatus.FirewallExceptionStatus;
                NetworkResultPanel.Controls.Add(this.NetworkResultForFirewallPortOpenStatus);

                NetworkResultPanel.Controls.Add(NetworkResultDetail);
                NetworkResultPanel.Controls.Add(NetworkResultSupportLink);
            }
            // The no-success panel is fixed at 570 by 200 pixels, and that 200 matches the Y
            // offset used for the network panel in combined mode below.
            NoSuccessPanel.Size = new Size(570, 200);
            NoSuccessPanel.ResumeLayout(false);
            NoSuccessPanel.SuspendLayout();

            this.Controls.Add(NetworkResultPanel);
            NetworkResultPanel.ResumeLayout(false);
            NetworkResultPanel.SuspendLayout();


            // In network-only mode, the panel sits at the top and its height is recomputed from
            // the detail box, which overrides the growth done in the loop. With 3 messages that is
            // 100 + 80 + 50 = 230, and with none it is 100 + 20 + 50 = 170.
            if (!m_controller.m_bOptionFileAndNetwork)
            {
                Point ptSResultDetail = NetworkResultDetail.Location;
                int nHeight = ptSResultDetail.Y + NetworkResultDetail.Height + 50;

                NetworkResultPanel.Size = new Size(570, nHeight);
                NetworkResultPanel.Location = new System.Drawing.Point(0, 0);

                this.m_resizeHeight = this.NetworkResultPanel.Height - this.BottomPanel.Location.Y;
            }
            else
            {
                // In combined mode, the panel is placed under the 200-pixel file-results area, so
                // that offset is counted when measuring overlap with BottomPanel.
                NetworkResultPanel.Location = new System.Drawing.Point(0, 200);
                this.m_resizeHeight = this.NetworkResultPanel.Height + 200 - this.BottomPanel.Location.Y;
            }
            
            // The form only ever grows here. If the panel ends above BottomPanel, the size and
            // positions are left as they are.
            if (this.m_resizeHeight > 0)
            {
                this.Size = new System.Drawing.Size(this.Size.Width, this.Size.Height + this.m_resizeHeight);
                this.BottomPanel.Location = new Point(this.BottomPanel.Location.X, this.BottomPanel.Location.Y + this.m_resizeHeight);
            }
            
        }

        private void NetworkResultSummary_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Util.OpenURL(NW_HELP_URL);
        }

        /// <summary>
        /// Builds a new dictionary from FirewallStatus to message text on each call, so repeated
        /// calls never hit a duplicate key in Add. Any exception is logged and leaves the lookup
        /// unusable.
        /// </summary>
        private void InitWindowsFirewallMessages()
        {
            try
            {
                this.m_firewallMessages = new Dictionary<FirewallStatus, String>();
                m_firewallMessages.Add(FirewallStatus.BlocksQB, "* Windows firewall is blocking QuickBooks");
                m_firewallMessages.Add(FirewallStatus.Internal, "* Windows firewall: Connection sharing not allowed");
                m_firewallMessages.Add(FirewallStatus.DontKnow, "* Unable to check Windows firewall status.");
            }
            catch (Exception e)
            {
                Logger.WriteToLog("FDTScreen InitWindowsFirewallMessages Exception: " + e.Message);
            }
            
        }

        /// <summary>
        /// Falls back to a generic message when the dictionary was never built or lacks the given
        /// status.
        /// </summary>
        private String GetWindowsFirewallMessage(FirewallStatus result)
        {
            if (m_firewallMessages != null && m_firewallMessages.ContainsKey(result))
                return m_firewallMessages[result];

            return "* Unable to check Windows firewall confirguration.";
        }

        /// <summary>
        /// An empty result text leaves DiagnosisResultLabel showing its previous text. Only the top
        /// label always changes.
        /// </summary>
        private void SetLabelText(string topText, string diagResultText)
        {
            TopLabel.Text = topText;

            if (diagResultText.Length > 0)
            {
                DiagnosisResultLabel.Text = diagResultText;
            }
        }

        /// <summary>
        /// The top label turns green only on an exact match with TOP_TEXT_SUCCESS, and every other
        /// text uses the normal control color. The shared cancel button's caption is also set here,
        /// and CancelBtn_Click later uses that caption to decide what the button does.
        /// </summary>
        private void SetResultLabel(string topText, string cancelBtnText)
        {
            if (topText.Equals(TOP_TEXT_SUCCESS))
            {
                TopLabel.ForeColor = Color.Green;
            }
            else
            {
                TopLabel.ForeColor = SystemColors.ControlText;
            }

            TopLabel.Text = topText;
            this.CancelBtn.Text = cancelBtnText;
        }

        /// <summary>
        /// The controller raises this event to switch screens, and the form simply shows whichever
        /// screen the event names.
        /// </summary>
        private void m_controller_ScreenChangeEvent(object o, ScreenChangeEventArgs e)
        {
            SetScreen(e.NextScreen);
        }

        /// <summary>
        /// The shared button's caption works as its mode and is checked in a fixed order: next,
        /// close, open, continue on the Advanced screen, and otherwise cancel. Continue on any
        /// other screen falls through to the cancel branch.
        /// </summary>
        private void CancelBtn_Click(object sender, EventArgs e)
        {
            if (CancelBtn.Text.Equals(NEXT_TEXT))
            {
                // On the workstation-or-server question, Yes runs the diagnosis as a workstation
                // and No runs it as the server. Choosing neither shows the same question again
                // with an error.
                if (m_controller.CurrentScreen == Screen.QueryUserToShowNetworkResults)
                {
                    // Local host NDT
                    m_controller.m_localHostNDT = true;
                    // Work station or Host Server Diagnosis
                    if (NDTQueryRadioBtnYes.Checked)
                    {
                        m_controller.m_NWCore.SetIsWorkStation(true);
                        m_controller.NotifyUserAction(UserAction.DoNetworkDiagnosis);
                        // Disabling the No option after a Yes answer stops the choice from being
                        // flipped while that diagnosis runs.
                        NDTQueryRadioBtnNo.Enabled = false;
                    }
                    else if (NDTQueryRadioBtnNo.Checked)
                    {
                        m_controller.m_NWCore.SetIsWorkStation(false);
                        m_controller.NotifyUserAction(UserAction.DoNetworkDiagnosis);
                    }
                    else
                    {
                        ActualSetScreen(Screen.QueryUserToShowNetworkResultsErr);
                    }
                }
                else if (m_controller.CurrentScreen == Screen.SharingFolders)
                {
                    // progress indication {now we will show the busy cursor}
                    System.Windows.Forms.Application.UseWaitCursor = true;

                    // The folder is shared only if a status exists, says the folder isn't shared
                    // yet, and the user picked Yes. Otherwise the shared flag is cleared when a
                    // status exists, and tracking data is recorded.
                    if (null != m_controller.NetworkCheckStatus &&
                        !m_controller.NetworkCheckStatus.IsCompanyFileFolderShared &&
                        ShareFoldersRadioBtnYes.Checked)
                    {
                        Logger.WriteToLog("Sharing the company file");
                        m_controller.NotifyUserAction(UserAction.ShareCompanyFileFolder);
                    }
                    else
                    {
                        // This branch also runs when NetworkCheckStatus is null.
                        if (m_controller.NetworkCheckStatus != null)
                        {
                            m_controller.NetworkCheckStatus.IsCompanyFileFolderShared = false;
                        }
                        m_controller_TrackDataEvent();
                    }
                }
                else
                {
                    // On the upgrade screen, Next logs in without credentials. On other screens,
                    // it requests the network check result.
                    if (m_controller.CurrentScreen == Screen.QBUpgradeScreen)
                    {
                        m_controller.NotifyUserAction(UserAction.Login, null);
                    }
                    else
                    {
                        // Specially for QBDBMgrN crashed so diagnosis network.    
                        m_controller.NotifyUserAction(UserAction.NetworkCheckResult);
                    }
                }
            }
            else if (CancelBtn.Text.Equals(CLOSE_TEXT))
            {
                //Method to cancel the Server Evaluated Process
                if (m_controller.m_DBCore.IsUserAsEvaluatedAdminPermision && m_controller.m_DBCore.isWin10OS)
                {
                    m_controller.m_DBCore.StopEvaluatedProc();
                }
      
                // Close always ends with the Close action, after stopping the elevated process
                // when both permission flags are set.
                m_controller.NotifyUserAction(UserAction.Close);
            }
            else if (CancelBtn.Text.Equals(OPEN_QB))
            {
                // With exactly one version listed, that item is used even if it isn't selected.
                // With several, the combo box's selected item is used.
                string selected_version = "";
                if (MultiQBComboBox.Items.Count == 1)
                {
                    selected_version = MultiQBComboBox.Items[0].ToString();
                    
                }
                else if (MultiQBComboBox.Items.Count > 1)
                {
                    selected_version = MultiQBComboBox.SelectedItem.ToString();
                }
                else
                {
                    // With no versions listed, the tool closes. selected_version stays empty, so
                    // the open step below is skipped.
                    m_controller.NotifyUserAction(UserAction.Close);
                }
                // A blank or whitespace-only version never triggers the open action.
                if (!string.IsNullOrEmpty(selected_version) && !string.IsNullOrWhiteSpace(selected_version))
                {
                    m_controller.NotifyUserAction(UserAction.OpenUpgradedFile, selected_version);
                }
            }
            
            else if (CancelBtn.Text.Equals(CONTINUE_TEXT) && (m_controller.CurrentScreen == Screen.Advanced))
            {
                // check if at least one of the checkboxes is checked
                if (!FileDiagnosisButton.Checked && !RemoteHostNDTButton.Checked)
                {
                    // Continue does nothing but show the warning until at least one of the two
                    // options is checked. The warning is hidden again when the remote host option
                    // changes.
                    Advance_warning_textbox.Visible = true;
                    return;
                }

                if (FileDiagnosisButton.Checked)
                {
                    // The error code always starts with the "[MUR]" tag. The user's text is
                    // appended after " : " only if it differs from the prompt text the box starts
                    // with.
                    m_controller.FDTErrorCode = "[MUR]";
                    if (!ErrorInfoTextBox.Text.Equals("Type in the QuickBooks error code"))
                    {
                        m_controller.FDTErrorCode += " : " + ErrorInfoTextBox.Text;
                    }
                    m_controller.FileSelected(m_controller.CompanyFileFullPath);
                }
                else
                {
                    // When only the remote host option is checked, Continue sends Cancel instead
                    // of starting a file diagnosis.
                    m_controller.NotifyUserAction(UserAction.Cancel);
                }
            }
            else
            {
                //Method to cancel the Server Evaluated Process
                if (m_controller.m_DBCore.IsUserAsEvaluatedAdminPermision && m_controller.m_DBCore.isWin10OS)
                {
                    m_controller.m_DBCore.StopEvaluatedProc();
                }

                // A tracker result that is already set is kept. The cancel marker is recorded only
                // when no result exists yet.
                if (string.IsNullOrWhiteSpace(m_controller.m_tracker.Result))
                {
                    m_controller.m_tracker.Result = "UsercancelDig";
                }

                m_controller.NotifyUserAction(UserAction.Cancel);
            }
        }

        /// <summary>
        /// Sends the resume action first, then updates the upload widgets with the RESUME_UPLOAD
        /// state, zero and an empty string.
        /// </summary>
        private void ResumeButton_Click(object sender, EventArgs e)
        {
            // User Action to Resume Upload.
            m_controller.NotifyUserAction(UserAction.ResumeUpload);
            UpdateUploadWidgets(RESUME_UPLOAD, 0, "");
        }

        private void AcceptBtn_Click(object sender, EventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.AcceptFixed);
        }

        private void UseADRButton_Click(object sender, EventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.UseADR);
        }

        /// <summary>
        /// On the customer screen, the upload sends the trimmed form fields only after validation
        /// passes. A failed validation turns the message that ValidateCustomerInfo just set maroon.
        /// On any other screen, it uploads the file directly.
        /// </summary>
        private void UploadButton_Click(object sender, EventArgs e)
        {
            if (m_controller.CurrentScreen == Screen.CustomerInformation)
            {
                if (ValidateCustomerInfo())
                {
                    CustomerData custData = new CustomerData();
                    custData.FirstName = FirstName.Text.Trim();
                    custData.LastName = LastName.Text.Trim();
                    custData.PhoneNumber = PhoneNumber.Text.Trim();
                    custData.EmailID = EmailID.Text.Trim();
                    custData.CaseID = CaseID.Text.Trim();
                    m_controller.NotifyUserAction(UserAction.UploadCustInfo, custData);
                }
                else
                {
                    CustInfoMessage.ForeColor = Color.Maroon;
                }
            }
            else
            {
                m_controller.NotifyUserAction(UserAction.UploadFile);
            }
        }

        /// <summary>
        /// Resets the message screen to the plain file-select screen before browsing. The message
        /// screen comes back only if SelectQBFile fails with an exception, not when the user
        /// cancels the dialog.
        /// </summary>
        private void BrowseButton_Click(object sender, EventArgs e)
        {
            if (m_controller.CurrentScreen == Screen.FileSelectWithMessage)
            {
                SetScreen(Screen.FileSelect);
            }

            if (!SelectQBFile())
            {
                SetScreen(Screen.FileSelectWithMessage);
            }
        }

        /// <summary>
        /// Diagnosis starts only when isFileSelected approves the current choice.
        /// </summary>
        private void DiagnoseButton_Click(object sender, EventArgs e)
        {
            if (isFileSelected())
            {
                m_controller.FileSelected(m_controller.CompanyFileFullPath);
            }
        }

        /// <summary>
        /// A user name is required but the password may be empty, and both are trimmed. Before the
        /// isFileOlderThanQB2011 check, WaitForQBFileVersionThread is called, so the flag is read
        /// only after that wait returns.
        /// </summary>
        private void LoginButton_Click(object sender, EventArgs e)
        {
            if (UserNameText.Text.Trim().Length > 0)
            {
                LoginInfo loginInfo = new LoginInfo(UserNameText.Text.Trim(), PasswordText.Text.Trim());
                m_controller.WaitForQBFileVersionThread();
                if (m_controller.m_DBCore.isFileOlderThanQB2011 && m_controller.IsFileLocal())
                {
                    // An older local file in combined or file-diagnosis mode goes to the upgrade
                    // action with the credentials instead of logging in, and the return stops a
                    // second Login action from being sent.
                    if (m_controller.m_bOptionFileAndNetwork || m_controller.FileDiagnosis)
                    {
                        m_controller.NotifyUserAction(UserAction.QBUpgradeAction, loginInfo);
                        return;
                    }
                }
                m_controller.NotifyUserAction(UserAction.Login, loginInfo);
            }
            else
            {
                LoginError.Text = "Please enter your QuickBooks administrator user name.";
                SetScreen(Screen.FileSelectWithMessage);
            }

        }

        /// <summary>
        /// This sends the checkbox's new state with the action, so unchecking sends false. The same
        /// holds for the data-sync box below.
        /// </summary>
        private void Fix6130CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.ForceFix6130, this.Fix6130CheckBox.Checked);
        }

        private void FixDataSyncCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.ForceFixDataSync, this.FixDataSyncCheckBox.Checked);
        }

        /// <summary>
        /// Enables all four diagnosis options whenever this box changes, and leaves them enabled
        /// even when it is unchecked.
        /// </summary>
        private void NetworkConnectivityCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            FullNDTRadioButton.Enabled = true;
            RemoteHostNDTButton.Enabled = true;
            LocalHostNDTButton.Enabled = true;
            FileDiagnosisOnly.Enabled = true;
        }
       
        /// <summary>
        /// Hides the "check at least one option" warning that Continue shows, then passes along the
        /// box's checked state.
        /// </summary>
        private void RemoteHostNDTButton_CheckedChanged(object sender, EventArgs e)
        {
            if (this.Advance_warning_textbox.Visible)
            {
                Advance_warning_textbox.Visible = false;
            }
            m_controller.NotifyUserAction(UserAction.RemoteHostNDT, this.RemoteHostNDTButton.Checked);
        }

        /// <summary>
        /// The two steps are wrapped in separate try blocks, so a failure in the upload check can't
        /// skip stopping the elevated process. Exceptions from either step are discarded so the
        /// form always closes.
        /// </summary>
        private void FDTScreen_FormClosing(object sender, FormClosingEventArgs e) 
        {
            try
            {
                m_controller.CheckDataUpload();
            }
            catch (Exception)
            {
            }
            //Method to cancel the Server Evaluated Process
            try
            {
                if (m_controller.m_DBCore.IsUserAsEvaluatedAdminPermision && m_controller.m_DBCore.isWin10OS)
                {
                    m_controller.m_DBCore.StopEvaluatedProc();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A hotkey maps to an action only for keys supported on the current screen. The
        /// advanced-fix action also requires a selected file and hides the warning. The base call
        /// always runs, so mapped keys still get normal handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (m_hotKeys.Supported(m_controller.CurrentScreen, keyData))
            {
                UserAction act = m_hotKeys.GetAction(m_controller.CurrentScreen, keyData);
                if (act == UserAction.AdvancedFix)
                {
                    if (isFileSelected())
                    {
                        Advance_warning_textbox.Visible = false;
                        m_controller.NotifyUserAction(act);
                    }
                }
                else
                    m_controller.NotifyUserAction(act);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void NoOptionsSupportLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.NeedSupport);
        }

        private void NoSuccessSupportLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.NeedSupport);
        }

        /// <summary>
        /// Behaves exactly like UploadButton_Click, so the link and the button upload in the same
        /// way.
        /// </summary>
        private void NoSuccessUploadLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (m_controller.CurrentScreen == Screen.CustomerInformation)
            {
                if (ValidateCustomerInfo())
                {
                    CustomerData custData = new CustomerData();
                    custData.FirstName = FirstName.Text.Trim();
                    custData.LastName = LastName.Text.Trim();
                    custData.PhoneNumber = PhoneNumber.Text.Trim();
                    custData.EmailID = EmailID.Text.Trim();
                    custData.CaseID = CaseID.Text.Trim();
                    m_controller.NotifyUserAction(UserAction.UploadCustInfo, custData);
                }
                else
                {
                    CustInfoMessage.ForeColor = Color.Maroon;
                }
            }
            else
            {
                m_controller.NotifyUserAction(UserAction.UploadFile);
            }
        }

        /// <summary>
        /// Checks fields in a fixed order and stops at the first failure, so only one message is
        /// shown at a time, and focus moves to the field at fault. The "First" and "Last" prompt
        /// texts count as empty names.
        /// </summary>
        private bool ValidateCustomerInfo()
        {
            bool bValid = true;
            if (FirstName.Text.Trim().CompareTo("") == 0 || FirstName.Text.Equals("First"))
            {
                bValid = false;
                CustInfoMessage.Text = "Please enter your first name.";
                FirstName.Select();
            }
            else if (LastName.Text.Trim().CompareTo("") == 0 || LastName.Text.Equals("Last"))
            {
                bValid = false;
                CustInfoMessage.Text = "Please enter your last name.";
                LastName.Select();
            }
            else if (EmailID.Text.Trim().CompareTo("") == 0)
            {
                bValid = false;
                CustInfoMessage.Text = "Please enter your email address.";
                EmailID.Select();
            }
            else if (!Util.IsValidEmailAddress(EmailID.Text.Trim()))
            {
                bValid = false;
                CustInfoMessage.Text = "Email address entered is not in a valid format.";
                EmailID.Select();
            }
            else if (PhoneNumber.Text.Trim().Length != 10)
            {
                // The phone number must be exactly 10 characters after trimming. For example, "555
                // 123 4567" has 12 characters and fails.
                bValid = false;
                CustInfoMessage.Text = "Please enter your 10 digit phone number.";
                PhoneNumber.Select();
            }

            return bValid;
        }

        /// <summary>
        /// Only digits and control keys such as backspace get through, because any other key press
        /// is marked as handled and dropped.
        /// </summary>
        private void PhoneNumber_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = !Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar);
        }

        /// <summary>
        /// Returns false only when an exception is thrown. A cancelled dialog still returns true
        /// and leaves the combo box text unchanged.
        /// </summary>
        private bool SelectQBFile()
        {
            bool bRet = true;
            try
            {

                if (m_controller.m_DBCore.IsUserAsEvaluatedAdminPermision && m_controller.m_DBCore.isWin10OS)
                {
                    string requestedQbFile = m_controller.m_DBCore.OpenUnEvaFileDiag();
                    Logger.WriteToLog("File selected fileName : " + requestedQbFile);
                    // With elevated permission on the isWin10OS path, the custom dialog's result
                    // is used and the method returns early, unless the result equals the sentinel
                    // string compared here. In that case the standard file dialog below runs
                    // instead.
                    if (requestedQbFile != "LunchDef")
                    {
                        if (!String.IsNullOrEmpty(requestedQbFile))
                        {
                            CompanyFileComboBox.Text = requestedQbFile;
                            // To avoid ForeColor property overridden in QB no file screen
                            CompanyFileComboBox.Text = requestedQbFile;
                            Logger.WriteToLog("*File selected fileName : " + CompanyFileComboBox.Text);
                            // Switches the AppWorkspace color to WindowText so the chosen path
                            // shows in normal text color.
                            if (CompanyFileComboBox.ForeColor == SystemColors.AppWorkspace)
                            {
                                CompanyFileComboBox.ForeColor = SystemColors.WindowText;
                            }
                        }
                        else
                        {
                            Logger.WriteToLog("*Failed to set file name : " + requestedQbFile);
                        }
                        return bRet;
                    }
                }


                OpenCompanyFileDialog.AddExtension = false;
                OpenCompanyFileDialog.Filter = "QuickBooks Company Files|*.qbw;*.qba";

                // The dialog opens in the typed folder if the text is a folder. If the text is a
                // file, it opens in that file's folder with the file preselected. Otherwise it
                // opens in the process's current directory.
                if (Directory.Exists(CompanyFileComboBox.Text))
                {
                    OpenCompanyFileDialog.FileName = String.Empty;
                    OpenCompanyFileDialog.InitialDirectory = CompanyFileComboBox.Text;
                }
                else if (File.Exists(CompanyFileComboBox.Text))
                {
                    FileInfo fInfo = new FileInfo(CompanyFileComboBox.Text);
                    OpenCompanyFileDialog.InitialDirectory = fInfo.DirectoryName;
                    OpenCompanyFileDialog.FileName = fInfo.FullName;
                }
                else
                {
                    OpenCompanyFileDialog.FileName = String.Empty;
                    OpenCompanyFileDialog.InitialDirectory = Directory.GetCurrentDirectory();
                }

                DialogResult result = OpenCompanyFileDialog.ShowDialog();

                if (result.Equals(DialogResult.OK))
                {
                    CompanyFileComboBox.Text = OpenCompanyFileDialog.FileName;
                    if (CompanyFileComboBox.ForeColor == SystemColors.AppWorkspace)
                    {
                        CompanyFileComboBox.ForeColor = SystemColors.WindowText;
                    }
                }
            }
            catch (Exception)
            {

                bRet = false;
            }

            return bRet;
        }

        private void UploadMessage_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.NeedSupport);
        }

        /// <summary>
        /// Leading or embedded backslashes are removed before validation, so "\\server" becomes
        /// "server". An invalid name shows the error screen and stops there, while an empty name is
        /// passed on as an empty string.
        /// </summary>
        private void CheckConnectivityButton_Click(object sender, EventArgs e)
        {
            string sServerName = HostNameTextBox.Text;
            if (null != sServerName && sServerName.Length > 0)
            {
                sServerName = sServerName.Replace(@"\", "");
                if (!Util.IsValidHostName(sServerName))
                {
                    SetScreen(Screen.HostingServerWithErrMsg);
                    return;
                }
            }
            m_controller.HostSelected(sServerName.Trim());
        }

        private void NWSettingsHelpLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            m_controller.NotifyUserAction(UserAction.FixAdvNetworkSharingOptions);
        }

    }
}
