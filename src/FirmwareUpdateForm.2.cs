using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolteRia {
    public partial class FirmwareUpdateForm : Form {
        private readonly Form1 _mainForm;
        private readonly string _targetIp;
        private readonly string _targetMac;
        private readonly DataItem _targetDevice;
        private readonly bool _knownWifiDevice;
        private string _selectedFilePath;
        private string _selectedFileInfoJson;
        private LxcUploader _uploader;
        private CancellationTokenSource _cts;
        private DeviceOperationLogger _operationLogger;
        private bool _uploadInProgress;
        private System.Windows.Forms.Timer _confirmTimer;
        private int _confirmCountdown;
        private bool _hadError;
        private bool _finalResultReceived;
        private bool _wifiIdentifiedByUploader;
        private int _metadataRequestId;

        public bool UploadSucceeded { get; private set; }

        private readonly StringBuilder _log = new StringBuilder();
        private readonly Color ColorNormal = Color.FromArgb(34, 78, 138);
        private readonly Color ColorSuccess = Color.FromArgb(14, 137, 72);
        private readonly Color ColorError = Color.FromArgb(143, 10, 20);
        private readonly Color ColorDropHighlight = Color.FromArgb(220, 235, 252);
        private readonly Color ColorDropNormal = Color.FromArgb(248, 249, 250);

        public FirmwareUpdateForm(Form1 mainForm, string targetIp, string targetMac, string deviceInfo = "", DataItem targetDevice = null) {
            _mainForm = mainForm;
            _targetIp = targetIp;
            _targetMac = targetMac;
            _targetDevice = targetDevice;
            _knownWifiDevice = targetDevice != null ? targetDevice.IsWifiDevice : FirmwareUploadPolicy.IsWifiDevice(deviceInfo);
            InitializeComponent();
            UpdateWifiOptions();
            Icon = Icon.FromHandle(SolteRia.Properties.Resources.Flash.GetHicon());
            lblTargetIpValue.Text = string.IsNullOrWhiteSpace(deviceInfo) ? _targetIp : deviceInfo;
            lblTargetIpAddress.Text = string.IsNullOrWhiteSpace(deviceInfo) ? "" : _targetIp;
            lblTargetIpAddress.Left = lblTargetIpValue.Right + 4;

            AppendLog("Firmware Update session started");
            AppendLog(string.Format("Device Finder version: {0}", Assembly.GetExecutingAssembly().GetName().Version));
            AppendLog(string.Format("OS: {0} ({1})", Environment.OSVersion, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
            AppendLog(string.Format(".NET: {0}", Environment.Version));
            AppendLog("Computer: " + Environment.MachineName);
            AppendLog("Target: " + targetIp + " (" + targetMac + ")");
            if (!string.IsNullOrWhiteSpace(deviceInfo)) {
                AppendLog("Device info: " + deviceInfo);
            }
            AppendNetworkInfo();
        }

        private void AppendLog(string message) {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            _log.AppendLine("[" + timestamp + "] " + message);
            _operationLogger?.WriteMessage(message);
        }

        private void AppendNetworkInfo() {
            try {
                IPAddress localIp = _mainForm?.GetSelectedNetworkInterfaceIP();
                IPAddress gateway = _mainForm?.GetSelectedNetworkInterfaceGateway();
                if (localIp != null) {
                    AppendLog(string.Format("Local IP: {0}", localIp));
                }
                try {
                    NetworkInterface networkInterface = _mainForm?.selectedInterface;
                    if (networkInterface != null) {
                        UnicastIPAddressInformationCollection addresses = networkInterface.GetIPProperties()?.UnicastAddresses;
                        if (addresses != null) {
                            foreach (UnicastIPAddressInformation address in addresses) {
                                if (address.Address.AddressFamily == AddressFamily.InterNetwork) {
                                    AppendLog(string.Format("Subnet mask: {0}", address.IPv4Mask));
                                    break;
                                }
                            }
                        }
                    }
                } catch {
                }
                if (gateway != null) {
                    AppendLog(string.Format("Gateway: {0}", gateway));
                }
            } catch (Exception ex) {
                AppendLog("Error getting network info: " + ex.Message);
            }
        }

        private void SaveLog() {
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                dialog.Filter = "Log files (*.log)|*.log|Text files (*.txt)|*.txt";
                dialog.FileName = string.Format("fw_update_{0}_{1:yyyyMMdd_HHmmss}.log", _targetIp.Replace(".", "-"), DateTime.Now);
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    try {
                        File.WriteAllText(dialog.FileName, _log.ToString(), Encoding.UTF8);
                        Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\"");
                    } catch (Exception ex) {
                        MessageBox.Show("Error saving log:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
        }

        private void BtnSaveLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            SaveLog();
        }

        private void ShowSaveLogButton() {
            if (!btnSaveLog.Visible) {
                btnSaveLog.Visible = true;
            }
        }

        private void BtnBrowse_Click(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Filter = "PAP firmware files (*.pap)|*.pap";
                dialog.Title = "Select firmware file";
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    LoadFile(dialog.FileName);
                }
            }
        }

        private void PnlDropZone_DragEnter(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && !_uploadInProgress) {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length == 1 && files[0].EndsWith(".pap", StringComparison.OrdinalIgnoreCase)) {
                    e.Effect = DragDropEffects.Copy;
                    pnlDropZone.BackColor = ColorDropHighlight;
                    return;
                }
            }
            e.Effect = DragDropEffects.None;
        }

        private void PnlDropZone_DragLeave(object sender, EventArgs e) {
            pnlDropZone.BackColor = ColorDropNormal;
        }

        private void PnlDropZone_DragDrop(object sender, DragEventArgs e) {
            pnlDropZone.BackColor = ColorDropNormal;
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length == 1 && files[0].EndsWith(".pap", StringComparison.OrdinalIgnoreCase)) {
                    LoadFile(files[0]);
                }
            }
        }

        private async void LoadFile(string filePath) {
            if (_uploadInProgress) {
                return;
            }
            int requestId = ++_metadataRequestId;
            _selectedFilePath = filePath;
            _selectedFileInfoJson = null;
            btnUpload.Enabled = false;
            UpdateWifiOptions();

            string fileName = Path.GetFileName(filePath);
            long fileSize = new FileInfo(filePath).Length;
            lblFileName.Text = fileName;
            lblFileDetails.Text = "Size: " + FormatFileSize(fileSize) + " — Loading metadata...";
            pnlFileInfo.Visible = true;
            AppendLog("File selected: " + filePath + " (" + FormatFileSize(fileSize) + ")");

            try {
                using (LxcUploader uploader = new LxcUploader(null)) {
                    string infoJson = await uploader.GetFileInfoAsync(filePath, CancellationToken.None);
                    if (requestId != _metadataRequestId || _uploadInProgress) {
                        return;
                    }
                    if (!string.IsNullOrEmpty(infoJson)) {
                        _selectedFileInfoJson = infoJson;
                        DisplayMetadata(infoJson, fileSize);
                        AppendLog("Metadata: " + infoJson);
                    } else {
                        lblFileDetails.Text = "Size: " + FormatFileSize(fileSize);
                    }
                }
            } catch (FileNotFoundException) {
                if (requestId != _metadataRequestId) {
                    return;
                }
                lblFileDetails.Text = "Size: " + FormatFileSize(fileSize) + " — (PapFWUploader.exe not found)";
                AppendLog("Warning: PapFWUploader.exe not found, cannot read metadata");
            } catch (Exception ex) {
                if (requestId != _metadataRequestId) {
                    return;
                }
                lblFileDetails.Text = "Size: " + FormatFileSize(fileSize);
                AppendLog("Error reading metadata: " + ex.Message);
            }

            if (requestId != _metadataRequestId || _uploadInProgress) {
                return;
            }
            UpdateWifiOptions();
            btnUpload.Enabled = true;
            lblStatus.Text = "Ready to upload.";
            lblStatus.ForeColor = ColorNormal;
        }

        private void DisplayMetadata(string json, long fileSize) {
            try {
                using (JsonDocument document = JsonDocument.Parse(json)) {
                    JsonElement root = document.RootElement;
                    StringBuilder details = new StringBuilder();
                    if (root.TryGetProperty("name", out JsonElement name)) {
                        details.Append(name.GetString());
                        if (root.TryGetProperty("version", out JsonElement version)) {
                            details.Append(" v" + version.GetString());
                        }
                    }
                    details.Append("  •  " + FormatFileSize(fileSize));
                    if (root.TryGetProperty("build_date", out JsonElement buildDate) && DateTime.TryParse(buildDate.GetString(), out DateTime parsedDate)) {
                        details.Append(string.Format("  •  Build: {0:d.M.yyyy}", parsedDate));
                    }
                    if (root.TryGetProperty("variants", out JsonElement variants) && variants.ValueKind == JsonValueKind.Array) {
                        StringBuilder variantList = new StringBuilder();
                        foreach (JsonElement variant in variants.EnumerateArray()) {
                            if (variantList.Length > 0) {
                                variantList.Append(", ");
                            }
                            variantList.Append(variant.GetString());
                        }
                        if (variantList.Length > 0) {
                            details.Append(string.Format("  •  Content: {0}", variantList));
                        }
                    }
                    lblFileDetails.Text = details.ToString();
                }
            } catch {
                lblFileDetails.Text = "Size: " + FormatFileSize(fileSize);
            }
        }

        private string FormatFileSize(long bytes) {
            if (bytes >= 1048576L) {
                return string.Format("{0:F1} MB", bytes / 1048576d);
            }
            if (bytes >= 1024L) {
                return string.Format("{0:F0} KB", bytes / 1024d);
            }
            return string.Format("{0} B", bytes);
        }

        private string GetUploadMode() {
            FirmwareUploadWorkflow workflow = FirmwareUploadPolicy.GetWorkflow(_selectedFileInfoJson);
            if (workflow == FirmwareUploadWorkflow.Wifi) {
                return "WiFi OTA";
            }
            if (workflow == FirmwareUploadWorkflow.Ethernet) {
                return "Ethernet PAP";
            }
            if (string.IsNullOrWhiteSpace(_selectedFileInfoJson)) {
                return "Unknown";
            }
            try {
                using (JsonDocument document = JsonDocument.Parse(_selectedFileInfoJson)) {
                    JsonElement root = document.RootElement;
                    string mode = GetMetadataString(root, "upload_mode") ?? GetMetadataString(root, "mode") ?? GetMetadataString(root, "device_type") ?? string.Empty;
                    if (mode.IndexOf("wifi", StringComparison.OrdinalIgnoreCase) >= 0 || mode.IndexOf("xpico", StringComparison.OrdinalIgnoreCase) >= 0) {
                        return "WiFi OTA";
                    }
                    if (mode.IndexOf("msp", StringComparison.OrdinalIgnoreCase) >= 0 || mode.IndexOf("5-step", StringComparison.OrdinalIgnoreCase) >= 0) {
                        return "MSP 5-step";
                    }
                    if (mode.IndexOf("tftp", StringComparison.OrdinalIgnoreCase) >= 0 || mode.IndexOf("ethernet", StringComparison.OrdinalIgnoreCase) >= 0) {
                        return "direct TFTP";
                    }
                }
            } catch {
            }
            return "Unknown";
        }

        private static string GetMetadataString(JsonElement root, string propertyName) {
            if (!root.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind != JsonValueKind.String) {
                return null;
            }
            return value.GetString();
        }

        private void BtnUpload_Click(object sender, EventArgs e) {
            if (string.IsNullOrEmpty(_selectedFilePath) || string.IsNullOrEmpty(_targetIp)) {
                return;
            }
            ShowConfirmOverlay();
        }

        private void ShowConfirmOverlay() {
            lblConfirmMessage.Text = "Upload firmware to " + _targetIp + "?\nFile: " + Path.GetFileName(_selectedFilePath);
            pnlConfirmOverlay.Visible = true;
            pnlConfirmOverlay.BringToFront();
            btnConfirmYes.Enabled = false;
            btnConfirmNo.Focus();
            _confirmCountdown = 5;
            btnConfirmYes.Text = string.Format("Yes ({0})", _confirmCountdown);
            _confirmTimer = new System.Windows.Forms.Timer();
            _confirmTimer.Interval = 1000;
            _confirmTimer.Tick += ConfirmTimer_Tick;
            _confirmTimer.Start();
        }

        private void ConfirmTimer_Tick(object sender, EventArgs e) {
            _confirmCountdown--;
            if (_confirmCountdown <= 0) {
                _confirmTimer.Stop();
                _confirmTimer.Dispose();
                _confirmTimer = null;
                btnConfirmYes.Text = "Yes";
                btnConfirmYes.Enabled = true;
                return;
            }
            btnConfirmYes.Text = string.Format("Yes ({0})", _confirmCountdown);
        }

        private void BtnConfirmYes_Click(object sender, EventArgs e) {
            HideConfirmOverlay();
            StartUpload();
        }

        private void BtnConfirmNo_Click(object sender, EventArgs e) {
            HideConfirmOverlay();
        }

        private void HideConfirmOverlay() {
            pnlConfirmOverlay.Visible = false;
            if (_confirmTimer != null) {
                _confirmTimer.Stop();
                _confirmTimer.Dispose();
                _confirmTimer = null;
            }
        }

        private void PnlConfirmOverlay_Paint(object sender, PaintEventArgs e) {
            using (Pen borderPen = new Pen(Color.FromArgb(200, 160, 160), 1f)) {
                Rectangle bounds = pnlConfirmOverlay.ClientRectangle;
                bounds.Width--;
                bounds.Height--;
                e.Graphics.DrawRectangle(borderPen, bounds);
            }
        }

        private async void StartUpload() {
            if (_uploadInProgress || string.IsNullOrEmpty(_selectedFilePath)) {
                return;
            }
            SetUploadState(true);
            _finalResultReceived = false;
            _hadError = false;
            _operationLogger = DeviceOperationLogger.Begin("Firmware-Upgrade", new KeyValuePair<string, string>[] {
                new KeyValuePair<string, string>("Device IP", _targetIp),
                new KeyValuePair<string, string>("Device MAC", _targetMac),
                new KeyValuePair<string, string>("Firmware file", _selectedFilePath),
                new KeyValuePair<string, string>("Firmware metadata", _selectedFileInfoJson ?? "Unavailable"),
                new KeyValuePair<string, string>("Selected local IP", _mainForm?.GetSelectedNetworkInterfaceIP()?.ToString() ?? "Unknown"),
                new KeyValuePair<string, string>("Selected gateway", _mainForm?.GetSelectedNetworkInterfaceGateway()?.ToString() ?? "Unknown")
            });
            AppendLog("Upload started: " + _selectedFilePath + " → " + _targetIp);
            _cts = new CancellationTokenSource();
            try {
                _uploader = new LxcUploader(null);
                _uploader.LogReceived += Uploader_LogReceived;
                _uploader.ProgressChanged += Uploader_ProgressChanged;
                AppendLog("PapFWUploader version: " + await _uploader.GetVersionAsync(_cts.Token));
                AppendLog("Upload mode: " + GetUploadMode());

                UploadResponse response = await _uploader.UploadAsync(_selectedFilePath, _targetIp, CreateUploadOptions(false), _cts.Token);
                FwUploadResult result = response.Code;
                string resultMessage = response.Message;
                AppendLog(string.Format("Upload result: {0}", result));
                AppendFinalUploadResult(response);

                if (result == FwUploadResult.Success) {
                    await CompleteSuccessfulUploadAsync(response);
                    return;
                }

                if (result == FwUploadResult.PnMismatchHard) {
                    _hadError = true;
                    ShowSaveLogButton();
                    pbProgress.Value = 0;
                    AppendLog("Upload result: PnMismatchHard (exit 7) — firmware PN does not match device PN");
                    string mismatchMessage = !string.IsNullOrWhiteSpace(resultMessage) ? resultMessage : "Firmware is not intended for this device (product number mismatch). Upload cannot proceed.";
                    SetStatus(mismatchMessage, ColorError);
                    AppendLog("Upload failed: " + mismatchMessage);
                    MessageBox.Show(this, mismatchMessage, "Product Number Mismatch", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                if (result == FwUploadResult.PnCheckFailedUnknown) {
                    AppendLog("Upload result: PnCheckFailedUnknown (exit 10) — asking user whether to skip PN check");
                    string checkMessage = !string.IsNullOrWhiteSpace(resultMessage) ? resultMessage : "Product number could not be verified.";
                    if (MessageBox.Show(this, checkMessage + "\n\nDo you want to continue anyway?", "Product Number Check Failed", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes) {
                        AppendLog("User confirmed skip of PN check — retrying upload with --skip-pn-check");
                        _uploader.LogReceived -= Uploader_LogReceived;
                        _uploader.ProgressChanged -= Uploader_ProgressChanged;
                        _uploader.Dispose();
                        _uploader = null;
                        _cts?.Dispose();
                        _cts = new CancellationTokenSource();
                        _uploader = new LxcUploader(null);
                        _uploader.LogReceived += Uploader_LogReceived;
                        _uploader.ProgressChanged += Uploader_ProgressChanged;
                        _finalResultReceived = false;
                        pbProgress.Value = 0;

                        UploadResponse retryResponse = await _uploader.UploadAsync(_selectedFilePath, _targetIp, CreateUploadOptions(true), _cts.Token);
                        FwUploadResult retryResult = retryResponse.Code;
                        AppendLog(string.Format("Upload result (skip-pn-check): {0}", retryResult));
                        AppendFinalUploadResult(retryResponse);
                        if (retryResult == FwUploadResult.Success) {
                            await CompleteSuccessfulUploadAsync(retryResponse);
                            return;
                        }
                        _hadError = true;
                        ShowSaveLogButton();
                        pbProgress.Value = 0;
                        string retryError = GetUploadErrorMessage(retryResponse);
                        SetStatus(retryError, ColorError);
                        AppendLog("Upload failed: " + retryError);
                        return;
                    }
                    _hadError = true;
                    ShowSaveLogButton();
                    pbProgress.Value = 0;
                    string declinedMessage = !string.IsNullOrWhiteSpace(resultMessage) ? resultMessage : "Product number check failed.";
                    SetStatus(declinedMessage, ColorError);
                    AppendLog("User declined to skip PN check — upload aborted");
                    return;
                }

                _hadError = true;
                ShowSaveLogButton();
                pbProgress.Value = 0;
                string errorMessage = GetUploadErrorMessage(response);
                SetStatus(errorMessage, ColorError);
                AppendLog("Upload failed: " + errorMessage);
            } catch (OperationCanceledException) {
                _hadError = true;
                ShowSaveLogButton();
                pbProgress.Value = 0;
                SetStatus("Upload cancelled.", ColorError);
                AppendLog("Upload cancelled by user");
            } catch (FileNotFoundException ex) {
                _hadError = true;
                ShowSaveLogButton();
                pbProgress.Value = 0;
                SetStatus("PapFWUploader.exe not found.", ColorError);
                AppendLog("Error: " + ex.Message);
                MessageBox.Show("PapFWUploader.exe was not found in the application directory.\n\nPlease ensure it is included in the installation.", "Uploader Not Found", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            } catch (Exception ex) {
                _hadError = true;
                ShowSaveLogButton();
                pbProgress.Value = 0;
                SetStatus("Error: " + ex.Message, ColorError);
                AppendLog(string.Format("Unexpected error: {0}", ex));
            } finally {
                if (_uploader != null) {
                    _uploader.LogReceived -= Uploader_LogReceived;
                    _uploader.ProgressChanged -= Uploader_ProgressChanged;
                    _uploader.Dispose();
                    _uploader = null;
                }
                _cts?.Dispose();
                _cts = null;
                _operationLogger?.Dispose();
                _operationLogger = null;
                SetUploadState(false);
            }
        }

        private bool KnownWifiDevice {
            get {
                if (!_knownWifiDevice && !_wifiIdentifiedByUploader) {
                    return _targetDevice?.IsWifiDevice ?? false;
                }
                return true;
            }
        }

        private bool KnownEthernetDevice {
            get {
                if (!KnownWifiDevice) {
                    return !string.IsNullOrWhiteSpace(_targetDevice?.DeviceTypeFromXml);
                }
                return false;
            }
        }

        private void ChkAdvancedWifi_CheckedChanged(object sender, EventArgs e) {
            UpdateWifiOptions();
        }

        private void UpdateWifiOptions() {
            bool canUseWifiOptions = FirmwareUploadPolicy.CanUseWifiOptions(_selectedFileInfoJson, KnownEthernetDevice, KnownWifiDevice);
            if (!canUseWifiOptions) {
                chkAdvancedWifi.Checked = false;
            }
            bool showForceOptions = canUseWifiOptions && chkAdvancedWifi.Checked;
            if (!showForceOptions) {
                chkForceXpico.Checked = false;
                chkForceMsp.Checked = false;
            }
            chkAdvancedWifi.Visible = canUseWifiOptions;
            chkAdvancedWifi.Enabled = canUseWifiOptions && !_uploadInProgress;
            chkForceXpico.Visible = showForceOptions;
            chkForceMsp.Visible = showForceOptions;
            chkForceXpico.Enabled = showForceOptions && !_uploadInProgress;
            chkForceMsp.Enabled = showForceOptions && !_uploadInProgress;
        }

        private UploadOptions CreateUploadOptions(bool skipPnCheck = false) {
            bool advanced = FirmwareUploadPolicy.CanUseWifiOptions(_selectedFileInfoJson, KnownEthernetDevice, KnownWifiDevice) && chkAdvancedWifi.Checked;
            return new UploadOptions {
                ForceXpico = advanced && chkForceXpico.Checked,
                ForceMsp = advanced && chkForceMsp.Checked,
                SkipPnCheckWhenUnknown = skipPnCheck
            };
        }

        private void AppendFinalUploadResult(UploadResponse response) {
            _finalResultReceived = true;
            _wifiIdentifiedByUploader |= FirmwareUploadPolicy.IsWifiResult(response);
            UpdateWifiOptions();
            AppendLog("CLI result: result_code=" + (response.ResultCode?.ToString() ?? "missing")
                + ", exit_code=" + (response.ExitCode?.ToString() ?? "unknown")
                + ", error_code=" + (response.ErrorCode ?? "none")
                + ", supports_telnet_reset=" + (response.SupportsTelnetReset?.ToString() ?? "unknown")
                + ", tcp_reconnects=" + (response.TcpReconnects?.ToString() ?? "unknown")
                + ", aborted=" + (response.Aborted?.ToString() ?? "unknown"));
            if (!string.IsNullOrWhiteSpace(response.ErrorMessage)) {
                AppendLog("CLI error_message: " + response.ErrorMessage);
            }
            if (response.LinesSent.HasValue) {
                AppendLog(string.Format("MSP Flash statistics: {0}/{1} lines", response.LinesSent, response.TotalLines));
            }
            if (response.TcpReconnects > 5) {
                AppendLog("WARNING: High number of TCP reconnects - network may be unstable");
            }
            AppendWifiUploadResult(response);
        }

        private async Task CompleteSuccessfulUploadAsync(UploadResponse response) {
            UploadSucceeded = true;
            SetStatus(GetSuccessStatus(response), ColorSuccess);
            pbProgress.Value = 100;
            AppendLog(FirmwareUploadPolicy.NothingUploaded(response) ? "Firmware is already up to date — nothing was uploaded." : "Upload completed successfully");
            await OfferFactoryResetAfterUploadAsync(response);
        }

        private string GetUploadErrorMessage(UploadResponse response) {
            return FirmwareUploadPolicy.GetFlashErrorMessage(response) ?? GetUploadResultMessage(response.Code, response.Message);
        }

        private void AppendWifiUploadResult(UploadResponse response) {
            if (!FirmwareUploadPolicy.IsWifiResult(response)) {
                return;
            }
            AppendLog("WiFi upload: PN " + (response.ProductNumber?.ToString() ?? "unknown")
                + ", xPico " + GetComponentStatus(response.XpicoUpdated, response.XpicoBefore)
                + ", MSP " + GetComponentStatus(response.MspUpdated, response.MspBefore));
            if (response.LinesSent.HasValue) {
                AppendLog(string.Format("WiFi MSP burn: {0}/{1} lines", response.LinesSent, response.TotalLines));
            }
            if (response.RecoveryAttempted.HasValue) {
                string recovery = response.RecoveryAttempted.Value
                    ? (response.RecoverySucceeded.GetValueOrDefault() ? "succeeded" : "failed")
                    : "not attempted";
                AppendLog("WiFi automatic recovery: " + recovery);
            }
        }

        private string GetSuccessStatus(UploadResponse response) {
            return FirmwareUploadPolicy.GetSuccessMessage(response);
        }

        private static string GetComponentStatus(bool? updated, string previousVersion) {
            return FirmwareUploadPolicy.GetComponentStatus(updated, previousVersion);
        }

        private async Task OfferFactoryResetAfterUploadAsync(UploadResponse uploadResponse) {
            if (_mainForm == null || string.IsNullOrWhiteSpace(_targetIp) || string.IsNullOrWhiteSpace(_targetMac)) {
                return;
            }
            await FirmwareUploadFactoryResetOffer.ShowAsync(
                uploadResponse,
                defaultButton => MessageBox.Show(_mainForm, "Firmware upload completed successfully.\r\n\r\nDo you want to restore the device to factory defaults now?", "Restore Factory Defaults", MessageBoxButtons.YesNo, MessageBoxIcon.Question, defaultButton),
                () => _mainForm.ResetDeviceToFactoryDefaultsAsync(_targetIp, _targetMac),
                _selectedFileInfoJson,
                KnownWifiDevice);
        }

        private void BtnCancel_Click(object sender, EventArgs e) {
            if (_uploadInProgress && MessageBox.Show("Cancel firmware upload?\n\nThis may leave the device in an inconsistent state.", "Cancel Upload", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes) {
                _cts?.Cancel();
                _uploader?.Cancel();
                AppendLog("Cancel requested by user");
            }
        }

        private void Uploader_LogReceived(string message, FwLogLevel level) {
            if (InvokeRequired) {
                BeginInvoke(new Action(() => Uploader_LogReceived(message, level)));
                return;
            }
            AppendLog(string.Format("[{0}] {1}", level, message));
            if (_finalResultReceived || !_uploadInProgress) {
                return;
            }
            if (message.IndexOf("[Recovery] Waiting", StringComparison.OrdinalIgnoreCase) >= 0) {
                SetStatus("Waiting for device recovery", ColorNormal);
                return;
            }
            Color color;
            switch (level) {
                case FwLogLevel.Error:
                    color = ColorError;
                    break;
                case FwLogLevel.Success:
                    color = ColorSuccess;
                    break;
                default:
                    color = ColorNormal;
                    break;
            }
            SetStatus(message, color);
        }

        private void Uploader_ProgressChanged(int percentage) {
            if (InvokeRequired) {
                BeginInvoke(new Action(() => Uploader_ProgressChanged(percentage)));
                return;
            }
            if (_finalResultReceived || !_uploadInProgress) {
                return;
            }
            pbProgress.Value = Math.Max(pbProgress.Value, Math.Min(Math.Max(percentage, 0), 99));
        }

        private void SetUploadState(bool uploading) {
            _uploadInProgress = uploading;
            btnUpload.Visible = !uploading;
            btnCancel.Visible = uploading;
            btnClose.Visible = !uploading;
            btnBrowse.Enabled = !uploading;
            pnlDropZone.AllowDrop = !uploading;
            UpdateWifiOptions();
            if (uploading) {
                pbProgress.Value = 0;
                return;
            }
            if (_hadError) {
                pbProgress.Value = 0;
            }
        }

        private void SetStatus(string text, Color color) {
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }

        private string GetUploadResultMessage(FwUploadResult result, string resultMessage = null) {
            bool hasMessage = !string.IsNullOrWhiteSpace(resultMessage);
            switch (result) {
                case FwUploadResult.ParsingError:
                    return hasMessage ? "Firmware file error: " + resultMessage : "Error parsing firmware file.";
                case FwUploadResult.UploadError:
                    return hasMessage ? "Upload failed: " + resultMessage : "Upload failed.";
                case FwUploadResult.HttpUnavailable:
                    return hasMessage ? resultMessage : "Upload OK, but device is not responding.";
                case FwUploadResult.InvalidParameters:
                    return hasMessage ? "Invalid parameters: " + resultMessage : "Invalid parameters.";
                case FwUploadResult.NoEntriesForVariant:
                    return "Firmware contains no entries for this device variant.";
                case FwUploadResult.FirmwareCompatibilityError:
                    return hasMessage ? resultMessage : "Firmware is not compatible with this device.";
                case FwUploadResult.PnMismatchHard:
                    return hasMessage ? resultMessage : "Firmware is not intended for this device (product number mismatch).";
                case FwUploadResult.PnCheckFailedUnknown:
                    return hasMessage ? resultMessage : "Product number could not be verified.";
                case FwUploadResult.DeviceTypeMismatch:
                    return hasMessage ? resultMessage : "Firmware does not match this device type or variant.";
                default:
                    if (!hasMessage) {
                        return string.Format("Uploader returned unknown error code {0}.", (int)result);
                    }
                    return string.Format("Uploader error ({0}): {1}", (int)result, resultMessage);
            }
        }

        private void BtnClose_Click(object sender, EventArgs e) {
            Close();
        }

        private void FirmwareUpdateForm_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape && !_uploadInProgress) {
                Close();
                return;
            }
            if (e.Control && e.KeyCode == Keys.L) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                SaveLog();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (_uploadInProgress) {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
