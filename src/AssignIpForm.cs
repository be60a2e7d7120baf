/*
 * Runs a dialog that assigns a new IPv4 address, mask and optional gateway to one device,
 * identified by its MAC address, through the main form's send methods. A click on Apply runs five
 * visible steps in order: validate the inputs, ping to check for an address conflict, send the
 * set-IP command, ping until the device answers, then refresh the list. Each step is drawn on its
 * own label and feeds the progress bar. A failed send on the gateway-capable protocol path can
 * inspect and, once the user confirms, remove a stale Windows address entry and retry. Every
 * ending that refreshes the list goes through a timed countdown that closes the dialog and starts
 * a new device search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolteRia
{
    public class AssignIpForm : Form
    {
        /// <summary>
        /// Owner form that supplies the selected interface's IP, mask and gateway, the shared UDP
        /// client, the send methods and the device search that runs after closing.
        /// </summary>
        private Form1 mainForm;
        /// <summary>
        /// Device chosen in the list. It may be null, and its type flags decide the protocol and
        /// whether the gateway field is shown.
        /// </summary>
        private DataItem selectedDevice;
        /// <summary>
        /// Default step captions, indexed by the int value of ProcessStep, so their order must
        /// match both the enum and stepLabels.
        /// </summary>
        private string[] stepTexts = { "Validating inputs", "Checking IP availability", "Setting IP address", "Verifying connection", "Refreshing device list" };
        /// <summary>
        /// Step labels in ProcessStep order. UpdateProgressBar reads their first character back as
        /// the step state.
        /// </summary>
        private Label[] stepLabels;
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread and may touch controls directly.
        /// </summary>
        private System.Windows.Forms.Timer countdownTimer;
        /// <summary>
        /// Seconds left before countdownAction runs. It is decremented on each one-second tick.
        /// </summary>
        private int countdownSeconds;
        /// <summary>
        /// Closing action stored by StartCountdown. It runs when the countdown reaches zero or when
        /// Close Now is clicked, but not when Escape closes the dialog.
        /// </summary>
        private Action countdownAction;
        private readonly Color ColorPending = Color.FromArgb(160, 160, 160);
        private readonly Color ColorInProgress = Color.FromArgb(34, 78, 138);
        private readonly Color ColorCompleted = Color.FromArgb(14, 137, 72);
        private readonly Color ColorFailed = Color.FromArgb(143, 10, 20);
        private readonly Color ColorSkipped = Color.FromArgb(180, 180, 180);

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox txtMacAddress;
        private System.Windows.Forms.TextBox txtIpAddress;
        private System.Windows.Forms.TextBox txtMask;
        private System.Windows.Forms.Button btnAssign;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ProgressBar pbProgress;
        private System.Windows.Forms.CheckBox chkUseLantronix;
        private System.Windows.Forms.TextBox txtGateway;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Panel pnlSteps;
        private System.Windows.Forms.Label lblStep1;
        private System.Windows.Forms.Label lblStep2;
        private System.Windows.Forms.Label lblStep3;
        private System.Windows.Forms.Label lblStep4;
        private System.Windows.Forms.Label lblStep5;
        private System.Windows.Forms.Label lblCountdown;
        private System.Windows.Forms.Button btnCloseNow;
        private System.Windows.Forms.ToolTip toolTip1;

        /// <summary>
        /// Step order. The int value of each member is the index into stepLabels and stepTexts.
        /// </summary>
        private enum ProcessStep
        {
            Validation,
            CheckingAvailability,
            SettingIP,
            VerifyingConnection,
            RefreshingList
        }

        /// <summary>
        /// Visual state of one step. UpdateStepState maps each state to a leading icon and a color.
        /// </summary>
        private enum StepState
        {
            Pending,
            InProgress,
            Completed,
            Failed,
            Skipped
        }

        public AssignIpForm(Form1 form)
        {
            mainForm = form;
            this.Owner = form;
            // Creates the controls, so it must run before stepLabels is built from them below.
            InitializeComponent();

            // Built after InitializeComponent because the label fields are null before that call.
            stepLabels = new Label[] { lblStep1, lblStep2, lblStep3, lblStep4, lblStep5 };

            countdownTimer = new System.Windows.Forms.Timer();
            countdownTimer.Interval = 1000;
            countdownTimer.Tick += CountdownTimer_Tick;
            // Stops a running countdown so that its action never runs on a closed dialog.
            this.FormClosed += (s, e) => countdownTimer.Stop();

            this.Shown += AssignIpForm_Shown;
            btnAssign.Click += BtnAssign_Click;
            btnCloseNow.Click += BtnCloseNow_Click;
            this.KeyDown += AssignIpForm_KeyDown;
            // KeyPreview lets the form see Escape even while a text box has focus.
            this.KeyPreview = true;
            chkUseLantronix.CheckedChanged += ChkUseLantronix_CheckedChanged;

            // Needs stepLabels, so it runs after that array exists.
            ResetStepIndicators();
            UpdateAdminStatusInfo();
        }

        /// <summary>
        /// Shows a gray note in the status line when the process is not elevated, and clears it
        /// otherwise.
        /// </summary>
        private void UpdateAdminStatusInfo()
        {
            if (Lantronix.ArpHelper.IsRunningAsAdmin())
            {
                lblStatus.Text = "";
                return;
            }

            lblStatus.Text = "Note: Some operations may require administrator rights.";
            lblStatus.ForeColor = Color.FromArgb(100, 100, 100);
        }

        /// <summary>
        /// Puts the caret in the IP box once the dialog is first shown.
        /// </summary>
        private void AssignIpForm_Shown(object sender, EventArgs e)
        {
            txtIpAddress.Focus();
        }

        /// <summary>
        /// Fills the fields through the three-argument overload, which also resets the steps, then
        /// fixes the protocol controls from the device type. A known device type hides the checkbox
        /// so the user cannot override it. A null device or an unknown type leaves the checkbox
        /// visible and shows the gateway only when it is checked.
        /// </summary>
        public void SetDefaultValues(string mac, string ip, string mask, DataItem device)
        {
            selectedDevice = device;
            SetDefaultValues(mac, ip, mask);

            bool? lantronixMode = null;
            if (device != null)
            {
                if (device.IsLantronixDevice) lantronixMode = true;
                else if (device.IsLordelinDevice) lantronixMode = false;
            }

            if (lantronixMode == true)
            {
                chkUseLantronix.Checked = true;
                txtGateway.Visible = true;
                label4.Visible = true;
                txtGateway.Enabled = true;
                label4.Enabled = true;
                PrefillGatewayFromSelectedInterface();
                chkUseLantronix.Visible = false;
            }
            else if (lantronixMode == false)
            {
                chkUseLantronix.Checked = false;
                txtGateway.Visible = false;
                label4.Visible = false;
                txtGateway.Enabled = false;
                label4.Enabled = false;
                chkUseLantronix.Visible = false;
            }
            else
            {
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

        /// <summary>
        /// Picks the protocol for the send step: true for the gateway-capable path. A device
        /// flagged for that path wins first, a device identified by "UDP" (any case) forces the
        /// broadcast path, and otherwise the checkbox decides.
        /// </summary>
        private bool DetermineProtocol()
        {
            if (selectedDevice != null)
            {
                if (selectedDevice.IsLantronixDevice) return true;
                if (!string.IsNullOrEmpty(selectedDevice.IdentifiedBy) &&
                    selectedDevice.IdentifiedBy.Equals("UDP", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return chkUseLantronix.Checked;
        }

        /// <summary>
        /// Sets every step back to pending, hides the countdown controls and empties the bar. It
        /// runs at the start of every Apply so a second attempt starts clean.
        /// </summary>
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

        /// <summary>
        /// Redraws one step label. It uses customText when given, otherwise the default caption for
        /// that step. Indexes outside stepLabels are ignored.
        /// </summary>
        private void UpdateStepState(ProcessStep step, StepState state, string customText = null)
        {
            int index = (int)step;
            if (index < 0 || index >= stepLabels.Length) return;

            Label label = stepLabels[index];
            string text = customText ?? stepTexts[index];

            string icon;
            Color color;

            switch (state)
            {
                case StepState.Pending:
                    icon = "○"; color = ColorPending; break;
                case StepState.InProgress:
                    icon = "●"; color = ColorInProgress; break;
                case StepState.Completed:
                    icon = "✓"; color = ColorCompleted; break;
                case StepState.Failed:
                    icon = "✗"; color = ColorFailed; break;
                case StepState.Skipped:
                    icon = "–"; color = ColorSkipped; break;
                default:
                    icon = "○"; color = ColorPending; break;
            }

            label.Text = $"{icon}  {text}";
            label.ForeColor = color;
            // Only an in-progress step is bold, so the current step stands out.
            label.Font = new Font(label.Font, state == StepState.InProgress ? FontStyle.Bold : FontStyle.Regular);

            // The bar is recomputed from the label icons after every state change.
            UpdateProgressBar();
        }

        /// <summary>
        /// Counts done, skipped and in-progress steps alike, then scales the count to a percentage.
        /// For example, step 1 done and step 2 in progress gives 2 of 5, so 40%.
        /// </summary>
        private void UpdateProgressBar()
        {
            int completed = 0;
            int total = stepLabels.Length;

            for (int i = 0; i < stepLabels.Length; i++)
            {
                string text = stepLabels[i].Text;
                if (text.StartsWith("✓") || text.StartsWith("–"))
                {
                    completed++;
                }
                else if (text.StartsWith("●"))
                {
                    completed++;
                }
            }

            int percentage = (int)((completed / (float)total) * 100);
            // Clamped so the value never goes over the bar's maximum of 100.
            pbProgress.Value = Math.Min(percentage, 100);
        }

        /// <summary>
        /// Shows the full count at once. With 5, the label reads 5, then 4, 3 and 2, then 1, and
        /// the fifth tick reaches zero and runs onComplete, about five seconds later.
        /// </summary>
        private void StartCountdown(int seconds, Action onComplete)
        {
            countdownSeconds = seconds;
            countdownAction = onComplete;
            UpdateCountdownDisplay();

            lblCountdown.Visible = true;
            btnCloseNow.Visible = true;

            countdownTimer.Start();
        }

        /// <summary>
        /// On reaching zero, stops the timer before hiding the controls and running the action, so
        /// the action runs once.
        /// </summary>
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

        /// <summary>
        /// Skips the remaining wait and runs the same closing action at once.
        /// </summary>
        private void BtnCloseNow_Click(object sender, EventArgs e)
        {
            countdownTimer.Stop();
            lblCountdown.Visible = false;
            btnCloseNow.Visible = false;
            countdownAction?.Invoke();
        }

        /// <summary>
        /// Checks that the dialog is still alive, that the main form's selected interface IP still
        /// equals localIp, and that the four text boxes still hold exactly the text captured in
        /// inputKey. The repair flow calls this after each await or dialog, so it goes on only
        /// while nothing has changed.
        /// </summary>
        private bool IsCurrentOperationInput(IPAddress localIp, string inputKey)
        {
            return !IsDisposed && !Disposing && localIp != null &&
                localIp.Equals(mainForm.GetSelectedNetworkInterfaceIP()) &&
                inputKey == txtMacAddress.Text + "|" + txtIpAddress.Text + "|" + txtMask.Text + "|" + txtGateway.Text;
        }

        /// <summary>
        /// Runs the whole five-step assignment. Every early exit re-enables Apply so the user can
        /// correct input and try again.
        /// </summary>
        private async void BtnAssign_Click(object sender, EventArgs e)
        {
            ResetStepIndicators();
            btnAssign.Enabled = false;
            lblStatus.Text = "";

            // Clears any leftover selections, so a later Focus and SelectAll on a bad field is the
            // only highlight.
            txtMacAddress.SelectionLength = 0;
            txtIpAddress.SelectionLength = 0;
            txtMask.SelectionLength = 0;
            txtGateway.SelectionLength = 0;

            // Step 1: Validation
            UpdateStepState(ProcessStep.Validation, StepState.InProgress);

            // Spaces are stripped from all inputs first. MAC separators are removed next, so
            // 00:80:a3:46:df:ea becomes 0080A346DFEA before parsing.
            string macText = txtMacAddress.Text.Replace(" ", "");
            string ipText = txtIpAddress.Text.Replace(" ", "");
            string maskText = txtMask.Text.Replace(" ", "");

            macText = macText.Replace(":", "").Replace("-", "").ToUpperInvariant();

            PhysicalAddress mac;
            try { mac = PhysicalAddress.Parse(macText); }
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

            IPAddress ip;
            if (!IPAddress.TryParse(ipText, out ip))
            {
                UpdateStepState(ProcessStep.Validation, StepState.Failed, "Invalid IP address");
                lblStatus.Text = "Please enter a valid IP address.";
                lblStatus.ForeColor = ColorFailed;
                btnAssign.Enabled = true;
                txtIpAddress.Focus();
                txtIpAddress.SelectAll();
                return;
            }

            IPAddress mask;
            // The third out value is discarded; only the parsed mask is kept.
            if (!IPv4NetworkValidator.TryParseSubnetMask(maskText, out mask, out _))
            {
                UpdateStepState(ProcessStep.Validation, StepState.Failed, "Invalid network mask");
                lblStatus.Text = "Please enter a valid network mask.";
                lblStatus.ForeColor = ColorFailed;
                btnAssign.Enabled = true;
                txtMask.Focus();
                txtMask.SelectAll();
                return;
            }

            // A mismatch does not stop the run if the user accepts it. It only sets
            // skipPingVerification, which later skips the conflict ping and the final ping.
            var (isCompatible, warningMessage) = CheckNetworkCompatibility(ip, mask);
            bool skipPingVerification = false;
            if (!isCompatible)
            {
                var choice = MessageBox.Show(warningMessage + "\n\nDo you still want to continue?",
                    "Network configuration warning",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (choice != DialogResult.Yes)
                {
                    UpdateStepState(ProcessStep.Validation, StepState.Failed, "Cancelled by user");
                    lblStatus.Text = "Operation cancelled.";
                    lblStatus.ForeColor = ColorFailed;
                    btnAssign.Enabled = true;
                    return;
                }
                skipPingVerification = true;
            }

            UpdateStepState(ProcessStep.Validation, StepState.Completed);
            await Task.Delay(200);

            // Step 2: Check availability
            IPAddress oldIp = null;
            // The device's current IP is parsed with spaces removed. If parsing fails, oldIp stays
            // null and is treated as unknown.
            if (selectedDevice != null && !string.IsNullOrWhiteSpace(selectedDevice.IPAddress))
            {
                IPAddress.TryParse(selectedDevice.IPAddress.Replace(" ", string.Empty), out oldIp);
            }

            // An unchanged IP is not checked, because the device itself would answer the ping and
            // show a false conflict.
            if (oldIp != null && oldIp.Equals(ip))
            {
                UpdateStepState(ProcessStep.CheckingAvailability, StepState.Skipped, "Skipped (IP address unchanged)");
            }
            else if (!skipPingVerification)
            {
                UpdateStepState(ProcessStep.CheckingAvailability, StepState.InProgress);

                // A reply from anyone at the new address stops the run here, before any command is
                // sent.
                if (!await IsIpAddressAvailable(ip))
                {
                    UpdateStepState(ProcessStep.CheckingAvailability, StepState.Failed, "IP address conflict detected");
                    lblStatus.Text = "This IP address is already in use. Please choose a different one.";
                    lblStatus.ForeColor = ColorFailed;
                    btnAssign.Enabled = true;
                    return;
                }

                UpdateStepState(ProcessStep.CheckingAvailability, StepState.Completed);
            }
            else
            {
                UpdateStepState(ProcessStep.CheckingAvailability, StepState.Skipped, "Skipped (different network)");
            }

            await Task.Delay(200);

            // Step 3: Setting IP
            UpdateStepState(ProcessStep.SettingIP, StepState.InProgress);

            bool useLantronixProtocol = DetermineProtocol();
            bool sentButNotVerifiable = false;

            (bool success, string message) result;
            DeviceOperationLogger setIpLogger;
            if (useLantronixProtocol)
            {
                IPAddress gateway = null;
                // A visible gateway with text must parse, or the send step fails before anything
                // is sent. A visible but empty gateway is refilled from the selected interface and
                // used only if it parses.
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
                    PrefillGatewayFromSelectedInterface();
                    if (!string.IsNullOrWhiteSpace(txtGateway.Text))
                        IPAddress.TryParse(txtGateway.Text, out gateway);
                }

                if (oldIp == null)
                {
                    SetStatusMessage("Setting IP address (may use ARP trick if needed)...", StatusLevel.Normal, 50);
                }

                // The logger captures the inputs before the send. Each catch below writes the
                // exception, disposes the logger and rethrows, so an exception leaves the handler.
                setIpLogger = DeviceOperationLogger.Begin("Set-IP",
                    new KeyValuePair<string, string>("Device MAC", mac.ToString()),
                    new KeyValuePair<string, string>("Previous IP", oldIp?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("New IP", ip.ToString()),
                    new KeyValuePair<string, string>("Subnet mask", mask.ToString()),
                    new KeyValuePair<string, string>("Gateway", gateway?.ToString() ?? "0.0.0.0"),
                    new KeyValuePair<string, string>("Protocol", "Lantronix"),
                    new KeyValuePair<string, string>("Selected local IP", mainForm.GetSelectedNetworkInterfaceIP()?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("Selected gateway", mainForm.GetSelectedNetworkInterfaceGateway()?.ToString() ?? "Unknown"));
                try
                {
                    (bool success, string message, bool sentButNotVerifiable) basicSetIp =
                        await mainForm.SendLantronixSetIP(mainForm.udpClient, mac, ip, mask, gateway, oldIp);
                    result = (basicSetIp.success, basicSetIp.message);
                    sentButNotVerifiable = basicSetIp.sentButNotVerifiable;
                }
                catch (Exception ex)
                {
                    setIpLogger?.WriteException("Set IP command failed with an exception.", ex);
                    setIpLogger?.Dispose();
                    throw;
                }

                // Repair is tried only for a plain failure. A command that was sent but cannot be
                // verified is not treated as a failure to repair.
                if (!result.success && !sentButNotVerifiable)
                {
                    try
                    {
                        // Interface IP and input text are captured before the first await, so that
                        // every later step can confirm through IsCurrentOperationInput that
                        // nothing changed meanwhile.
                        IPAddress repairLocalIp = mainForm.GetSelectedNetworkInterfaceIP();
                        string repairInputKey = txtMacAddress.Text + "|" + txtIpAddress.Text + "|" +
                            txtMask.Text + "|" + txtGateway.Text;
                        var repair = await TargetArpRepairService.InspectAsync(repairLocalIp, oldIp, ip, mac);
                        if (repair != null && IsCurrentOperationInput(repairLocalIp, repairInputKey))
                        {
                            // The wording depends on whether the saved entry's MAC matches the
                            // device MAC: the same device at the requested address, or possibly
                            // another device.
                            string reason = ArpMismatchService.SameMac(repair.Mapping.PersistentMac, repair.Mapping.DeviceMac)
                                ? "Windows has a saved connection entry for this device at the requested IP address. This entry prevents Device Finder from changing the IP address safely."
                                : "Windows has a saved connection entry for a different device at the requested IP address. The address may belong to another device. Continue only if you are sure this IP address is intended for your device.";
                            string details = "Original device IP: " + repair.SourceIp + "\r\n" +
                                "Requested IP: " + repair.Mapping.DeviceIp + "\r\n" +
                                "This computer's IP: " + repair.Mapping.LocalIp + "\r\n" +
                                "Interface index: " + repair.Mapping.InterfaceIndex + "\r\n" +
                                "Device MAC: " + repair.Mapping.DeviceMac + "\r\n" +
                                "Active entry: " + (repair.Mapping.ActiveMac ?? "none") + "\r\n" +
                                "Persistent entry: " + repair.Mapping.PersistentMac + "\r\n\r\n" +
                                "An unanswered ping does not prove that the requested IP address is unused.";
                            DialogResult answer;
                            using (Form dialog = Form1.CreateConnectionRepairDialog(mainForm.Icon,
                                "Remove saved connection information?", reason, new[] { ip.ToString() }, details, true,
                                new[] { repair.Mapping }))
                            {
                                answer = dialog.ShowDialog(mainForm);
                            }

                            // Removal needs both a Yes and unchanged inputs. Any other outcome
                            // leaves the entry alone and turns the result into a failure with an
                            // explanatory message.
                            if (answer == DialogResult.Yes && IsCurrentOperationInput(repairLocalIp, repairInputKey))
                            {
                                SetStatusMessage("Removing saved connection information...", StatusLevel.Normal, 55);
                                setIpLogger?.WriteMessage("User confirmed removal of target connection entry: " + repair.Mapping);
                                var repaired = await TargetArpRepairService.RepairAsync(repair);
                                setIpLogger?.WriteMessage("Target connection repair: " + repaired.success + "; " + repaired.message);
                                if (repaired.success && IsCurrentOperationInput(repairLocalIp, repairInputKey))
                                {
                                    // Called after a successful removal and before the set-IP
                                    // command is resent once with the same arguments.
                                    TargetArpRepairService.ValidateTarget(repair);
                                    SetStatusMessage("Retrying IP settings...", StatusLevel.Normal, 55);
                                    var retried = await mainForm.SendLantronixSetIP(mainForm.udpClient, mac, ip, mask, gateway, oldIp);
                                    result = (retried.success, retried.message);
                                    sentButNotVerifiable = retried.sentButNotVerifiable;
                                }
                                else
                                {
                                    result = (false, repaired.success
                                        ? "The selected interface or inputs changed. The IP settings were not retried."
                                        : repaired.message);
                                }
                            }
                            else
                            {
                                setIpLogger?.WriteMessage("Target connection repair declined or inputs changed. No removal was requested.");
                                result = (false, "IP settings were not applied. The saved connection entry was left unchanged.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        setIpLogger?.WriteException("Target connection repair or retry failed.", ex);
                        result = (false, "Connection repair or retry could not be completed. Export diagnostics for details.");
                    }
                }

                // When a failed result's message contains this fixed substring, the user is asked
                // whether to retry, and a Yes resends the same set-IP command once.
                if (!result.success && result.message.Contains("administrátorsk"))
                {
                    DialogResult dr = MessageBox.Show(result.message + "\n\nDo you want to retry the operation with administrator privileges?\n\n(A UAC dialog will appear for confirmation)",
                        "Administrator Rights Required",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);

                    if (dr == DialogResult.Yes)
                    {
                        SetStatusMessage("Requesting admin rights...", StatusLevel.Normal, 55);

                        try
                        {
                            var setIp = await mainForm.SendLantronixSetIP(mainForm.udpClient, mac, ip, mask, gateway, oldIp);
                            result = (setIp.success, setIp.message);
                            sentButNotVerifiable = setIp.sentButNotVerifiable;
                        }
                        catch (Exception ex)
                        {
                            setIpLogger?.WriteException("Set IP retry failed with an exception.", ex);
                            setIpLogger?.Dispose();
                            throw;
                        }
                    }
                }
            }
            else
            {
                setIpLogger = DeviceOperationLogger.Begin("Set-IP",
                    new KeyValuePair<string, string>("Device MAC", mac.ToString()),
                    new KeyValuePair<string, string>("Previous IP", oldIp?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("New IP", ip.ToString()),
                    new KeyValuePair<string, string>("Subnet mask", mask.ToString()),
                    new KeyValuePair<string, string>("Protocol", "Lordelin UDP"),
                    new KeyValuePair<string, string>("Selected local IP", mainForm.GetSelectedNetworkInterfaceIP()?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("Selected gateway", mainForm.GetSelectedNetworkInterfaceGateway()?.ToString() ?? "Unknown"));
                try
                {
                    result = await mainForm.SendUDPSetBroadcast(mainForm.udpClient, mac, ip, mask);
                }
                catch (Exception ex)
                {
                    setIpLogger?.WriteException("Set IP command failed with an exception.", ex);
                    setIpLogger?.Dispose();
                    throw;
                }
            }

            // Logs the final outcome and disposes the logger once for every path that reached here
            // without an exception.
            setIpLogger?.Write("Command result", result.success ? "Success" : "Failed");
            setIpLogger?.Write("Message", result.message);
            setIpLogger?.Write("Verification", sentButNotVerifiable ? "Not available from the selected network" : "Available");
            setIpLogger?.Dispose();
            await Task.Delay(300);

            if (!result.success)
            {
                UpdateStepState(ProcessStep.SettingIP, StepState.Failed, "Failed to set IP");
                MessageBox.Show(result.message, "Failed to set IP address",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Operation failed. See error details in the dialog.";
                lblStatus.ForeColor = ColorFailed;
                btnAssign.Enabled = true;
                return;
            }

            // The caption depends on whether the command message contains "ARP".
            string successDetail = result.message.Contains("ARP") ? "IP set using ARP trick" : "IP address set successfully";
            UpdateStepState(ProcessStep.SettingIP, StepState.Completed, successDetail);
            await Task.Delay(200);

            // The device was sent the settings but sits outside the reachable network. The run
            // ends here with Apply enabled, no countdown and no list refresh.
            if (sentButNotVerifiable)
            {
                UpdateStepState(ProcessStep.VerifyingConnection, StepState.Skipped, "Expected - new IP is in a different network");
                MessageBox.Show(result.message, "IP settings sent", MessageBoxButtons.OK, MessageBoxIcon.Information);
                lblStatus.Text = "Settings sent. Verification is expected to be unavailable from this network.";
                lblStatus.ForeColor = Color.FromArgb(100, 100, 100);

                btnAssign.Enabled = true;
                return;
            }

            // The user accepted a network mismatch, so the final ping would only time out. It is
            // skipped, and a 5-second countdown runs before closing and refreshing.
            if (skipPingVerification)
            {
                UpdateStepState(ProcessStep.VerifyingConnection, StepState.Skipped, "Skipped (different network)");
                UpdateStepState(ProcessStep.RefreshingList, StepState.InProgress);

                lblStatus.Text = "Cannot verify - device is in a different network.";
                lblStatus.ForeColor = Color.FromArgb(100, 100, 100);

                // Marks the new IP for highlighting before closing, then starts a device search on
                // the main form.
                StartCountdown(5, async () =>
                {
                    UpdateStepState(ProcessStep.RefreshingList, StepState.Completed);
                    mainForm.SetPendingHighlightIp(ip);
                    this.Close();
                    await mainForm.SearchDevicesAsync(false);
                });
                return;
            }

            UpdateStepState(ProcessStep.VerifyingConnection, StepState.InProgress);

            // Gives the device time to take its new address before the first ping.
            await Task.Delay(2000);

            // Returns 0 when the device never answered, otherwise a round-trip time of at least 1
            // ms.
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

                // Even with no answer the list is still refreshed, after a longer 10-second
                // countdown so the user can read the failure.
                StartCountdown(10, async () =>
                {
                    UpdateStepState(ProcessStep.RefreshingList, StepState.Completed);
                    mainForm.SetPendingHighlightIp(ip);
                    this.Close();
                    await mainForm.SearchDevicesAsync(false);
                });
                return;
            }

            UpdateStepState(ProcessStep.RefreshingList, StepState.InProgress);
            // Set directly because UpdateStepState recomputes the bar from icons and would show
            // less.
            pbProgress.Value = 95;

            lblStatus.Text = "Success! The device list will be refreshed.";
            lblStatus.ForeColor = ColorCompleted;

            StartCountdown(8, async () =>
            {
                UpdateStepState(ProcessStep.RefreshingList, StepState.Completed);
                pbProgress.Value = 100;
                mainForm.SetPendingHighlightIp(ip);
                this.Close();
                await mainForm.SearchDevicesAsync(false);
            });
        }

        /// <summary>
        /// Makes up to 30 attempts, each a one-second wait then a ping with a 1.5-second timeout,
        /// so it gives up after about 75 seconds at most. Ping exceptions count as no reply, and
        /// the loop goes on.
        /// </summary>
        private async Task<double> WaitForIpAddressResponseWithProgress(IPAddress ipAddress)
        {
            using (Ping ping = new Ping())
            {
                for (int i = 0; i < 30; i++)
                {
                    UpdateStepState(ProcessStep.VerifyingConnection, StepState.InProgress,
                        $"Waiting for device ... {i + 1}/30");

                    await Task.Delay(1000);

                    try
                    {
                        var reply = await ping.SendPingAsync(ipAddress, 1500);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            double time = reply.RoundtripTime;
                            // A reported time of 0 becomes 1, so that 0 stays reserved for no
                            // reply.
                            return time > 0 ? time : 1;
                        }
                    }
                    catch (PingException) { }
                }
            }
            return 0;
        }

        /// <summary>
        /// Treats the address as free unless a ping succeeds within one second. A timeout, any
        /// other status or a PingException all count as free, so a silent device is not detected.
        /// </summary>
        private async Task<bool> IsIpAddressAvailable(IPAddress ipAddress)
        {
            using (Ping ping = new Ping())
            {
                try
                {
                    await Task.Delay(300);
                    PingReply reply = await ping.SendPingAsync(ipAddress, 1000);
                    return reply.Status != IPStatus.Success;
                }
                catch (PingException)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Pings up to 30 times, one second apart, and times each whole ping with a stopwatch. The
        /// status text gains one dot and the bar one percent every two tries from 70; try 9 shows
        /// four dots and 74.
        /// </summary>
        private async Task<double> WaitForIpAddressResponse(IPAddress ipAddress)
        {
            Ping ping = new Ping();
            Stopwatch stopwatch = new Stopwatch();

            string message = "Now waiting for the new IP address";
            const int progressBase = 70;
            const int maxTries = 30;

            for (int tries = 0; tries < maxTries; tries++)
            {
                await Task.Delay(1000);
                stopwatch.Restart();

                PingReply reply = await ping.SendPingAsync(ipAddress);

                stopwatch.Stop();
                double tripTime = stopwatch.Elapsed.TotalMilliseconds;

                if (reply != null && reply.Status == IPStatus.Success)
                {
                    return tripTime;
                }
                else
                {
                    SetStatusMessage(message + new string('.', tries / 2), StatusLevel.Normal, progressBase + (tries / 2));
                }
            }

            return 0;
        }

        public void SetDefaultValues(string mac, string ip, string mask)
        {
            ResetStepIndicators();
            lblStatus.Text = "";
            txtMacAddress.Text = mac;
            btnAssign.Enabled = true;

            // Assumes ip and mask are not null, since Replace is called on both.
            ip = ip.Replace(" ", "");
            mask = mask.Replace(" ", "");

            string[] ipParts = ip.Split('.');
            string[] maskParts = mask.Split('.');

            // Input that is not dotted four-part text, such as "/24", is shown as given, with no
            // selection.
            if (ipParts.Length != 4 || maskParts.Length != 4)
            {
                txtIpAddress.Text = ip;
                txtMask.Text = mask;
                txtIpAddress.Focus();
                return;
            }

            int sharedOctets = 0;
            // Counts leading octets that are exactly "255" and stops at the first that is not.
            for (int i = 0; i < maskParts.Length; i++)
            {
                if (maskParts[i] == "255") sharedOctets++;
                else break;
            }

            txtIpAddress.Text = string.Join(".", ipParts);

            int selectionStart = 0;
            for (int i = 0; i < sharedOctets; i++)
            {
                selectionStart += ipParts[i].Length;
                if (i < sharedOctets) selectionStart++;
            }

            // Kept within the text length so the selection values stay in range.
            if (selectionStart > txtIpAddress.Text.Length)
                selectionStart = txtIpAddress.Text.Length;

            txtIpAddress.SelectionStart = selectionStart;
            txtIpAddress.SelectionLength = txtIpAddress.Text.Length - selectionStart;

            txtMask.Text = mask;
            txtIpAddress.Focus();
        }

        /// <summary>
        /// Escape stops any countdown and closes the dialog without running the countdown action,
        /// so the list is not refreshed.
        /// </summary>
        private void AssignIpForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                countdownTimer.Stop();
                this.Close();
            }
        }

        public enum StatusLevel { Normal, Success, Error }

        /// <summary>
        /// Sets the status text and its color by level. The percentage goes straight into the
        /// progress bar, so it must be within 0 to 100, or ProgressBar throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void SetStatusMessage(string message = "", StatusLevel level = StatusLevel.Normal, int percentage = 0)
        {
            lblStatus.Text = message;

            switch (level)
            {
                case StatusLevel.Success:
                    lblStatus.ForeColor = ColorCompleted;
                    break;
                case StatusLevel.Error:
                    lblStatus.ForeColor = ColorFailed;
                    break;
                default:
                    lblStatus.ForeColor = ColorInProgress;
                    break;
            }

            pbProgress.ForeColor = ColorCompleted;

            pbProgress.Value = percentage;
        }

        /// <summary>
        /// Formats milliseconds for the step caption: 45.6 gives "46 ms", 2400 gives "2 s", and
        /// values below 1 give "&lt;1 ms".
        /// </summary>
        private string FormatResponseTime(double responseTime)
        {
            if (responseTime >= 1000)
            {
                double seconds = responseTime / 1000.0;
                return $"{seconds:F0} s";
            }
            else if (responseTime >= 1)
            {
                return $"{responseTime:F0} ms";
            }
            else
            {
                return "<1 ms";
            }
        }

        /// <summary>
        /// Shows and enables the gateway field only while the checkbox is checked. Unchecking
        /// clears the field so no stale gateway is used.
        /// </summary>
        private void ChkUseLantronix_CheckedChanged(object sender, EventArgs e)
        {
            bool useLantronix = chkUseLantronix.Checked;
            txtGateway.Enabled = useLantronix;
            label4.Enabled = useLantronix;
            txtGateway.Visible = useLantronix;
            label4.Visible = useLantronix;

            if (useLantronix)
            {
                PrefillGatewayFromSelectedInterface();
            }
            else
            {
                txtGateway.Text = string.Empty;
            }
        }

        /// <summary>
        /// Copies the selected interface's gateway into the field. A null gateway or any exception
        /// leaves the field unchanged.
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
            }
        }

        private (bool isCompatible, string warningMessage) CheckNetworkCompatibility(IPAddress newIp, IPAddress newMask)
        {
            try
            {
                IPAddress localIp = mainForm?.GetSelectedNetworkInterfaceIP();
                if (localIp == null) return (true, null);

                IPAddress localMask = GetLocalSubnetMask();
                if (localMask == null) return (true, null);

                byte[] localIpBytes = localIp.GetAddressBytes();
                byte[] localMaskBytes = localMask.GetAddressBytes();
                byte[] newIpBytes = newIp.GetAddressBytes();
                byte[] newMaskBytes = newMask.GetAddressBytes();

                byte[] localNetwork = new byte[4];
                for (int i = 0; i < 4; i++)
                    localNetwork[i] = (byte)(localIpBytes[i] & localMaskBytes[i]);

                byte[] newNetwork = new byte[4];
                for (int i = 0; i < 4; i++)
                    newNetwork[i] = (byte)(newIpBytes[i] & newMaskBytes[i]);

                byte[] deviceInLocalNetwork = new byte[4];
                for (int i = 0; i < 4; i++)
                    deviceInLocalNetwork[i] = (byte)(newIpBytes[i] & localMaskBytes[i]);

                // Compares the new IP masked by the local mask against the local network. The new
                // network, built with the new mask, appears only in the message.
                if (!localNetwork.SequenceEqual(deviceInLocalNetwork))
                {
                    string localNetworkStr = $"{localNetwork[0]}.{localNetwork[1]}.{localNetwork[2]}.{localNetwork[3]}";
                    string newNetworkStr = $"{newNetwork[0]}.{newNetwork[1]}.{newNetwork[2]}.{newNetwork[3]}";

                    return (false,
                        $"New IP address {newIp} is not in the same network as your local interface.\n\n" +
                        $"Your network: {localNetworkStr}/{GetCidrFromMask(localMask)}\n" +
                        $"New network: {newNetworkStr}/{GetCidrFromMask(newMask)}\n\n" +
                        $"After the change, you will not be able to communicate with the device without adjusting your network configuration.");
                }

                if (txtGateway.Visible && !string.IsNullOrWhiteSpace(txtGateway.Text) &&
                    IPAddress.TryParse(txtGateway.Text.Replace(" ", ""), out IPAddress gateway))
                {
                    byte[] gatewayBytes = gateway.GetAddressBytes();
                    byte[] gatewayInNewNetwork = new byte[4];
                    for (int i = 0; i < 4; i++)
                        gatewayInNewNetwork[i] = (byte)(gatewayBytes[i] & newMaskBytes[i]);

                    if (!newNetwork.SequenceEqual(gatewayInNewNetwork))
                    {
                        return (false,
                            $"Gateway {gateway} is not in the same network as the new IP address {newIp}.\n\n" +
                            $"The gateway must be in the same network as the device.");
                    }
                }

                return (true, null);
            }
            catch (Exception)
            {
                return (true, null);
            }
        }

        /// <summary>
        /// Returns the selected interface's mask, otherwise the mask typed in txtMask when it parses
        /// as an IP address, and null on any exception.
        /// </summary>
        private IPAddress GetLocalSubnetMask()
        {
            try
            {
                IPAddress localMask = mainForm?.GetSelectedNetworkInterfaceIPv4Mask();
                if (localMask == null && IPAddress.TryParse(txtMask.Text.Replace(" ", ""), out IPAddress mask))
                    return mask;

                return localMask;
            }
            catch { return null; }
        }

        private int GetCidrFromMask(IPAddress mask)
        {
            byte[] maskBytes = mask.GetAddressBytes();
            int count = 0;
            foreach (byte b in maskBytes)
            {
                for (int i = 7; i >= 0; i--)
                {
                    if ((b & (1 << i)) != 0) count++;
                    else return count;
                }
            }
            return count;
        }

        /// <summary>
        /// Disposes the designer container, which holds the tooltip, then the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The checkbox, gateway box and its label start hidden, and the
        /// gateway starts disabled until SetDefaultValues or the checkbox shows them. The step
        /// captions match stepTexts in the pending state. AcceptButton makes Enter trigger Apply.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.txtMacAddress = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.txtIpAddress = new System.Windows.Forms.TextBox();
            this.txtMask = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.btnAssign = new System.Windows.Forms.Button();
            this.pbProgress = new System.Windows.Forms.ProgressBar();
            this.chkUseLantronix = new System.Windows.Forms.CheckBox();
            this.txtGateway = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.pnlSteps = new System.Windows.Forms.Panel();
            this.lblStep1 = new System.Windows.Forms.Label();
            this.lblStep2 = new System.Windows.Forms.Label();
            this.lblStep3 = new System.Windows.Forms.Label();
            this.lblStep4 = new System.Windows.Forms.Label();
            this.lblStep5 = new System.Windows.Forms.Label();
            this.lblCountdown = new System.Windows.Forms.Label();
            this.btnCloseNow = new System.Windows.Forms.Button();
            this.pnlSteps.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtMacAddress
            // 
            this.txtMacAddress.Font = new System.Drawing.Font("Segoe UI Variable Small", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.txtMacAddress.Location = new System.Drawing.Point(118, 31);
            this.txtMacAddress.Name = "txtMacAddress";
            this.txtMacAddress.Size = new System.Drawing.Size(188, 25);
            this.txtMacAddress.TabIndex = 0;
            this.toolTip1.SetToolTip(this.txtMacAddress, "Hardware MAC address of the device. Accepted formats: 00-80-A3-46-DF-EA, 00:80:A3:46" +
        ":DF:EA, 0080A346DFEA.");
            // 
            // txtIpAddress
            // 
            this.txtIpAddress.Font = new System.Drawing.Font("Segoe UI Variable Small", 9.75F);
            this.txtIpAddress.Location = new System.Drawing.Point(118, 67);
            this.txtIpAddress.Name = "txtIpAddress";
            this.txtIpAddress.Size = new System.Drawing.Size(188, 25);
            this.txtIpAddress.TabIndex = 0;
            this.toolTip1.SetToolTip(this.txtIpAddress, "New IPv4 address to assign to the device, for example 192.168.1.100.");
            // 
            // txtMask
            // 
            this.txtMask.Font = new System.Drawing.Font("Segoe UI Variable Small", 9.75F);
            this.txtMask.Location = new System.Drawing.Point(118, 103);
            this.txtMask.Name = "txtMask";
            this.txtMask.Size = new System.Drawing.Size(188, 25);
            this.txtMask.TabIndex = 0;
            this.toolTip1.SetToolTip(this.txtMask, "IPv4 subnet mask, for example 255.255.255.0 or /24. Prefixes /31 and /32 are not s" +
        "upported.");
            // 
            // lblStatus
            // 
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblStatus.ForeColor = System.Drawing.Color.FromArgb(100, 100, 100);
            this.lblStatus.Location = new System.Drawing.Point(12, 310);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(446, 20);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(30, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "MAC Address";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(30, 73);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(83, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "New IP Address";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(30, 109);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(58, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "New Mask";
            // 
            // btnAssign
            // 
            this.btnAssign.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.btnAssign.Image = global::SolteRia.Properties.Resources.Save;
            this.btnAssign.Location = new System.Drawing.Point(341, 76);
            this.btnAssign.Name = "btnAssign";
            this.btnAssign.Size = new System.Drawing.Size(98, 52);
            this.btnAssign.TabIndex = 1;
            this.btnAssign.Text = "Apply";
            this.btnAssign.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAssign.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnAssign.UseVisualStyleBackColor = true;
            // 
            // pbProgress
            // 
            this.pbProgress.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pbProgress.ForeColor = System.Drawing.Color.FromArgb(14, 137, 72);
            this.pbProgress.Location = new System.Drawing.Point(0, 336);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new System.Drawing.Size(470, 6);
            this.pbProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbProgress.TabIndex = 5;
            // 
            // chkUseLantronix
            // 
            this.chkUseLantronix.AutoSize = true;
            this.chkUseLantronix.Location = new System.Drawing.Point(341, 36);
            this.chkUseLantronix.Name = "chkUseLantronix";
            this.chkUseLantronix.Size = new System.Drawing.Size(93, 17);
            this.chkUseLantronix.TabIndex = 6;
            this.chkUseLantronix.Text = "Lantronix core";
            this.chkUseLantronix.UseVisualStyleBackColor = true;
            this.chkUseLantronix.Visible = false;
            // 
            // txtGateway
            // 
            this.txtGateway.Enabled = false;
            this.txtGateway.Font = new System.Drawing.Font("Segoe UI Variable Small", 9.75F);
            this.txtGateway.Location = new System.Drawing.Point(118, 134);
            this.txtGateway.Name = "txtGateway";
            this.txtGateway.Size = new System.Drawing.Size(188, 25);
            this.txtGateway.TabIndex = 7;
            this.toolTip1.SetToolTip(this.txtGateway, "Optional IPv4 default gateway. It must be in the same subnet as the new device ad" +
        "dress.");
            this.txtGateway.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Enabled = false;
            this.label4.Location = new System.Drawing.Point(30, 140);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(74, 13);
            this.label4.TabIndex = 8;
            this.label4.Text = "New Gateway";
            this.label4.Visible = false;
            // 
            // pnlSteps
            // 
            this.pnlSteps.BackColor = System.Drawing.Color.FromArgb(250, 250, 252);
            this.pnlSteps.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlSteps.Controls.Add(this.lblStep1);
            this.pnlSteps.Controls.Add(this.lblStep2);
            this.pnlSteps.Controls.Add(this.lblStep3);
            this.pnlSteps.Controls.Add(this.lblStep4);
            this.pnlSteps.Controls.Add(this.lblStep5);
            this.pnlSteps.Controls.Add(this.lblCountdown);
            this.pnlSteps.Controls.Add(this.btnCloseNow);
            this.pnlSteps.Location = new System.Drawing.Point(15, 170);
            this.pnlSteps.Name = "pnlSteps";
            this.pnlSteps.Size = new System.Drawing.Size(440, 135);
            this.pnlSteps.TabIndex = 9;
            // 
            // lblStep1
            // 
            this.lblStep1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblStep1.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblStep1.Location = new System.Drawing.Point(8, 8);
            this.lblStep1.Name = "lblStep1";
            this.lblStep1.Size = new System.Drawing.Size(420, 18);
            this.lblStep1.TabIndex = 0;
            this.lblStep1.Text = "○  Validating inputs";
            // 
            // lblStep2
            // 
            this.lblStep2.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblStep2.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblStep2.Location = new System.Drawing.Point(8, 28);
            this.lblStep2.Name = "lblStep2";
            this.lblStep2.Size = new System.Drawing.Size(420, 18);
            this.lblStep2.TabIndex = 1;
            this.lblStep2.Text = "○  Checking IP availability";
            // 
            // lblStep3
            // 
            this.lblStep3.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblStep3.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblStep3.Location = new System.Drawing.Point(8, 48);
            this.lblStep3.Name = "lblStep3";
            this.lblStep3.Size = new System.Drawing.Size(420, 18);
            this.lblStep3.TabIndex = 2;
            this.lblStep3.Text = "○  Setting IP address";
            // 
            // lblStep4
            // 
            this.lblStep4.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblStep4.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblStep4.Location = new System.Drawing.Point(8, 68);
            this.lblStep4.Name = "lblStep4";
            this.lblStep4.Size = new System.Drawing.Size(420, 18);
            this.lblStep4.TabIndex = 3;
            this.lblStep4.Text = "○  Verifying connection";
            // 
            // lblStep5
            // 
            this.lblStep5.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblStep5.ForeColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.lblStep5.Location = new System.Drawing.Point(8, 88);
            this.lblStep5.Name = "lblStep5";
            this.lblStep5.Size = new System.Drawing.Size(420, 18);
            this.lblStep5.TabIndex = 4;
            this.lblStep5.Text = "○  Refreshing device list";
            // 
            // lblCountdown
            // 
            this.lblCountdown.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblCountdown.ForeColor = System.Drawing.Color.FromArgb(100, 100, 100);
            this.lblCountdown.Location = new System.Drawing.Point(8, 110);
            this.lblCountdown.Name = "lblCountdown";
            this.lblCountdown.Size = new System.Drawing.Size(300, 18);
            this.lblCountdown.TabIndex = 5;
            this.lblCountdown.Text = "";
            this.lblCountdown.Visible = false;
            // 
            // btnCloseNow
            // 
            this.btnCloseNow.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(200, 200, 200);
            this.btnCloseNow.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCloseNow.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnCloseNow.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
            this.btnCloseNow.Location = new System.Drawing.Point(340, 106);
            this.btnCloseNow.Name = "btnCloseNow";
            this.btnCloseNow.Size = new System.Drawing.Size(88, 24);
            this.btnCloseNow.TabIndex = 6;
            this.btnCloseNow.Text = "Close Now";
            this.btnCloseNow.UseVisualStyleBackColor = true;
            this.btnCloseNow.Visible = false;
            // 
            // AssignIpForm
            // 
            this.AcceptButton = this.btnAssign;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(470, 342);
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
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AssignIpForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Set New IP Address";
            this.pnlSteps.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
