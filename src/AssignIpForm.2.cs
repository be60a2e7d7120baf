using SolteRia.Lantronix;
using System;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolteRia
{
    public class AssignIpForm : Form
    {
        private Form1 mainForm;
        private DataItem selectedDevice; // Store the selected device


        // Helper fields for the progress UI
        private Label[] stepLabels;              // Ordered step labels UI
        private Timer countdownTimer;             // For post success/near-success countdown
        private int countdownSeconds;             // Remaining seconds
        private Action countdownAction;           // Action executed when countdown finishes (close+refresh)

        private System.ComponentModel.IContainer components;
        private TextBox txtMacAddress;
        private TextBox txtIpAddress;
        private TextBox txtMask;
        private Button btnAssign;
        private Label lblStatus;
        private Label label1;
        private Label label2;
        private Label label3;
        private ProgressBar pbProgress;
        private CheckBox chkUseLantronix;
        private TextBox txtGateway;
        private Label label4;
        private Panel pnlSteps;
        private Label lblStep1;
        private Label lblStep2;
        private Label lblStep3;
        private Label lblStep4;
        private Label lblStep5;
        private Label lblCountdown;
        private Button btnCloseNow;
        private ToolTip toolTip1;

        // Finite set of logical steps shown to the user
        private enum ProcessStep
        {
            Validation = 0,
            CheckingAvailability = 1,
            SettingIP = 2,
            VerifyingConnection = 3,
            RefreshingList = 4
        }

        private enum StepState
        {
            Pending,
            InProgress,
            Completed,
            Failed,
            Skipped
        }

        public enum StatusLevel
        {
            Normal = 0,
            Success = 1,
            Error = 2
        }

        // Helper texts for UI (can be localized later)
        private readonly string[] stepTexts = new[]
        {
            "Validating inputs",
            "Checking IP availability",
            "Setting IP address",
            "Verifying connection",
            "Refreshing device list"
        };

        // Colors
        private readonly Color ColorPending = Color.FromArgb(160, 160, 160);
        private readonly Color ColorInProgress = Color.FromArgb(34, 78, 138);
        private readonly Color ColorCompleted = Color.FromArgb(14, 137, 72);
        private readonly Color ColorFailed = Color.FromArgb(143, 10, 20);
        private readonly Color ColorSkipped = Color.FromArgb(180, 180, 180);

        public AssignIpForm(Form1 form)
        {
            mainForm = form;
            Owner = form;
            InitializeComponent();
            
            // Initialize new UI controls
            stepLabels = new[] { lblStep1, lblStep2, lblStep3, lblStep4, lblStep5 };
            countdownTimer = new Timer();
            countdownTimer.Interval = 1000;
            countdownTimer.Tick += CountdownTimer_Tick;
            
            this.Shown += MeShown;
            btnAssign.Click += BtnAssign_Click;
            btnCloseNow.Click += BtnCloseNow_Click;
            this.KeyDown += AssignIpForm_KeyDown;
            this.KeyPreview = true;
            chkUseLantronix.CheckedChanged += ChkUseLantronix_CheckedChanged;
            
            // Reset step indicators
            ResetStepIndicators();
            
            // Display admin status info
            UpdateAdminStatusInfo();
        }

        /// <summary>
        /// Updates the status label to show admin/non-admin mode info.
        /// </summary>
        private void UpdateAdminStatusInfo()
        {
            bool isAdmin = ArpHelper.IsRunningAsAdmin();
            if (isAdmin)
            {
                lblStatus.Text = "";
            }
            else
            {
                lblStatus.Text = "Note: Some operations may require administrator rights.";
                lblStatus.ForeColor = Color.FromArgb(100, 100, 100);
            }
        }

        private void MeShown(object sender, EventArgs e)
        {
            // Just set focus to IP address field
            txtIpAddress.Focus();
        }

        public void SetDefaultValues(string mac, string ip, string mask, DataItem device)
        {
            selectedDevice = device; // Store the device
            SetDefaultValues(mac, ip, mask);

            bool? suggestLantronix = null;
            if (device != null)
            {
                if (device.IsLantronixDevice)
                {
                    suggestLantronix = true;
                }
                else if (device.IsLordelinDevice)
                {
                    // Lordelin devices use UDP; never use Lantronix protocol
                    suggestLantronix = false;
                }
            }

            if (suggestLantronix == true)
            {
                chkUseLantronix.Checked = true;
                txtGateway.Visible = true;
                label4.Visible = true;
                txtGateway.Enabled = true;
                label4.Enabled = true;
                PrefillGatewayFromSelectedInterface();
                // Hide checkbox - not a Lordelin device
                chkUseLantronix.Visible = false;
            }
            else if (suggestLantronix == false)
            {
                chkUseLantronix.Checked = false;
                txtGateway.Visible = false;
                label4.Visible = false;
                txtGateway.Enabled = false;
                label4.Enabled = false;
                // Hide checkbox - Lordelin device
                chkUseLantronix.Visible = false;
            }
            else
            {
                // Unknown device type - show checkbox for user choice
                chkUseLantronix.Visible = true;
                txtGateway.Visible = chkUseLantronix.Checked;
                label4.Visible = chkUseLantronix.Checked;
                txtGateway.Enabled = chkUseLantronix.Checked;
                label4.Enabled = chkUseLantronix.Checked;
                if (chkUseLantronix.Checked)
                {
                    PrefillGatewayFromSelectedInterface();
                }
                else
                {
                    txtGateway.Text = string.Empty;
                }
            }
        }

        private bool DetermineProtocol()
        {
            // Priority: 
            // 1. Lantronix device -> use Lantronix protocol
            // 2. If device has IdentifiedBy = "UDP" -> use UDP protocol
            // 3. For unknown devices -> use checkbox value

            if (selectedDevice != null)
            {
                if (selectedDevice.IsLantronixDevice)
                {
                    return true; // Lantronix protocol
                }
                
                if (!string.IsNullOrEmpty(selectedDevice.IdentifiedBy))
                {
                    if (selectedDevice.IdentifiedBy.Equals("UDP", StringComparison.OrdinalIgnoreCase))
                    {
                        return false; // UDP protocol (lordelin)
                    }
                }
            }

            // Unknown device - use checkbox value
            return chkUseLantronix.Checked;
        }

        private void ResetStepIndicators()
        {
            for (int i = 0; i < stepLabels.Length; i++)
            {
                UpdateStepState((ProcessStep)i, StepState.Pending);
            }
            lblCountdown.Visible = false;
            btnCloseNow.Visible = false;
            pbProgress.Value = 0;
        }
        private void UpdateStepState(ProcessStep step, StepState state, string customText = null)
        {
            int idx = (int)step;
            if (idx < 0 || idx >= stepLabels.Length) return;
            var lbl = stepLabels[idx];
            string baseText = customText ?? stepTexts[idx];
            string prefix;
            Color color;
            switch (state)
            {
                case StepState.Pending:
                    prefix = "○";
                    color = ColorPending;
                    break;
                case StepState.InProgress:
                    prefix = "●";
                    color = ColorInProgress;
                    break;
                case StepState.Completed:
                    prefix = "✓";
                    color = ColorCompleted;
                    break;
                case StepState.Failed:
                    prefix = "✗";
                    color = ColorFailed;
                    break;
                case StepState.Skipped:
                    prefix = "–";
                    color = ColorSkipped;
                    break;
                default:
                    prefix = "○"; color = ColorPending; break;
            }
            lbl.Text = $"{prefix}  {baseText}";
            lbl.ForeColor = color;
            lbl.Font = new Font(lbl.Font, state == StepState.InProgress ? FontStyle.Bold : FontStyle.Regular);
            UpdateProgressBar();
        }

        private void UpdateProgressBar()
        {
            int completed = 0;
            int total = stepLabels.Length;
            for (int i = 0; i < stepLabels.Length; i++)
            {
                var t = stepLabels[i].Text;
                if (t.StartsWith("✓") || t.StartsWith("–"))
                    completed++;
                else if (t.StartsWith("●"))
                    completed++; // count in-progress partially
            }
            int pct = (int)((float)completed / total * 100);
            pbProgress.Value = Math.Min(pct, 100);
        }

        private void StartCountdown(int seconds, Action onComplete)
        {
            countdownSeconds = seconds;
            countdownAction = onComplete;
            UpdateCountdownDisplay();
            lblCountdown.Visible = true;
            btnCloseNow.Visible = true;
            countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            countdownSeconds--;
            if (countdownSeconds <= 0)
            {
                countdownTimer.Stop();
                lblCountdown.Visible = false;
                btnCloseNow.Visible = false;
                countdownAction?.Invoke();
            }
            else
            {
                UpdateCountdownDisplay();
            }
        }

        private void UpdateCountdownDisplay()
        {
            lblCountdown.Text = $"⏱  Closing automatically in {countdownSeconds} seconds...";
        }

        private void BtnCloseNow_Click(object sender, EventArgs e)
        {
            countdownTimer.Stop();
            lblCountdown.Visible = false;
            btnCloseNow.Visible = false;
            countdownAction?.Invoke();
        }

        private async void BtnAssign_Click(object sender, EventArgs e)
        {
            // Reset all indicators for new assignment
            ResetStepIndicators();

            btnAssign.Enabled = false;
            lblStatus.Text = "";

            // Ensure no selection at start of processing
            txtMacAddress.SelectionLength = 0;
            txtIpAddress.SelectionLength = 0;
            txtMask.SelectionLength = 0;
            txtGateway.SelectionLength = 0;

            string macText = txtMacAddress.Text.Replace(" ", "");
            string ipText = txtIpAddress.Text.Replace(" ", "");
            string maskText = txtMask.Text.Replace(" ", "");

            // -------- Stage 1: Validation --------
            UpdateStepState(ProcessStep.Validation, StepState.InProgress);

            macText = macText.Replace(":", "").Replace("-", "").ToUpperInvariant();
            PhysicalAddress mac;
            try
            {
                mac = PhysicalAddress.Parse(macText);
            }
            catch (FormatException)
            {
                UpdateStepState(ProcessStep.Validation, StepState.Failed, "Invalid MAC address");
                lblStatus.Text = "Please check the MAC address format.";
                lblStatus.ForeColor = ColorFailed;
                btnAssign.Enabled = true;
                txtMacAddress.Focus();
                txtMacAddress.SelectAll();
                return;
            }

            if (!IPAddress.TryParse(ipText, out IPAddress ip))
            {
                UpdateStepState(ProcessStep.Validation, StepState.Failed, "Invalid IP address");
                lblStatus.Text = "Please enter a valid IP address.";
                lblStatus.ForeColor = ColorFailed;
                btnAssign.Enabled = true;
                txtIpAddress.Focus();
                txtIpAddress.SelectAll();
                return;
            }

            if (!IPv4NetworkValidator.TryParseSubnetMask(maskText, out IPAddress mask, out int prefixLength))
            {
                UpdateStepState(ProcessStep.Validation, StepState.Failed, "Invalid network mask");
                lblStatus.Text = "Please enter a valid network mask.";
                lblStatus.ForeColor = ColorFailed;
                btnAssign.Enabled = true;
                txtMask.Focus();
                txtMask.SelectAll();
                return;
            }
            
            // Check network compatibility
            var (isCompatible, warningMessage) = CheckNetworkCompatibility(ip, mask);
            bool skipPingVerification = false;
            if (!isCompatible)
            {
                var confirm = MessageBox.Show(
                    warningMessage + "\n\nDo you still want to continue?",
                    "Network configuration warning",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation);
                
                if (confirm != DialogResult.Yes)
                {
                    UpdateStepState(ProcessStep.Validation, StepState.Failed, "Cancelled by user");
                    lblStatus.Text = "Operation cancelled.";
                    lblStatus.ForeColor = ColorFailed;
                    btnAssign.Enabled = true;
                    return;
                }
                skipPingVerification = true; // User confirmed they know network is different
            }
            
            UpdateStepState(ProcessStep.Validation, StepState.Completed);
            await Task.Delay(200);

            // -------- Stage 2: Checking IP availability --------
            IPAddress oldIp = null;
            if (selectedDevice != null && !string.IsNullOrWhiteSpace(selectedDevice.IPAddress))
            {
                IPAddress.TryParse(selectedDevice.IPAddress.Replace(" ", string.Empty), out oldIp);
            }

            if (oldIp != null && oldIp.Equals(ip))
            {
                UpdateStepState(ProcessStep.CheckingAvailability, StepState.Skipped, "Skipped (IP address unchanged)");
            }
            else if (skipPingVerification)
            {
                UpdateStepState(ProcessStep.CheckingAvailability, StepState.Skipped, "Skipped (different network)");
            }
            else
            {
                UpdateStepState(ProcessStep.CheckingAvailability, StepState.InProgress);
                bool isAvailable = await IsIpAddressAvailable(ip);
                if (!isAvailable)
                {
                    UpdateStepState(ProcessStep.CheckingAvailability, StepState.Failed, "IP address conflict detected");
                    lblStatus.Text = "This IP address is already in use. Please choose a different one.";
                    lblStatus.ForeColor = ColorFailed;
                    btnAssign.Enabled = true;
                    return;
                }
                UpdateStepState(ProcessStep.CheckingAvailability, StepState.Completed);
            }
            await Task.Delay(200);

            // -------- Stage 3: Setting IP --------
            UpdateStepState(ProcessStep.SettingIP, StepState.InProgress);
            bool transmissionMethod = DetermineProtocol();

            bool sentButNotVerifiable = false;
            (bool Success, string Message) result;
            DeviceOperationLogger operationLogger;
            if (transmissionMethod)
            {
                IPAddress gateway = null;
                if (txtGateway.Visible && !string.IsNullOrWhiteSpace(txtGateway.Text))
                {
                    if (!IPAddress.TryParse(txtGateway.Text.Replace(" ", ""), out gateway))
                    {
                        UpdateStepState(ProcessStep.SettingIP, StepState.Failed, "Invalid gateway address");
                        lblStatus.Text = "Please enter a valid gateway address.";
                        lblStatus.ForeColor = ColorFailed;
                        btnAssign.Enabled = true;
                        txtGateway.Focus();
                        txtGateway.SelectAll();
                        return;
                    }
                }
                else if (txtGateway.Visible && string.IsNullOrWhiteSpace(txtGateway.Text))
                {
                    // Attempt prefill
                    PrefillGatewayFromSelectedInterface();
                    if (!string.IsNullOrWhiteSpace(txtGateway.Text))
                    {
                        IPAddress.TryParse(txtGateway.Text, out gateway);
                    }
                }

                // Set IP on the device (silent operation with adaptive ARP trick)
                if (oldIp == null)
                {
                    SetStatusMessage("Setting IP address (may use ARP trick if needed)...", StatusLevel.Normal, 50);
                }

                operationLogger = DeviceOperationLogger.Begin("Set-IP", new[]
                {
                    new KeyValuePair<string, string>("Device MAC", mac.ToString()),
                    new KeyValuePair<string, string>("Previous IP", oldIp?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("New IP", ip.ToString()),
                    new KeyValuePair<string, string>("Subnet mask", mask.ToString()),
                    new KeyValuePair<string, string>("Gateway", gateway?.ToString() ?? "0.0.0.0"),
                    new KeyValuePair<string, string>("Protocol", "Lantronix"),
                    new KeyValuePair<string, string>("Selected local IP", mainForm.GetSelectedNetworkInterfaceIP()?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("Selected gateway", mainForm.GetSelectedNetworkInterfaceGateway()?.ToString() ?? "Unknown")
                });

                (bool Success, string Message, bool NotVerifiable) setIpResult;
                try
                {
                    setIpResult = await mainForm.SendLantronixSetIP(
                        mainForm.udpClient, // Only for ARP trick fallback if needed
                        mac,
                        ip,
                        mask,
                        gateway,
                        oldIp);
                }
                catch (Exception ex)
                {
                    operationLogger?.WriteException("Set IP command failed with an exception.", ex);
                    operationLogger?.Dispose();
                    throw;
                }
                result = (setIpResult.Success, setIpResult.Message);
                sentButNotVerifiable = setIpResult.NotVerifiable;

                // If we need admin rights, show UAC dialog only if explicitly needed
                // (This shouldn't happen normally with the new implementation, but keep as fallback)
                if (!result.Success && result.Message.Contains("administrátorsk"))
                {
                    var userResponse = MessageBox.Show(
                        result.Message + "\n\nDo you want to retry the operation with administrator privileges?\n\n(A UAC dialog will appear for confirmation)",
                        "Administrator Rights Required",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (userResponse == DialogResult.Yes)
                    {
                        SetStatusMessage("Requesting admin rights...", StatusLevel.Normal, 55);
                        
                        // Retry the operation - UAC dialog will appear
                        try
                        {
                            setIpResult = await mainForm.SendLantronixSetIP(
                                mainForm.udpClient,
                                mac,
                                ip,
                                mask,
                                gateway,
                                oldIp);
                        }
                        catch (Exception ex)
                        {
                            operationLogger?.WriteException("Set IP retry failed with an exception.", ex);
                            operationLogger?.Dispose();
                            throw;
                        }
                        result = (setIpResult.Success, setIpResult.Message);
                        sentButNotVerifiable = setIpResult.NotVerifiable;
                    }
                }
            }
            else // UDP path
            {
                operationLogger = DeviceOperationLogger.Begin("Set-IP", new[]
                {
                    new KeyValuePair<string, string>("Device MAC", mac.ToString()),
                    new KeyValuePair<string, string>("Previous IP", oldIp?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("New IP", ip.ToString()),
                    new KeyValuePair<string, string>("Subnet mask", mask.ToString()),
                    new KeyValuePair<string, string>("Protocol", "Lordelin UDP"),
                    new KeyValuePair<string, string>("Selected local IP", mainForm.GetSelectedNetworkInterfaceIP()?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("Selected gateway", mainForm.GetSelectedNetworkInterfaceGateway()?.ToString() ?? "Unknown")
                });

                try
                {
                    result = await mainForm.SendUDPSetBroadcast(mainForm.udpClient, mac, ip, mask);
                }
                catch (Exception ex)
                {
                    operationLogger?.WriteException("Set IP command failed with an exception.", ex);
                    operationLogger?.Dispose();
                    throw;
                }
            }

            operationLogger?.Write("Command result", result.Success ? "Success" : "Failed");
            operationLogger?.Write("Message", result.Message);
            operationLogger?.Write("Verification", sentButNotVerifiable ? "Not available from the selected network" : "Available");
            operationLogger?.Dispose();

            await Task.Delay(300);

            if (!result.Success)
            {
                UpdateStepState(ProcessStep.SettingIP, StepState.Failed, "Failed to set IP");
                MessageBox.Show(result.Message, "Failed to set IP address", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Operation failed. See error details in the dialog.";
                lblStatus.ForeColor = ColorFailed;
                btnAssign.Enabled = true;
                return;
            }

            string statusMsg = result.Message.Contains("ARP") ? "IP set using ARP trick" : "IP address set successfully";
            UpdateStepState(ProcessStep.SettingIP, StepState.Completed, statusMsg);

            await Task.Delay(200);

            // -------- Stage 4 & 5: Verification handling --------
            // Check for expected unavailability first
            if (sentButNotVerifiable)
            {
                UpdateStepState(ProcessStep.VerifyingConnection, StepState.Skipped, "Expected - new IP is in a different network");
                
                MessageBox.Show(
                    result.Message,
                    "IP settings sent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                lblStatus.Text = "Settings sent. Verification is expected to be unavailable from this network.";
                lblStatus.ForeColor = Color.FromArgb(100, 100, 100);
                btnAssign.Enabled = true;
                return;
            }
            
            if (skipPingVerification)
            {
                UpdateStepState(ProcessStep.VerifyingConnection, StepState.Skipped, "Skipped (different network)");
                UpdateStepState(ProcessStep.RefreshingList, StepState.InProgress);

                lblStatus.Text = "Cannot verify - device is in a different network.";
                lblStatus.ForeColor = Color.FromArgb(100, 100, 100);
                StartCountdown(5, async () =>
                {
                    UpdateStepState(ProcessStep.RefreshingList, StepState.Completed);
                    mainForm.SetPendingHighlightIp(ip);
                    Close();
                    await mainForm.SearchDevicesAsync(false);
                });
            }
            else
            {
                UpdateStepState(ProcessStep.VerifyingConnection, StepState.InProgress);
                // Give device some time to reboot / apply config
                await Task.Delay(2000);

                // Wait for new IP to respond
                double responseTime = await WaitForIpAddressResponseWithProgress(ip);

                if (responseTime > 0)
                {
                    UpdateStepState(ProcessStep.VerifyingConnection, StepState.Completed, $"Connected (ping: {FormatResponseTime(responseTime)})");
                }
                else
                {
                    UpdateStepState(ProcessStep.VerifyingConnection, StepState.Failed, "Device not responding");
                    lblStatus.Text = "Device did not respond to ping. Please check the connection.";
                    lblStatus.ForeColor = ColorFailed;

                    StartCountdown(10, async () =>
                    {
                        UpdateStepState(ProcessStep.RefreshingList, StepState.Completed);
                        mainForm.SetPendingHighlightIp(ip);
                        Close();
                        await mainForm.SearchDevicesAsync(false);
                    });
                    return;
                }

                UpdateStepState(ProcessStep.RefreshingList, StepState.InProgress);
                pbProgress.Value = 95;
                lblStatus.Text = "Success! The device list will be refreshed.";
                lblStatus.ForeColor = ColorCompleted;

                StartCountdown(8, async () =>
                {
                    UpdateStepState(ProcessStep.RefreshingList, StepState.Completed);
                    pbProgress.Value = 100;
                    mainForm.SetPendingHighlightIp(ip);
                    Close();
                    await mainForm.SearchDevicesAsync(false);
                });
            }
        }

        private async Task<double> WaitForIpAddressResponseWithProgress(IPAddress ipAddress)
        {
            using (Ping ping = new Ping())
            {
                for (int retries = 0; retries < 30; retries++)
                {
                    // Update step status with current retry
                    UpdateStepState(ProcessStep.VerifyingConnection, StepState.InProgress, $"Waiting for device ... {retries + 1}/30");
                    
                    await Task.Delay(1000); // Wait 1 second before next retry
                    
                    try
                    {
                        var reply = await ping.SendPingAsync(ipAddress, 1500);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            // Return the actual round-trip time
                            // If RoundtripTime is 0 (sometimes happens on fast networks), return at least 1
                            double responseTime = reply.RoundtripTime;
                            return responseTime > 0 ? responseTime : 1;
                        }
                    }
                    catch (PingException)
                    {
                        // Continue to next retry on ping exception
                    }
                }
            }

            // Return 0 if device still not responding after all retries
            return 0;
        }

        private async Task<bool> IsIpAddressAvailable(IPAddress ipAddress)
        {
            using (Ping ping = new Ping())
            {
                try
                {
                    // Add a small delay to ensure any previous network operations complete
                    await Task.Delay(300);
                    
                    var reply = await ping.SendPingAsync(ipAddress, 1000);
                    return reply.Status != IPStatus.Success; // Address is available if ping fails
                }
                catch (PingException)
                {
                    return true; // Address is available if ping reports a routing issue (suggesting interface likely doesn't have that route anyway)
                }
            }
        }

        private async Task<double> WaitForIpAddressResponse(IPAddress ipAddress)
        {
            var ping = new Ping();
            var stopwatch = new Stopwatch();
            string message = "Now waiting for the new IP address";

            for (int retries = 0; retries < 30; retries++)
            {
                await Task.Delay(1000); // Wait 1 second before next retry
                stopwatch.Restart();
                var reply = await ping.SendPingAsync(ipAddress);
                stopwatch.Stop();
                double elapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

                if (reply != null && reply.Status == IPStatus.Success)
                {
                    return elapsedMilliseconds; // Return the response time
                }
                else
                {
                    SetStatusMessage(message + new string('.', retries / 2), StatusLevel.Normal, 70 + retries / 2);
                }
            }

            return 0; // Return 0 if the device does not respond after all retries
        }

        public void SetDefaultValues(string mac, string ip, string mask)
        {
            // Reset indicators when opening/updating so user sees fresh flow
            ResetStepIndicators();
            lblStatus.Text = "";
            
            txtMacAddress.Text = mac;
            btnAssign.Enabled = true;

            // Parse IP and mask
            ip = ip.Replace(" ", "");
            mask = mask.Replace(" ", "");

            var ipParts = ip.Split('.');
            var maskParts = mask.Split('.');

            if (ipParts.Length != 4 || maskParts.Length != 4)
            {
                // If IP or mask is invalid, just display them without selecting
                txtIpAddress.Text = ip;
                txtMask.Text = mask;
                txtIpAddress.Focus();
                return;
            }

            // Determine which parts are network (covered by 255 in mask)
            int networkParts = 0;
            for (int i = 0; i < maskParts.Length; i++)
            {
                if (maskParts[i] == "255")
                    networkParts++;
                else
                    break;
            }

            // Display the IP address in full (no truncation)
            txtIpAddress.Text = string.Join(".", ipParts);

            // Calculate selection start and length to select from the end 
            // of the network portion to the end of the entire IP address
            int selectStart = 0;

            for (int i = 0; i < networkParts; i++)
            {
                selectStart += ipParts[i].Length;
                if (i < networkParts)
                    selectStart++; // account for dot
            }

            if (selectStart > txtIpAddress.Text.Length)
                selectStart = txtIpAddress.Text.Length;

            // Select from selectStart to the end of the string
            txtIpAddress.SelectionStart = selectStart;
            txtIpAddress.SelectionLength = txtIpAddress.Text.Length - selectStart;

            txtMask.Text = mask;

            txtIpAddress.Focus();
        }

        private void AssignIpForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Stop any countdown timer before closing
                countdownTimer.Stop();
                this.Close();
            }
        }
        public void SetStatusMessage(string message = "", StatusLevel level = StatusLevel.Normal, int percentage = 0)
        {
            lblStatus.Text = message;

            switch (level)
            {
                case StatusLevel.Success:
                    lblStatus.ForeColor = ColorTranslator.FromHtml("#0E8948"); // Green
                    break;
                case StatusLevel.Error:
                    lblStatus.ForeColor = ColorTranslator.FromHtml("#8F0A14"); // Red
                    break;
                case StatusLevel.Normal:
                default:
                    lblStatus.ForeColor = ColorTranslator.FromHtml("#224E8A"); // Blue
                    break;
            }

            pbProgress.ForeColor = ColorTranslator.FromHtml("#0E8948"); // Green accent for progress
            pbProgress.Value = percentage;
        }
        private string FormatResponseTime(double responseTime)
        {
            if (responseTime >= 1000)
                return $"{responseTime / 1000:F0} s";
            else if (responseTime >= 1)
                return $"{responseTime:F0} ms";
            else
                return "<1 ms";
        }

        private void ChkUseLantronix_CheckedChanged(object sender, EventArgs e)
        {
            bool visible = chkUseLantronix.Checked;
            txtGateway.Enabled = visible;
            label4.Enabled = visible;
            txtGateway.Visible = visible;
            label4.Visible = visible;
            if (visible)
            {
                PrefillGatewayFromSelectedInterface();
            }
            else
            {
                txtGateway.Text = string.Empty;
            }
        }

        /// <summary>
        /// Pre-fills the gateway textbox with the default gateway of the selected network interface.
        /// Called when the Lantronix checkbox is enabled or form shows for Lantronix devices.
        /// </summary>
        private void PrefillGatewayFromSelectedInterface()
        {
            try
            {
                var gateway = mainForm?.GetSelectedNetworkInterfaceGateway();
                if (gateway != null)
                {
                    txtGateway.Text = gateway.ToString();
                }
            }
            catch
            {
                // Silently fail - gateway prefill is optional
            }
        }

        /// <summary>
        /// Validates if the new IP and mask are compatible with the local network.
        /// </summary>
        private (bool isCompatible, string warningMessage) CheckNetworkCompatibility(IPAddress newIp, IPAddress newMask)
        {
            try
            {
                // Get local network interface IP and mask
                var localIp = mainForm?.GetSelectedNetworkInterfaceIP();
                if (localIp == null)
                    return (true, null); // Can't verify, assume compatible

                var localMask = GetLocalSubnetMask();
                if (localMask == null)
                    return (true, null); // Can't verify, assume compatible

                // Calculate network addresses
                byte[] localIpBytes = localIp.GetAddressBytes();
                byte[] localMaskBytes = localMask.GetAddressBytes();
                byte[] newIpBytes = newIp.GetAddressBytes();
                byte[] newMaskBytes = newMask.GetAddressBytes();

                // Local network address
                byte[] localNetworkBytes = new byte[4];
                for (int i = 0; i < 4; i++)
                    localNetworkBytes[i] = (byte)(localIpBytes[i] & localMaskBytes[i]);

                // New IP network address
                byte[] newNetworkBytes = new byte[4];
                for (int i = 0; i < 4; i++)
                    newNetworkBytes[i] = (byte)(newIpBytes[i] & newMaskBytes[i]);

                // Check if different subnets (using local mask for comparison)
                byte[] newIpInLocalSubnet = new byte[4];
                for (int i = 0; i < 4; i++)
                    newIpInLocalSubnet[i] = (byte)(newIpBytes[i] & localMaskBytes[i]);

                // Check network portion only, not host portion
                if (!localNetworkBytes.SequenceEqual(newIpInLocalSubnet))
                {
                    string localNetworkStr = $"{localNetworkBytes[0]}.{localNetworkBytes[1]}.{localNetworkBytes[2]}.{localNetworkBytes[3]}";
                    string newNetworkStr = $"{newNetworkBytes[0]}.{newNetworkBytes[1]}.{newNetworkBytes[2]}.{newNetworkBytes[3]}";
                    
                    string message = $"New IP address {newIp} is not in the same network as your local interface.\n\n" +
                           $"Your network: {localNetworkStr}/{GetCidrFromMask(localMask)}\n" +
                           $"New network: {newNetworkStr}/{GetCidrFromMask(newMask)}\n\n" +
                           $"After the change, you will not be able to communicate with the device without adjusting your network configuration.";
                    
                    return (false, message);
                }

                // Check if gateway is in the same subnet as the new IP
                if (txtGateway.Visible && !string.IsNullOrWhiteSpace(txtGateway.Text))
                {
                    if (IPAddress.TryParse(txtGateway.Text.Replace(" ", ""), out IPAddress gateway))
                    {
                        byte[] gatewayBytes = gateway.GetAddressBytes();
                        byte[] gatewayNetwork = new byte[4];
                        for (int i = 0; i < 4; i++)
                            gatewayNetwork[i] = (byte)(gatewayBytes[i] & newMaskBytes[i]);

                        if (!newNetworkBytes.SequenceEqual(gatewayNetwork))
                        {
                            return (false, $"Gateway {gateway} is not in the same network as the new IP address {newIp}.\n\n" +
                                          "The gateway must be in the same network as the device.");
                        }
                    }
                }

                return (true, null);
            }
            catch (Exception)
            {
                return (true, null); // If we can't determine, allow operation to proceed
            }
        }

        /// <summary>
        /// Gets the subnet mask of the local network interface.
        /// </summary>
        private IPAddress GetLocalSubnetMask()
        {
            try
            {
                // First try the form's entered mask if valid
                if (IPAddress.TryParse(txtMask.Text.Replace(" ", ""), out IPAddress mask))
                    return mask;

                // Otherwise get from local interface
                return mainForm?.GetSelectedNetworkInterfaceIPv4Mask();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts subnet mask to CIDR notation (e.g., 255.255.255.0 -> 24)
        /// </summary>
        private int GetCidrFromMask(IPAddress mask)
        {
            byte[] bytes = mask.GetAddressBytes();
            int cidr = 0;
            foreach (byte b in bytes)
            {
                for (int i = 7; i >= 0; i--)
                {
                    if ((b & (1 << i)) != 0)
                        cidr++;
                    else
                        return cidr;
                }
            }
            return cidr;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.txtMacAddress = new TextBox();
            this.toolTip1 = new ToolTip(this.components);
            this.txtIpAddress = new TextBox();
            this.txtMask = new TextBox();
            this.lblStatus = new Label();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.btnAssign = new Button();
            this.pbProgress = new ProgressBar();
            this.chkUseLantronix = new CheckBox();
            this.txtGateway = new TextBox();
            this.label4 = new Label();
            this.pnlSteps = new Panel();
            this.lblStep1 = new Label();
            this.lblStep2 = new Label();
            this.lblStep3 = new Label();
            this.lblStep4 = new Label();
            this.lblStep5 = new Label();
            this.lblCountdown = new Label();
            this.btnCloseNow = new Button();
            this.pnlSteps.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtMacAddress
            // 
            this.txtMacAddress.Font = new Font("Segoe UI Variable Small", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.txtMacAddress.Location = new Point(118, 31);
            this.txtMacAddress.Name = "txtMacAddress";
            this.txtMacAddress.Size = new Size(188, 25);
            this.txtMacAddress.TabIndex = 0;
            this.toolTip1.SetToolTip(this.txtMacAddress, "Hardware MAC address of the device. Accepted formats: 00-80-A3-46-DF-EA, 00:80:A3:46:DF:EA, 0080A346DFEA.");
            // 
            // txtIpAddress
            // 
            this.txtIpAddress.Font = new Font("Segoe UI Variable Small", 9.75F);
            this.txtIpAddress.Location = new Point(118, 67);
            this.txtIpAddress.Name = "txtIpAddress";
            this.txtIpAddress.Size = new Size(188, 25);
            this.txtIpAddress.TabIndex = 0;
            this.toolTip1.SetToolTip(this.txtIpAddress, "New IPv4 address to assign to the device, for example 192.168.1.100.");
            // 
            // txtMask
            // 
            this.txtMask.Font = new Font("Segoe UI Variable Small", 9.75F);
            this.txtMask.Location = new Point(118, 103);
            this.txtMask.Name = "txtMask";
            this.txtMask.Size = new Size(188, 25);
            this.txtMask.TabIndex = 0;
            this.toolTip1.SetToolTip(this.txtMask, "IPv4 subnet mask, for example 255.255.255.0 or /24. Prefixes /31 and /32 are not supported.");
            // 
            // lblStatus
            // 
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.lblStatus.ForeColor = Color.FromArgb(100, 100, 100);
            this.lblStatus.Location = new Point(12, 310);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(446, 20);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "";
            this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(30, 37);
            this.label1.Name = "label1";
            this.label1.Size = new Size(71, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "MAC Address";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(30, 73);
            this.label2.Name = "label2";
            this.label2.Size = new Size(83, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "New IP Address";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(30, 109);
            this.label3.Name = "label3";
            this.label3.Size = new Size(58, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "New Mask";
            // 
            // btnAssign
            // 
            this.btnAssign.BackgroundImageLayout = ImageLayout.None;
            this.btnAssign.Image = SolteRia.Properties.Resources.Save;
            this.btnAssign.Location = new Point(341, 76);
            this.btnAssign.Name = "btnAssign";
            this.btnAssign.Size = new Size(98, 52);
            this.btnAssign.TabIndex = 1;
            this.btnAssign.Text = "Apply";
            this.btnAssign.TextAlign = ContentAlignment.MiddleRight;
            this.btnAssign.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnAssign.UseVisualStyleBackColor = true;
            // 
            // pbProgress
            // 
            this.pbProgress.Dock = DockStyle.Bottom;
            this.pbProgress.ForeColor = Color.FromArgb(14, 137, 72);
            this.pbProgress.Location = new Point(0, 336);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new Size(470, 6);
            this.pbProgress.Style = ProgressBarStyle.Continuous;
            this.pbProgress.TabIndex = 5;
            // 
            // chkUseLantronix
            // 
            this.chkUseLantronix.AutoSize = true;
            this.chkUseLantronix.Location = new Point(341, 36);
            this.chkUseLantronix.Name = "chkUseLantronix";
            this.chkUseLantronix.Size = new Size(93, 17);
            this.chkUseLantronix.TabIndex = 6;
            this.chkUseLantronix.Text = "Lantronix core";
            this.chkUseLantronix.UseVisualStyleBackColor = true;
            this.chkUseLantronix.Visible = false;
            // 
            // txtGateway
            // 
            this.txtGateway.Enabled = false;
            this.txtGateway.Font = new Font("Segoe UI Variable Small", 9.75F);
            this.txtGateway.Location = new Point(118, 134);
            this.txtGateway.Name = "txtGateway";
            this.txtGateway.Size = new Size(188, 25);
            this.txtGateway.TabIndex = 7;
            this.toolTip1.SetToolTip(this.txtGateway, "Optional IPv4 default gateway. It must be in the same subnet as the new device address.");
            this.txtGateway.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Enabled = false;
            this.label4.Location = new Point(30, 140);
            this.label4.Name = "label4";
            this.label4.Size = new Size(74, 13);
            this.label4.TabIndex = 8;
            this.label4.Text = "New Gateway";
            this.label4.Visible = false;
            // 
            // pnlSteps
            // 
            this.pnlSteps.BackColor = Color.FromArgb(250, 250, 252);
            this.pnlSteps.BorderStyle = BorderStyle.FixedSingle;
            this.pnlSteps.Controls.Add(this.lblStep1);
            this.pnlSteps.Controls.Add(this.lblStep2);
            this.pnlSteps.Controls.Add(this.lblStep3);
            this.pnlSteps.Controls.Add(this.lblStep4);
            this.pnlSteps.Controls.Add(this.lblStep5);
            this.pnlSteps.Controls.Add(this.lblCountdown);
            this.pnlSteps.Controls.Add(this.btnCloseNow);
            this.pnlSteps.Location = new Point(15, 170);
            this.pnlSteps.Name = "pnlSteps";
            this.pnlSteps.Size = new Size(440, 135);
            this.pnlSteps.TabIndex = 9;
            // 
            // lblStep1
            // 
            this.lblStep1.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.lblStep1.ForeColor = Color.FromArgb(160, 160, 160);
            this.lblStep1.Location = new Point(8, 8);
            this.lblStep1.Name = "lblStep1";
            this.lblStep1.Size = new Size(420, 18);
            this.lblStep1.TabIndex = 0;
            this.lblStep1.Text = "○  Validating inputs";
            // 
            // lblStep2
            // 
            this.lblStep2.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.lblStep2.ForeColor = Color.FromArgb(160, 160, 160);
            this.lblStep2.Location = new Point(8, 28);
            this.lblStep2.Name = "lblStep2";
            this.lblStep2.Size = new Size(420, 18);
            this.lblStep2.TabIndex = 1;
            this.lblStep2.Text = "○  Checking IP availability";
            // 
            // lblStep3
            // 
            this.lblStep3.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.lblStep3.ForeColor = Color.FromArgb(160, 160, 160);
            this.lblStep3.Location = new Point(8, 48);
            this.lblStep3.Name = "lblStep3";
            this.lblStep3.Size = new Size(420, 18);
            this.lblStep3.TabIndex = 2;
            this.lblStep3.Text = "○  Setting IP address";
            // 
            // lblStep4
            // 
            this.lblStep4.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.lblStep4.ForeColor = Color.FromArgb(160, 160, 160);
            this.lblStep4.Location = new Point(8, 68);
            this.lblStep4.Name = "lblStep4";
            this.lblStep4.Size = new Size(420, 18);
            this.lblStep4.TabIndex = 3;
            this.lblStep4.Text = "○  Verifying connection";
            // 
            // lblStep5
            // 
            this.lblStep5.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.lblStep5.ForeColor = Color.FromArgb(160, 160, 160);
            this.lblStep5.Location = new Point(8, 88);
            this.lblStep5.Name = "lblStep5";
            this.lblStep5.Size = new Size(420, 18);
            this.lblStep5.TabIndex = 4;
            this.lblStep5.Text = "○  Refreshing device list";
            // 
            // lblCountdown
            // 
            this.lblCountdown.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.lblCountdown.ForeColor = Color.FromArgb(100, 100, 100);
            this.lblCountdown.Location = new Point(8, 110);
            this.lblCountdown.Name = "lblCountdown";
            this.lblCountdown.Size = new Size(300, 18);
            this.lblCountdown.TabIndex = 5;
            this.lblCountdown.Text = "";
            this.lblCountdown.Visible = false;
            // 
            // btnCloseNow
            // 
            this.btnCloseNow.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            this.btnCloseNow.FlatStyle = FlatStyle.Flat;
            this.btnCloseNow.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.btnCloseNow.ForeColor = Color.FromArgb(80, 80, 80);
            this.btnCloseNow.Location = new Point(340, 106);
            this.btnCloseNow.Name = "btnCloseNow";
            this.btnCloseNow.Size = new Size(88, 24);
            this.btnCloseNow.TabIndex = 6;
            this.btnCloseNow.Text = "Close Now";
            this.btnCloseNow.UseVisualStyleBackColor = true;
            this.btnCloseNow.Visible = false;
            // 
            // AssignIpForm
            // 
            this.AcceptButton = this.btnAssign;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(470, 342);
            this.Controls.Add(this.pnlSteps);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtGateway);
            this.Controls.Add(this.chkUseLantronix);
            this.Controls.Add(this.pbProgress);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnAssign);
            this.Controls.Add(this.txtMask);
            this.Controls.Add(this.txtIpAddress);
            this.Controls.Add(this.txtMacAddress);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AssignIpForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Set New IP Address";
            this.pnlSteps.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
