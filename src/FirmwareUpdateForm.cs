/*
 * Runs one firmware update of one networked device from a dialog. A chosen or dropped .pap file is
 * passed to a short-lived LxcUploader to read its metadata. In parallel, OnShown starts a device
 * probe that can block uploading. The Upload button opens a countdown overlay, and its Yes button
 * runs StartUpload. StartUpload wires the uploader's log and progress events back onto the UI
 * thread, branches on the result code (including one retry without the product number check), and
 * on success offers a factory reset through the main form. Shared flags such as _uploadInProgress,
 * _metadataRequestId and _tftpBlocked decide which late async results may still change the UI, and
 * every step goes into an in-memory log the user can save.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using SolteRia.Properties;

namespace SolteRia
{
    /// <summary>
    /// Holds all state for a single target device, fixed at construction. UploadSucceeded is only
    /// ever set to true, by CompleteSuccessfulUploadAsync, so after the dialog closes the caller
    /// can tell whether any attempt in this session succeeded.
    /// </summary>
    public class FirmwareUpdateForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// May be null; every use goes through a null-conditional access or, in
        /// OfferFactoryResetAfterUploadAsync, an explicit null check.
        /// </summary>
        private readonly Form1 _mainForm;
        private readonly string _targetIp;
        private readonly string _targetMac;
        /// <summary>
        /// Optional; when it is null, WiFi detection falls back to parsing the deviceInfo text.
        /// </summary>
        private readonly DataItem _targetDevice;
        private readonly bool _knownWifiDevice;
        /// <summary>
        /// Set as soon as a file is picked, before its metadata arrives; StartUpload and the
        /// confirmation text both read it.
        /// </summary>
        private string _selectedFilePath;
        /// <summary>
        /// Stays null until a metadata read for the current file succeeds; a null value makes
        /// GetUploadMode report "Unknown" and is logged as "Unavailable" in the operation logger
        /// header.
        /// </summary>
        private string _selectedFileInfoJson;
        /// <summary>
        /// Lives only for one StartUpload run; the finally block disposes it and sets it to null,
        /// which is why BtnCancel_Click calls it with ?.
        /// </summary>
        private LxcUploader _uploader;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Created per upload; while it is non-null, AppendLog mirrors each message into it, so
        /// lines logged before or after an upload reach only _log.
        /// </summary>
        private DeviceOperationLogger _operationLogger;
        /// <summary>
        /// Changed only through SetUploadState; async continuations check it to drop late metadata,
        /// probe results, drags, log events and progress events.
        /// </summary>
        private bool _uploadInProgress;
        private System.Windows.Forms.Timer _confirmTimer;
        private int _confirmCountdown;
        /// <summary>
        /// The whole session log, timestamped and never cleared, which SaveLog writes out on
        /// request.
        /// </summary>
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();
        /// <summary>
        /// Read by SetUploadState(false) to decide whether the progress bar is reset to 0 or left
        /// at its final value.
        /// </summary>
        private bool _hadError;
        /// <summary>
        /// Once true, uploader log and progress events still go into the log but no longer change
        /// the status label or progress bar, so trailing output cannot overwrite the final status.
        /// </summary>
        private bool _finalResultReceived;
        /// <summary>
        /// Sticky: it is only ever ORed to true from an upload result, after which KnownWifiDevice
        /// stays true for the rest of the session.
        /// </summary>
        private bool _wifiIdentifiedByUploader;
        private readonly bool _knownInFwLoader;
        /// <summary>
        /// Incremented on every LoadFile. Example: file A gets id 1, then file B gets id 2 before
        /// A's metadata returns; A's continuation sees 1 != 2 and drops its result.
        /// </summary>
        private int _metadataRequestId;
        /// <summary>
        /// Set only by the probe and never reset here, so once TFTP is found disabled the dialog
        /// must be reopened before Upload can be enabled again.
        /// </summary>
        private bool _tftpBlocked;
        /// <summary>
        /// Created in OnShown and cancelled in OnFormClosing so a probe still running does not
        /// touch a closed window.
        /// </summary>
        private CancellationTokenSource _probeCts;
        private IContainer components;
        private TableLayoutPanel tblMain;
        private FlowLayoutPanel pnlTarget;
        private FlowLayoutPanel pnlForce;
        private TableLayoutPanel pnlButtons;
        private FlowLayoutPanel flowButtons;
        private Panel pnlDropZone;
        private Label lblDropHint;
        private Button btnBrowse;
        private Panel pnlFileInfo;
        private Label lblFileName;
        private Label lblFileDetails;
        private Label lblTargetIp;
        private Label lblTargetIpValue;
        private Label lblTargetIpAddress;
        private CheckBox chkAdvancedWifi;
        private ToolTip uploadToolTip;
        private CheckBox chkForceXpico;
        private CheckBox chkForceMsp;
        private Label lblStatus;
        private ProgressBar pbProgress;
        private Button btnUpload;
        private Button btnCancel;
        private Button btnClose;
        private Panel pnlConfirmOverlay;
        private Label lblConfirmMessage;
        private Label lblConfirmWarning;
        private Button btnConfirmYes;
        private Button btnConfirmNo;
        private LinkLabel btnSaveLog;

        /// <summary>
        /// ColorNormal matches the initial ForeColor of lblStatus, and ColorDropNormal matches the
        /// drop zone's initial BackColor, so restoring these values returns the controls to how
        /// InitializeComponent built them.
        /// </summary>
        private readonly Color ColorNormal = Color.FromArgb(0x22, 0x4E, 0x8A);
        private readonly Color ColorSuccess = Color.FromArgb(0x0E, 0x89, 0x48);
        private readonly Color ColorError = Color.FromArgb(0x8F, 0x0A, 0x14);
        private readonly Color ColorDropHighlight = Color.FromArgb(0xDC, 0xEB, 0xFC);
        private readonly Color ColorDropNormal = Color.FromArgb(0xF8, 0xF9, 0xFA);

        public bool UploadSucceeded { get; private set; }

        /// <summary>
        /// deviceInfo serves three purposes: WiFi detection when no DataItem is given, the text
        /// shown in the target row, and the firmware loader check.
        /// </summary>
        public FirmwareUpdateForm(
            Form1 mainForm,
            string targetIp,
            string targetMac,
            string deviceInfo = "",
            DataItem targetDevice = null)
        {
            _mainForm = mainForm;
            _targetIp = targetIp;
            _targetMac = targetMac;
            _targetDevice = targetDevice;
            // An explicit DataItem wins over the deviceInfo text for the WiFi decision.
            _knownWifiDevice = targetDevice != null
                ? targetDevice.IsWifiDevice
                : FirmwareUploadPolicy.IsWifiDevice(deviceInfo);

            // Must run first, because every control referenced below, including the ones the size
            // handlers hook, is created there.
            InitializeComponent();
            // Layout is fixed-width (464) and height is determined by content, so
            // text changes (status updates, files with longer names) can never
            // resize or clip the window. The form is re-fitted whenever the
            // content height changes.
            tblMain.SizeChanged += (s, e) => FitToContent();
            // Layout fires when child sizes change (for example, a wrapped status label), which
            // SizeChanged alone may not report for an auto-sized panel.
            tblMain.Layout += (s, e) => FitToContent();
            // Showing the overlay can need more height than the table has, so its visibility
            // change also re-fits the form.
            pnlConfirmOverlay.VisibleChanged += (s, e) => FitToContent();
            FitToContent();
            // Sets the advanced WiFi checkboxes for the state before any file is loaded (no
            // metadata yet).
            UpdateWifiOptions();

            // The window icon is built from the Flash bitmap resource through its icon handle.
            Icon = System.Drawing.Icon.FromHandle(Resources.Flash.GetHicon());

            // The placeholder shown while a device is still being identified counts as no
            // information, so the target row falls back to the IP and the firmware loader check
            // sees an empty string.
            if (string.Equals(deviceInfo?.Trim(), "Identifying...", StringComparison.OrdinalIgnoreCase))
                deviceInfo = string.Empty;
            // Used only to add a line to the log when the product number check fails.
            _knownInFwLoader = DataItem.IsFirmwareLoaderInfo(deviceInfo);

            // Show product name (or bootloader identification) instead of IP in the target row
            lblTargetIpValue.Text = string.IsNullOrWhiteSpace(deviceInfo) ? _targetIp : deviceInfo;
            // When a product name is shown, the IP moves to the second label; otherwise the IP
            // already fills the first label and the second stays blank to avoid showing it twice.
            lblTargetIpAddress.Text = string.IsNullOrWhiteSpace(deviceInfo) ? "" : _targetIp;

            // Write session header to log
            AppendLog("Firmware Update session started");
            // These header lines are written before any operation logger exists, so they reach
            // only _log.
            AppendLog($"Device Finder version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            AppendLog($"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})");
            AppendLog($".NET: {Environment.Version}");
            AppendLog($"Computer: {Environment.MachineName}");
            AppendLog($"Target: {targetIp} ({targetMac})");
            if (!string.IsNullOrWhiteSpace(deviceInfo))
                AppendLog($"Device info: {deviceInfo}");

            // Network details go last in the session header, after the target line.
            AppendNetworkInfo();
        }

        /// <summary>
        /// Sizes the form client area to the content (at least 464px wide) and
        /// keeps the confirmation overlay fully visible when it is shown.
        /// </summary>
        private void FitToContent()
        {
            // tblMain is AutoSize with GrowAndShrink, so its Size is the size its content needs.
            Size mainSize = tblMain.Size;
            // The overlay sits directly on the form at a fixed place (top 50, height 180), so its
            // Bottom is 230 and it needs 240 pixels of height. Example: a 464x200 table with the
            // overlay shown gives a 464x240 client area.
            int extraBottom = pnlConfirmOverlay.Visible ? pnlConfirmOverlay.Bottom + 10 : 0;
            Size target = new Size(
                Math.Max(mainSize.Width, 464),
                Math.Max(mainSize.Height, extraBottom));

            // Assigning only on a real change keeps the SizeChanged and Layout handlers from
            // resizing the form again when nothing differs.
            if (ClientSize != target)
                ClientSize = target;
        }

        private void AppendLog(string message)
        {
            // Local time with millisecond precision, so fast uploader output stays in order when
            // the log is read.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            _log.AppendLine($"[{timestamp}] {message}");
            // The operation logger gets the bare message, without this timestamp prefix.
            _operationLogger?.WriteMessage(message);
        }

        /// <summary>
        /// Every line goes through AppendLog, so the details land in the session header.
        /// </summary>
        private void AppendNetworkInfo()
        {
            // The outer try keeps a failure in the main form's interface queries from breaking the
            // constructor; the failure is logged instead.
            try
            {
                // Get network interface info from main form
                IPAddress localIp = _mainForm?.GetSelectedNetworkInterfaceIP();
                IPAddress gateway = _mainForm?.GetSelectedNetworkInterfaceGateway();

                if (localIp != null)
                    AppendLog($"Local IP: {localIp}");

                // Get subnet mask from selected interface
                try
                {
                    var selectedInterface = _mainForm?.selectedInterface;
                    if (selectedInterface != null)
                    {
                        var ipProps = selectedInterface.GetIPProperties();
                        var unicastAddresses = ipProps?.UnicastAddresses;
                        if (unicastAddresses != null)
                        {
                            foreach (var addr in unicastAddresses)
                            {
                                // Only the mask of the first IPv4 unicast address on the selected
                                // interface is logged; IPv6 entries are skipped.
                                if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    AppendLog($"Subnet mask: {addr.IPv4Mask}");
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // If we can't get it, skip subnet mask
                }

                if (gateway != null)
                    AppendLog($"Gateway: {gateway}");
            }
            catch (Exception ex)
            {
                AppendLog($"Error getting network info: {ex.Message}");
            }
        }

        private void SaveLog()
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "Log files (*.log)|*.log|Text files (*.txt)|*.txt";
                // Dots in the IP become dashes so the address does not read as extra file
                // extensions (a.b.c.d becomes a-b-c-d), followed by a yyyyMMdd_HHmmss stamp.
                sfd.FileName = $"fw_update_{_targetIp.Replace(".", "-")}_{DateTime.Now:yyyyMMdd_HHmmss}.log";

                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Explorer is started inside the same try, so a failure to open the folder
                        // is also reported as an error saving the log, even though the file has
                        // already been written.
                        System.IO.File.WriteAllText(sfd.FileName, _log.ToString(), System.Text.Encoding.UTF8);
                        // Open folder with file selected
                        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{sfd.FileName}\"");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving log:\n{ex.Message}", "Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void BtnSaveLog_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SaveLog();
        }

        /// <summary>
        /// The link is never hidden again once shown; it appears after the first error of the
        /// session.
        /// </summary>
        private void ShowSaveLogButton()
        {
            if (!btnSaveLog.Visible)
            {
                btnSaveLog.Visible = true;
            }
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "PAP firmware files (*.pap)|*.pap";
                ofd.Title = "Select firmware file";

                // Start in Downloads
                string downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (Directory.Exists(downloadsPath))
                    ofd.InitialDirectory = downloadsPath;

                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    LoadFile(ofd.FileName);
                }
            }
        }

        /// <summary>
        /// The form is wired to the same three handlers, so a drop anywhere on the window works,
        /// but only the drop zone is highlighted.
        /// </summary>
        private void PnlDropZone_DragEnter(object sender, DragEventArgs e)
        {
            // Drops are refused while an upload runs; the drop zone's AllowDrop is also turned off
            // then, but the form's own AllowDrop stays true, so this check is what blocks
            // form-level drops.
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && !_uploadInProgress)
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only a single file ending in .pap (any case) is accepted; two files, or one file
                // of another type, get DragDropEffects.None and no highlight.
                if (files.Length == 1 && files[0].EndsWith(".pap", StringComparison.OrdinalIgnoreCase))
                {
                    e.Effect = DragDropEffects.Copy;
                    pnlDropZone.BackColor = ColorDropHighlight;
                    return;
                }
            }
            e.Effect = DragDropEffects.None;
        }

        private void PnlDropZone_DragLeave(object sender, EventArgs e)
        {
            pnlDropZone.BackColor = ColorDropNormal;
        }

        private void PnlDropZone_DragDrop(object sender, DragEventArgs e)
        {
            // The highlight is cleared first, because DragLeave does not fire when a drop
            // completes.
            pnlDropZone.BackColor = ColorDropNormal;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // The same single-.pap rule is checked again; this handler does not check
                // _uploadInProgress itself and relies on LoadFile returning early.
                if (files.Length == 1 && files[0].EndsWith(".pap", StringComparison.OrdinalIgnoreCase))
                {
                    LoadFile(files[0]);
                }
            }
        }

        /// <summary>
        /// async void, started from UI events; it reads the file size itself and asks a separate
        /// LxcUploader instance for the metadata JSON.
        /// </summary>
        private async void LoadFile(string filePath)
        {
            if (_uploadInProgress)
                return;

            // Taking a fresh id before the first await lets every later check tell whether a newer
            // file has replaced this one.
            int requestId = ++_metadataRequestId;
            _selectedFilePath = filePath;
            // Clearing the old metadata and disabling Upload before awaiting keeps a previous
            // file's metadata from being paired with the new path.
            _selectedFileInfoJson = null;
            btnUpload.Enabled = false;
            // With the metadata cleared, the WiFi options are re-evaluated and may close until the
            // new metadata arrives.
            UpdateWifiOptions();

            string fileName = Path.GetFileName(filePath);
            // Read outside the try below, so an unreadable path fails here rather than in the
            // metadata handling.
            long fileSize = new FileInfo(filePath).Length;

            lblFileName.Text = fileName;
            lblFileDetails.Text = $"Size: {FormatFileSize(fileSize)} — Loading metadata...";
            pnlFileInfo.Visible = true;

            AppendLog($"File selected: {filePath} ({FormatFileSize(fileSize)})");

            // Get firmware metadata
            try
            {
                // A separate uploader used only for this read and disposed right after; it is
                // never the one StartUpload uses.
                using (var uploader = new LxcUploader())
                {
                    string info = await uploader.GetFileInfoAsync(filePath);
                    // Between the request and the reply the user may have picked another file or
                    // started the upload; in either case this result is dropped without touching
                    // the UI.
                    if (requestId != _metadataRequestId || _uploadInProgress)
                        return;

                    // An empty reply is not an error: the details line just shows the size without
                    // metadata.
                    if (!string.IsNullOrEmpty(info))
                    {
                        _selectedFileInfoJson = info;
                        DisplayMetadata(info, fileSize);
                        AppendLog($"Metadata: {info}");
                    }
                    else
                    {
                        lblFileDetails.Text = $"Size: {FormatFileSize(fileSize)}";
                    }
                }
            }
            catch (FileNotFoundException)
            {
                if (requestId != _metadataRequestId)
                    return;

                lblFileDetails.Text = $"Size: {FormatFileSize(fileSize)} — (LordeNia.exe not found)";
                AppendLog("Warning: LordeNia.exe not found, cannot read metadata");
            }
            catch (Exception ex)
            {
                // These catch paths only check for a newer file; the check below also catches an
                // upload started meanwhile.
                if (requestId != _metadataRequestId)
                    return;

                lblFileDetails.Text = $"Size: {FormatFileSize(fileSize)}";
                AppendLog($"Error reading metadata: {ex.Message}");
            }

            // Reached after success or either catch, so a file whose metadata failed can still be
            // uploaded.
            if (requestId != _metadataRequestId || _uploadInProgress)
                return;

            // The WiFi options are re-evaluated now that _selectedFileInfoJson holds the new
            // file's metadata, or stays null on failure.
            UpdateWifiOptions();
            if (_tftpBlocked)
                return; // device probe disabled Upload Firmware; do not re-enable

            // Upload is enabled only here, after the metadata attempt, and only when the probe has
            // not blocked TFTP.
            btnUpload.Enabled = true;
            lblStatus.Text = "Ready to upload.";
            lblStatus.ForeColor = ColorNormal;
        }

        // Starts a device probe once the window is shown. It is skipped (not even
        // sent) when the local Windows version cannot run the uploader.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A new token source for each time the window is shown; OnFormClosing cancels it.
            _probeCts = new CancellationTokenSource();
            // Fire-and-forget: ProbeDeviceAsync is async void and handles its own exceptions.
            ProbeDeviceAsync(_probeCts.Token);
        }

        private async void ProbeDeviceAsync(CancellationToken token)
        {
            // Do not send firmware-specific device commands from an unsupported OS.
            if (string.IsNullOrWhiteSpace(_targetIp) ||
                !FirmwareUploadPolicy.IsUploaderSupportedOs(out _))
                return;

            // Each probe field is nullable; a null value is logged as "unknown" rather than
            // treated as false.
            try
            {
                AppendLog($"Checking device services (probe {_targetIp})...");

                ProbeResult result;
                // A separate uploader instance only for the probe, disposed before the result is
                // inspected.
                using (var uploader = new LxcUploader())
                {
                    result = await uploader.ProbeAsync(_targetIp, token);
                }

                // The window may have been closed or disposed while awaiting, so nothing below may
                // touch controls in that case.
                if (token.IsCancellationRequested || IsDisposed)
                    return;

                if (result == null)
                {
                    AppendLog("Probe returned no result");
                    return;
                }

                AppendLog($"Probe result: alive={result.Alive}, " +
                          $"tftp_available={result.TftpAvailable?.ToString() ?? "unknown"}, " +
                          $"telnet_available={result.TelnetAvailable?.ToString() ?? "unknown"}, " +
                          $"http_available={result.HttpAvailable?.ToString() ?? "unknown"}, " +
                          $"tftp_state={result.TftpState ?? "unknown"}, " +
                          $"telnet_state={result.TelnetState ?? "unknown"}, " +
                          $"http_state={result.HttpState ?? "unknown"}, " +
                          $"tftp_detail={result.TftpDetail ?? "none"}, " +
                          $"firmware_type={result.FirmwareType ?? "unknown"}, " +
                          $"supports_telnet_reset={result.SupportsTelnetReset?.ToString() ?? "unknown"}");
                if (result.DeviceIdentity != null)
                    AppendLog($"Probe device_identity: {result.DeviceIdentity}");

                // Once an upload has started, the probe result is still logged but must not change
                // the status or the Upload button.
                if (_uploadInProgress)
                    return;

                // A dead device only gets a warning status; Upload stays enabled because the probe
                // can be wrong about reachability.
                if (!result.Alive)
                {
                    string msg = !string.IsNullOrWhiteSpace(result.Message)
                        ? result.Message
                        : "The device is not responding. The upload may fail.";
                    SetStatus(msg, ColorError);
                    return;
                }

                // The device is answering, so the TFTP state may be read reliably.
                // Known WiFi devices are never blocked on this check.
                if (result.TftpAvailable == false && !KnownWifiDevice)
                {
                    // The flag also stops LoadFile from re-enabling Upload if a file's metadata
                    // arrives after this probe.
                    _tftpBlocked = true;
                    btnUpload.Enabled = false;
                    string msg = "TFTP is disabled on the device (UDP port 69 does not respond). " +
                                 "Enable TFTP in the device settings and reopen this window.";
                    AppendLog("Firmware upload blocked: TFTP is disabled on the device");
                    SetStatus(msg, ColorError);
                }
            }
            catch (OperationCanceledException)
            {
                // Window closed before the probe finished - nothing to do.
            }
            catch (Exception ex)
            {
                AppendLog($"Probe failed: {ex.Message}");
            }
        }

        private void DisplayMetadata(string json, long fileSize)
        {
            try
            {
                // Any parse or type error anywhere in this method lands in the catch below, which
                // falls back to showing only the size.
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;

                var parts = new System.Text.StringBuilder();

                // The version is shown only together with a name; a version without a name is
                // ignored.
                if (root.TryGetProperty("name", out var name))
                {
                    parts.Append(name.GetString());
                    if (root.TryGetProperty("version", out var version))
                        parts.Append($" v{version.GetString()}");
                }

                // The size is always part of the line, with or without a name.
                parts.Append($"  •  {FormatFileSize(fileSize)}");

                if (root.TryGetProperty("build_date", out var buildDate))
                {
                    // The date is parsed with the current culture; a date that cannot be parsed is
                    // left out instead of failing the whole line.
                    if (DateTime.TryParse(buildDate.GetString(), out var dt))
                        parts.Append($"  •  Build: {dt:d.M.yyyy}");
                }

                // Variant names are joined with ", " after a "Content:" label; a non-string
                // element makes GetString throw, and the catch then drops all metadata from the
                // line.
                if (root.TryGetProperty("variants", out var variants))
                {
                    if (variants.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        var variantParts = new System.Text.StringBuilder();
                        foreach (var v in variants.EnumerateArray())
                        {
                            if (variantParts.Length > 0)
                                variantParts.Append(", ");
                            variantParts.Append(v.GetString());
                        }
                        if (variantParts.Length > 0)
                            parts.Append($"  •  Content: {variantParts}");
                    }
                }

                lblFileDetails.Text = parts.ToString();
            }
            catch
            {
                lblFileDetails.Text = $"Size: {FormatFileSize(fileSize)}";
            }
        }

        private string FormatFileSize(long bytes)
        {
            // Uses binary units. Examples: 1572864 bytes gives "1.5 MB", 2048 gives "2 KB", and
            // 1023 gives "1023 B"; the decimal separator follows the current culture.
            if (bytes >= 1024 * 1024)
                return $"{bytes / (1024.0 * 1024.0):F1} MB";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F0} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Used only for the "Upload mode" log line; it does not decide how the upload runs.
        /// </summary>
        private string GetUploadMode()
        {
            // The policy's workflow decision comes first; the keyword search below is used only
            // when it reports neither WiFi nor Ethernet and metadata exists.
            FirmwareUploadWorkflow workflow = FirmwareUploadPolicy.GetWorkflow(_selectedFileInfoJson);
            if (workflow == FirmwareUploadWorkflow.Wifi)
                return "WiFi OTA";
            if (workflow == FirmwareUploadWorkflow.Ethernet)
                return "Ethernet PAP";
            if (string.IsNullOrWhiteSpace(_selectedFileInfoJson))
                return "Unknown";

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(_selectedFileInfoJson);
                System.Text.Json.JsonElement root = doc.RootElement;
                // The first of upload_mode, mode or device_type that holds a string is used;
                // fields that are missing or not strings are skipped through the null result.
                string value = GetMetadataString(root, "upload_mode")
                    ?? GetMetadataString(root, "mode")
                    ?? GetMetadataString(root, "device_type")
                    ?? string.Empty;

                // Order matters: WiFi keywords are checked before MSP and TFTP ones. Example: a
                // value of "xpico+msp" reports "WiFi OTA", not "MSP 5-step".
                if (value.IndexOf("wifi", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("xpico", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "WiFi OTA";
                if (value.IndexOf("msp", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("5-step", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "MSP 5-step";
                if (value.IndexOf("tftp", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("ethernet", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "direct TFTP";
            }
            catch
            {
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns null instead of throwing for a missing property or a non-string value, so
        /// callers can chain fallbacks with ??.
        /// </summary>
        private static string GetMetadataString(System.Text.Json.JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out System.Text.Json.JsonElement value) ||
                value.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;

            return value.GetString();
        }

        private async void BtnUpload_Click(object sender, EventArgs e)
        {
            // Only shows the confirmation; the upload itself starts from the overlay's Yes button.
            if (string.IsNullOrEmpty(_selectedFilePath) || string.IsNullOrEmpty(_targetIp))
                return;

            ShowConfirmOverlay();
        }

        private void ShowConfirmOverlay()
        {
            string fileName = System.IO.Path.GetFileName(_selectedFilePath);

            // The newline puts the file name on a second line of the fixed-size bold label.
            lblConfirmMessage.Text = $"Upload firmware to {_targetIp}?\nFile: {fileName}";

            // Start countdown: 5 seconds before Yes becomes clickable
            pnlConfirmOverlay.Visible = true;
            // The overlay covers the same area as tblMain, so it is brought to the front to be
            // drawn above it; making it visible also re-fits the form through VisibleChanged.
            pnlConfirmOverlay.BringToFront();
            btnConfirmYes.Enabled = false;
            // Focus starts on No so that pressing Enter or Space cannot confirm the upload by
            // accident.
            btnConfirmNo.Focus();
            _confirmCountdown = 5;
            btnConfirmYes.Text = $"Yes ({_confirmCountdown})";

            // A new timer each time the overlay opens; HideConfirmOverlay, the final tick and a
            // second opening dispose it.
            _confirmTimer?.Dispose();
            _confirmTimer = new System.Windows.Forms.Timer();
            _confirmTimer.Interval = 1000;
            _confirmTimer.Tick += ConfirmTimer_Tick;
            _confirmTimer.Start();
        }

        private void ConfirmTimer_Tick(object sender, EventArgs e)
        {
            // Starting at 5, the first four ticks show "Yes (4)" down to "Yes (1)" and the fifth
            // reaches 0 and enables the button, roughly five seconds after opening.
            _confirmCountdown--;
            if (_confirmCountdown <= 0)
            {
                // The timer stops and disposes itself inside its own Tick handler; setting the
                // field to null makes HideConfirmOverlay skip it later.
                _confirmTimer.Stop();
                _confirmTimer.Dispose();
                _confirmTimer = null;
                btnConfirmYes.Text = "Yes";
                btnConfirmYes.Enabled = true;
            }
            else
            {
                btnConfirmYes.Text = $"Yes ({_confirmCountdown})";
            }
        }

        private void BtnConfirmYes_Click(object sender, EventArgs e)
        {
            // The overlay is hidden before StartUpload runs, so its visibility change and the
            // upload state change do not overlap.
            HideConfirmOverlay();
            StartUpload();
        }

        private void BtnConfirmNo_Click(object sender, EventArgs e)
        {
            HideConfirmOverlay();
        }

        private void HideConfirmOverlay()
        {
            pnlConfirmOverlay.Visible = false;
            // Stops a countdown that is still running when No is pressed, so a later tick cannot
            // re-enable Yes on a hidden panel.
            if (_confirmTimer != null)
            {
                _confirmTimer.Stop();
                _confirmTimer.Dispose();
                _confirmTimer = null;
            }
        }

        private void PnlConfirmOverlay_Paint(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(200, 160, 160), 1))
            {
                var rect = pnlConfirmOverlay.ClientRectangle;
                // GDI+ DrawRectangle covers width+1 by height+1 pixels, so shrinking by one keeps
                // the right and bottom edges inside the panel.
                rect.Width--; rect.Height--;
                e.Graphics.DrawRectangle(pen, rect);
            }
        }

        /// <summary>
        /// async void, started from BtnConfirmYes_Click; every path, including the early return
        /// inside the try, ends in the finally block that releases the uploader and restores the
        /// UI.
        /// </summary>
        private async void StartUpload()
        {
            // Guards against a second start while one is running, and against a start with no file
            // selected.
            if (_uploadInProgress || string.IsNullOrEmpty(_selectedFilePath))
                return;

            // Switching state first sets _uploadInProgress, which makes pending metadata loads,
            // probe results and drags stop changing the UI.
            SetUploadState(true);
            // Flags from a previous attempt in this session are cleared so the new attempt's
            // events update the status again.
            _finalResultReceived = false;
            _hadError = false;
            // From here until the finally block, AppendLog also writes into this logger, headed by
            // these device and network fields.
            _operationLogger = DeviceOperationLogger.Begin(
                "Firmware-Upgrade",
                new[]
                {
                    new KeyValuePair<string, string>("Device IP", _targetIp),
                    new KeyValuePair<string, string>("Device MAC", _targetMac),
                    new KeyValuePair<string, string>("Firmware file", _selectedFilePath),
                    new KeyValuePair<string, string>("Firmware metadata", _selectedFileInfoJson ?? "Unavailable"),
                    new KeyValuePair<string, string>("Selected local IP", _mainForm?.GetSelectedNetworkInterfaceIP()?.ToString() ?? "Unknown"),
                    new KeyValuePair<string, string>("Selected gateway", _mainForm?.GetSelectedNetworkInterfaceGateway()?.ToString() ?? "Unknown")
                });
            AppendLog($"Upload started: {_selectedFilePath} → {_targetIp}");

            _cts = new CancellationTokenSource();

            try
            {
                // On an unsupported OS nothing is sent to the device; the else branch reports this
                // and sets osInfo in the log line.
                if (FirmwareUploadPolicy.IsUploaderSupportedOs(out string osInfo))
                {
                    _uploader = new LxcUploader();
                    // Events are wired before the first call so the version query's and the
                    // upload's output reach the log.
                    _uploader.LogReceived += Uploader_LogReceived;
                    _uploader.ProgressChanged += Uploader_ProgressChanged;

                    // The version query uses the same token, so Cancel also stops it.
                    string uploaderVersion = await _uploader.GetVersionAsync(_cts.Token);
                    AppendLog($"LordeNia version: {uploaderVersion}");
                    AppendLog($"Upload mode: {GetUploadMode()}");

                    UploadResponse result = await _uploader.UploadAsync(_selectedFilePath, _targetIp, CreateUploadOptions(), _cts.Token);
                    FwUploadResult uploadResult = result.Code;
                    string uploadMessage = result.Message;

                    AppendLog($"Upload result: {uploadResult}");
                    // Sets _finalResultReceived before any status is chosen below, so trailing
                    // uploader output cannot overwrite the final message.
                    AppendFinalUploadResult(result);

                    if (uploadResult == FwUploadResult.Ok)
                    {
                        await CompleteSuccessfulUploadAsync(result);
                    }
                    else if (uploadResult == FwUploadResult.PnMismatchHard)
                    {
                        _hadError = true;
                        ShowSaveLogButton();
                        pbProgress.Value = 0;
                        AppendLog("Upload result: PnMismatchHard (exit 7) — firmware PN does not match device PN");

                        string pnMismatchMessage = !string.IsNullOrWhiteSpace(uploadMessage)
                            ? uploadMessage
                            : "Firmware is not intended for this device (product number mismatch). Upload cannot proceed.";
                        SetStatus(pnMismatchMessage, ColorError);
                        AppendUploadFailed(pnMismatchMessage);
                        MessageBox.Show(this,
                            pnMismatchMessage,
                            "Product Number Mismatch",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                    else if (uploadResult == FwUploadResult.TftpUnavailable)
                    {
                        _hadError = true;
                        ShowSaveLogButton();
                        pbProgress.Value = 0;
                        // The TFTP and Telnet availability that came with the result is logged
                        // here, in addition to the general result line.
                        AppendLog($"Upload result: TftpUnavailable (exit 12) — " +
                                  $"tftp_available={result.TftpAvailable?.ToString() ?? "unknown"}, " +
                                  $"telnet_available={result.TelnetAvailable?.ToString() ?? "unknown"}");

                        string tftpMessage = !string.IsNullOrWhiteSpace(uploadMessage)
                            ? uploadMessage
                            : "TFTP is disabled on the device (UDP port 69 does not respond). " +
                              "Enable TFTP in the device settings and try again.";
                        SetStatus(WithSaveLogHint(tftpMessage), ColorError);
                        AppendUploadFailed(tftpMessage);
                        MessageBox.Show(this,
                            tftpMessage,
                            "TFTP Unavailable",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                    else if (uploadResult == FwUploadResult.PnCheckFailedUnknown)
                    {
                        // The only result with a retry: the user may repeat the upload with the
                        // product number check skipped.
                        AppendLog("Upload result: PnCheckFailedUnknown (exit 10) — asking user whether to skip PN check");
                        if (_knownInFwLoader)
                            AppendLog("Device is in FW loader mode");
                        string pnCheckMessage = !string.IsNullOrWhiteSpace(uploadMessage)
                            ? uploadMessage
                            : "Product number could not be verified.";

                        // Button2 (No) is the default, so pressing Enter does not skip the check.
                        DialogResult answer = MessageBox.Show(
                            this,
                            $"{pnCheckMessage}\n\nDo you want to continue anyway?",
                            "Product Number Check Failed",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2);

                        if (answer == DialogResult.Yes)
                        {
                            AppendLog("User confirmed skip of PN check — retrying upload with --skip-pn-check");

                            // The first uploader is unsubscribed before disposal so none of its
                            // late events reach the log twice; a fresh uploader and token source
                            // serve the retry.
                            _uploader.LogReceived -= Uploader_LogReceived;
                            _uploader.ProgressChanged -= Uploader_ProgressChanged;
                            _uploader.Dispose();
                            _uploader = null;
                            _cts?.Dispose();
                            _cts = new System.Threading.CancellationTokenSource();

                            _uploader = new LxcUploader();
                            _uploader.LogReceived += Uploader_LogReceived;
                            _uploader.ProgressChanged += Uploader_ProgressChanged;
                            // Reset so the retry's log and progress events update the status and
                            // bar again.
                            _finalResultReceived = false;
                            pbProgress.Value = 0;

                            UploadResponse retryResult = await _uploader.UploadAsync(_selectedFilePath, _targetIp, CreateUploadOptions(skipPnCheck: true), _cts.Token);
                            FwUploadResult retryResultCode = retryResult.Code;

                            AppendLog($"Upload result (skip-pn-check): {retryResultCode}");
                            AppendFinalUploadResult(retryResult);

                            if (retryResultCode == FwUploadResult.Ok)
                            {
                                await CompleteSuccessfulUploadAsync(retryResult);
                            }
                            else
                            {
                                // Any failure of the retry, whatever its code, is reported through
                                // GetUploadErrorMessage; no further prompt is shown.
                                _hadError = true;
                                ShowSaveLogButton();
                                pbProgress.Value = 0;
                                string retryError = GetUploadErrorMessage(retryResult);
                                SetStatus(WithSaveLogHint(retryError), ColorError);
                                AppendUploadFailed(retryError);
                            }
                        }
                        else
                        {
                            // Declining is not treated as an error: _hadError stays false and the
                            // save-log link is not shown.
                            pbProgress.Value = 0;
                            SetStatus("Upload cancelled.", ColorNormal);
                            AppendLog("User declined to skip PN check — upload ended without error");
                        }
                    }
                    else
                    {
                        // Every other code, including device and compatibility errors, gets its
                        // text from GetUploadErrorMessage.
                        _hadError = true;
                        ShowSaveLogButton();
                        pbProgress.Value = 0;
                        string errorMessage = GetUploadErrorMessage(result);
                        SetStatus(WithSaveLogHint(errorMessage), ColorError);
                        AppendUploadFailed(errorMessage);
                    }
                }
                else
                {
                    _hadError = true;
                    ShowSaveLogButton();
                    pbProgress.Value = 0;
                    AppendLog($"Unsupported OS for firmware upload (Windows {osInfo}). Nothing was sent to the device.");
                    SetStatus(WithSaveLogHint("Firmware upload requires Windows 8.1 or newer (Windows Server 2012 R2 or newer)."), ColorError);
                    MessageBox.Show(this,
                        "Firmware upload requires Windows 8.1 or newer (Windows Server 2012 R2 or newer).\n\nThe device was not modified.",
                        "Unsupported Windows Version",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                // The finally block still runs after this return.
                return;
            }
            catch (OperationCanceledException)
            {
                // Reached when the token cancels an awaited call; the status uses the error color
                // here, unlike declining the product number retry.
                _hadError = true;
                ShowSaveLogButton();
                pbProgress.Value = 0;
                SetStatus("Upload cancelled.", ColorError);
                AppendLog("Upload cancelled by user");
            }
            catch (FileNotFoundException fnEx)
            {
                _hadError = true;
                ShowSaveLogButton();
                pbProgress.Value = 0;
                SetStatus("LordeNia.exe not found.", ColorError);
                AppendLog($"Error: {fnEx.Message}");
                MessageBox.Show("LordeNia.exe was not found in the application directory.\n\nPlease ensure it is included in the installation.",
                              "Uploader Not Found",
                              MessageBoxButtons.OK,
                              MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                _hadError = true;
                ShowSaveLogButton();
                pbProgress.Value = 0;
                SetStatus($"Error: {ex.Message}", ColorError);
                // ex.ToString() keeps the exception type and stack trace in the log, while the
                // status shows only the message.
                AppendLog($"Unexpected error: {ex}");
            }
            finally
            {
                // Unsubscribing before disposal keeps a disposed uploader's events from reaching
                // this form.
                if (_uploader != null)
                {
                    _uploader.LogReceived -= Uploader_LogReceived;
                    _uploader.ProgressChanged -= Uploader_ProgressChanged;
                    _uploader.Dispose();
                    _uploader = null;
                }
                // Setting it to null makes a later Cancel click a no-op.
                _cts?.Dispose();
                _cts = null;
                _operationLogger?.Dispose();
                _operationLogger = null;
                // Runs last so it sees the final _hadError value when it decides whether to reset
                // the progress bar.
                SetUploadState(false);
            }
        }

        /// <summary>
        /// True if any of three sources says WiFi; because _wifiIdentifiedByUploader can turn true
        /// after an upload, the answer can change during the session.
        /// </summary>
        private bool KnownWifiDevice =>
            _knownWifiDevice ||
            _wifiIdentifiedByUploader ||
            _targetDevice?.IsWifiDevice == true;

        /// <summary>
        /// Only a non-WiFi device whose DataItem carries a DeviceTypeFromXml value counts as
        /// Ethernet; with no DataItem it is always false.
        /// </summary>
        private bool KnownEthernetDevice =>
            !KnownWifiDevice && !string.IsNullOrWhiteSpace(_targetDevice?.DeviceTypeFromXml);

        private void ChkAdvancedWifi_CheckedChanged(object sender, EventArgs e)
        {
            UpdateWifiOptions();
        }

        /// <summary>
        /// Called after each state change (file, metadata, result, upload start or end) so the
        /// advanced checkboxes always match the current metadata and device knowledge.
        /// </summary>
        private void UpdateWifiOptions()
        {
            bool wifiAvailable = FirmwareUploadPolicy.CanUseWifiOptions(
                _selectedFileInfoJson,
                KnownEthernetDevice,
                KnownWifiDevice);

            // Unchecking raises CheckedChanged, which calls this method again; the nested call
            // sees the same inputs with Checked already false, so it settles.
            if (!wifiAvailable)
                chkAdvancedWifi.Checked = false;

            bool advancedOpen = wifiAvailable && chkAdvancedWifi.Checked;
            // Clearing the force flags when the panel is closed keeps hidden checkboxes from
            // sending true values.
            if (!advancedOpen)
            {
                chkForceXpico.Checked = false;
                chkForceMsp.Checked = false;
            }

            chkAdvancedWifi.Visible = wifiAvailable;
            // Options stay visible but locked during an upload.
            chkAdvancedWifi.Enabled = wifiAvailable && !_uploadInProgress;
            chkForceXpico.Visible = advancedOpen;
            chkForceMsp.Visible = advancedOpen;
            chkForceXpico.Enabled = advancedOpen && !_uploadInProgress;
            chkForceMsp.Enabled = advancedOpen && !_uploadInProgress;
        }

        private UploadOptions CreateUploadOptions(bool skipPnCheck = false)
        {
            // Availability is recomputed instead of trusting control visibility, so the force
            // flags are sent only when the advanced panel would be open. Example: Advanced and
            // Reinstall xPico checked, but the metadata now rules out WiFi, gives ForceXpico
            // false.
            bool advancedVisible = FirmwareUploadPolicy.CanUseWifiOptions(
                _selectedFileInfoJson,
                KnownEthernetDevice,
                KnownWifiDevice) && chkAdvancedWifi.Checked;

            return new UploadOptions
            {
                ForceXpico = advancedVisible && chkForceXpico.Checked,
                ForceMsp = advancedVisible && chkForceMsp.Checked,
                SkipPnCheckWhenUnknown = skipPnCheck
            };
        }

        private void AppendFinalUploadResult(UploadResponse response)
        {
            // Set first, so any uploader event handled after this point only logs.
            _finalResultReceived = true;
            _wifiIdentifiedByUploader = _wifiIdentifiedByUploader ||
                FirmwareUploadPolicy.IsWifiResult(response);
            // The uploader may have just revealed a WiFi device, which can open the advanced
            // options for the next attempt.
            UpdateWifiOptions();

            // All result fields go on one log line, with "missing", "unknown" or "none" standing
            // in for absent values.
            AppendLog($"CLI result: result_code={response.ResultCode?.ToString() ?? "missing"}, exit_code={response.ExitCode?.ToString() ?? "unknown"}, error_code={response.ErrorCode ?? "none"}, supports_telnet_reset={response.SupportsTelnetReset?.ToString() ?? "unknown"}, tftp_available={response.TftpAvailable?.ToString() ?? "unknown"}, telnet_available={response.TelnetAvailable?.ToString() ?? "unknown"}, pn_unknown={response.PnUnknown?.ToString() ?? "unknown"}, tcp_reconnects={response.TcpReconnects?.ToString() ?? "unknown"}, aborted={response.Aborted?.ToString() ?? "unknown"}");
            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                AppendLog($"CLI error_message: {response.ErrorMessage}");
            if (response.ExpectedProducts != null && response.ExpectedProducts.Count > 0)
                AppendLog($"CLI expected_products: {string.Join(", ", response.ExpectedProducts)}");
            if (response.DeviceIdentity != null)
                AppendLog($"CLI device_identity: {response.DeviceIdentity}");
            if (!string.IsNullOrWhiteSpace(response.FinalCheckState))
                AppendLog($"CLI final_check: state={response.FinalCheckState}, detail={response.FinalCheckDetail ?? "none"}");
            if (!string.IsNullOrWhiteSpace(response.MspRecoveryState))
                AppendLog($"CLI msp_recovery_state: {response.MspRecoveryState}");
            // Logged as sent over total. Example: 120 of 480 lines gives "MSP Flash statistics:
            // 120/480 lines".
            if (response.LinesSent.HasValue)
                AppendLog($"MSP Flash statistics: {response.LinesSent}/{response.TotalLines} lines");
            string mspFailureDetail = FirmwareUploadPolicy.GetMspFailureDetail(response);
            if (mspFailureDetail != null)
                AppendLog(mspFailureDetail);
            // The warning appears only above 5: five reconnects log nothing, six log it.
            if (response.TcpReconnects.HasValue && response.TcpReconnects > 5)
                AppendLog($"WARNING: High number of TCP reconnects - network may be unstable");
            // Adds WiFi component details only when the policy classifies the result as WiFi.
            AppendWifiUploadResult(response);
        }

        private async System.Threading.Tasks.Task CompleteSuccessfulUploadAsync(UploadResponse response)
        {
            // Set before any prompt, so the flag stays true even if the factory reset offer below
            // fails.
            UploadSucceeded = true;
            SetStatus(GetSuccessStatus(response), ColorSuccess);
            // The only place the bar reaches 100; progress events are capped at 99.
            pbProgress.Value = 100;
            AppendLog(FirmwareUploadPolicy.NothingUploaded(response)
                ? "Firmware is already up to date — nothing was uploaded."
                : "Upload completed successfully");
            // An exact, case-sensitive match on the recovery state.
            if (response.MspRecoveryState == "reburned")
            {
                AppendLog("WARNING: The MSP behind the XPort stopped communicating during the update and was recovered by burning the firmware again. Please check that the device works correctly.");
                MessageBox.Show(this,
                    "The MSP behind the XPort stopped communicating during the update and was recovered by burning the firmware again. Please check that the device works correctly.",
                    "MSP Recovered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Awaited while _uploadInProgress is still true, because StartUpload's finally has not
            // run yet, so Escape and closing stay blocked until the reset offer is done.
            await OfferFactoryResetAfterUploadAsync(response);
        }

        private string GetUploadErrorMessage(UploadResponse response)
        {
            // This final check state gets its own text before the general mapping. Example: empty
            // detail and recovery state "failed" give "The MSP in the device is not communicating
            // (XPort reports ERROR 0). Automatic recovery result: failed."
            if (response.FinalCheckState == "msp_no_response")
            {
                string xportError = string.IsNullOrWhiteSpace(response.FinalCheckDetail)
                    ? "ERROR 0"
                    : response.FinalCheckDetail;
                return $"The MSP in the device is not communicating " +
                       $"(XPort reports {xportError})." +
                       (string.IsNullOrWhiteSpace(response.MspRecoveryState)
                           ? ""
                           : $" Automatic recovery result: {response.MspRecoveryState}.");
            }

            // The policy's flash-specific message wins; only when it returns null does the
            // per-code text apply.
            return FirmwareUploadPolicy.GetFlashErrorMessage(response)
                ?? GetUploadResultMessage(response.Code, response.Message);
        }

        private void AppendWifiUploadResult(UploadResponse response)
        {
            if (!FirmwareUploadPolicy.IsWifiResult(response))
                return;

            AppendLog($"WiFi upload: PN {response.ProductNumber?.ToString() ?? "unknown"}, xPico {GetComponentStatus(response.XpicoUpdated, response.XpicoBefore)}, MSP {GetComponentStatus(response.MspUpdated, response.MspBefore)}");

            if (response.LinesSent.HasValue)
                AppendLog($"WiFi MSP burn: {response.LinesSent}/{response.TotalLines} lines");

            if (response.RecoveryAttempted.HasValue)
                AppendLog($"WiFi automatic recovery: {(response.RecoveryAttempted == true ? (response.RecoverySucceeded == true ? "succeeded" : "failed") : "not attempted")}");
        }

        private string GetSuccessStatus(UploadResponse response)
        {
            return FirmwareUploadPolicy.GetSuccessMessage(response);
        }

        private static string GetComponentStatus(bool? updated, string previousVersion)
        {
            return FirmwareUploadPolicy.GetComponentStatus(updated, previousVersion);
        }

        private async System.Threading.Tasks.Task OfferFactoryResetAfterUploadAsync(UploadResponse uploadResponse)
        {
            // No offer without the main form, the IP or the MAC, since the reset runs through the
            // main form and needs both addresses.
            if (_mainForm == null || string.IsNullOrWhiteSpace(_targetIp) || string.IsNullOrWhiteSpace(_targetMac))
                return;

            // The offer helper chooses the default button and decides whether to ask at all; the
            // question box is owned by the main form rather than this dialog.
            await FirmwareUploadFactoryResetOffer.ShowAsync(
                uploadResponse,
                defaultButton => MessageBox.Show(
                    _mainForm,
                    "Firmware upload completed successfully.\r\n\r\nDo you want to restore the device to factory defaults now?",
                    "Restore Factory Defaults",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    defaultButton),
                () => _mainForm.ResetDeviceToFactoryDefaultsAsync(_targetIp, _targetMac),
                _selectedFileInfoJson,
                KnownWifiDevice);
        }
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Outside an upload the button is hidden and this handler does nothing.
            if (_uploadInProgress)
            {
                DialogResult result = MessageBox.Show(
                    "Cancel firmware upload?\n\nThis may leave the device in an inconsistent state.",
                    "Cancel Upload",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    // Cancellation is signalled both through the token given to the awaited calls
                    // and directly to the uploader; StartUpload's catch handles a resulting
                    // OperationCanceledException.
                    _cts?.Cancel();
                    _uploader?.Cancel();
                    AppendLog("Cancel requested by user");
                }
            }
        }

        private void Uploader_LogReceived(string message, FwLogLevel level)
        {
            // Uploader events can arrive on a worker thread; the handler posts itself to the UI
            // thread and returns, so the code below always runs there.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Uploader_LogReceived(message, level)));
                return;
            }

            // Every line is logged, even after the final result, so the saved log keeps the
            // uploader's complete output.
            AppendLog($"[{level}] {message}");

            if (_finalResultReceived || !_uploadInProgress)
                return;

            // Recovery waits show a fixed short text instead of the raw uploader line.
            if (message.IndexOf("[Recovery] Waiting", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                SetStatus("Waiting for device recovery", ColorNormal);
                return;
            }

            Color color = level switch
            {
                FwLogLevel.Error => ColorError,
                FwLogLevel.Success => ColorSuccess,
                _ => ColorNormal
            };

            SetStatus(message, color);
        }

        private void Uploader_ProgressChanged(int percentage)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Uploader_ProgressChanged(percentage)));
                return;
            }

            // Late progress after the result, or outside an upload, is ignored so the final bar
            // value stays.
            if (_finalResultReceived || !_uploadInProgress)
                return;

            // Clamped to 0..99 and never moves backwards. Examples: at 40, an event of 35 leaves
            // 40; an event of 120 gives 99; only success sets 100.
            pbProgress.Value = Math.Max(
                pbProgress.Value,
                Math.Min(Math.Max(percentage, 0), 99));
        }

        private void SetUploadState(bool uploading)
        {
            // The one place the flag changes; Upload and Close are swapped for Cancel while
            // uploading.
            _uploadInProgress = uploading;
            btnUpload.Visible = !uploading;
            btnCancel.Visible = uploading;
            btnClose.Visible = !uploading;
            btnBrowse.Enabled = !uploading;
            // Drops onto the drop zone stop here; form-level drops are refused by DragEnter's
            // _uploadInProgress check.
            pnlDropZone.AllowDrop = !uploading;
            UpdateWifiOptions();

            if (uploading)
            {
                pbProgress.Value = 0;
            }
            else
            {
                // Keep the final status and reset progress only after an error.
                if (_hadError)
                    pbProgress.Value = 0;
            }
        }

        private void SetStatus(string text, Color color)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }

        private static string WithSaveLogHint(string message)
        {
            // Adds a period only when the text lacks ending punctuation. Example: "Device not
            // found" becomes "Device not found. Use "Save log..." for details."
            string normalized = message.TrimEnd();
            if (!normalized.EndsWith(".") && !normalized.EndsWith("!") && !normalized.EndsWith("?"))
                normalized += ".";

            return normalized + " Use \"Save log...\" for details.";
        }

        private static string WithUploadFailedPrefix(string message)
        {
            string normalized = message.Trim();
            const string prefix = "Upload failed";
            // Strips repeated "Upload failed" prefixes (any case) together with the ':', '.' or '
            // ' that follow them, so the prefix is never doubled. Example: "Upload failed: upload
            // failed. timeout" becomes "Upload failed: timeout", and "Upload failed." alone
            // becomes "Upload failed.".
            while (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(prefix.Length)
                    .TrimStart(':', '.', ' ');
            }

            return normalized.Length > 0
                ? "Upload failed: " + normalized
                : "Upload failed.";
        }

        private void AppendUploadFailed(string message)
        {
            AppendLog(WithUploadFailedPrefix(message));
        }

        private string GetUploadResultMessage(FwUploadResult result, string resultMessage = null)
        {
            bool hasMessage = !string.IsNullOrWhiteSpace(resultMessage);

            // Most codes prefer the uploader's own message and fall back to fixed text;
            // NoEntriesForVariant always uses fixed text, and unknown codes show their numeric
            // value.
            switch (result)
            {
                case FwUploadResult.ParsingError:
                    return hasMessage
                        ? $"Firmware file error: {resultMessage}"
                        : "Error parsing firmware file.";

                case FwUploadResult.UploadError:
                    return hasMessage ? WithUploadFailedPrefix(resultMessage) : "Upload failed.";

                case FwUploadResult.HttpUnavailable:
                    return hasMessage ? resultMessage : "Upload OK, but device is not responding.";

                case FwUploadResult.InvalidParameters:
                    return hasMessage
                        ? $"Invalid parameters: {resultMessage}"
                        : "Invalid parameters.";

                case FwUploadResult.NoEntriesForVariant:
                    return "Firmware contains no entries for this device variant.";

                case FwUploadResult.FirmwareCompatibilityError:
                    return hasMessage ? resultMessage : "Firmware is not compatible with this device.";

                case FwUploadResult.PnMismatchHard:
                    return hasMessage
                        ? resultMessage
                        : "Firmware is not intended for this device (product number mismatch).";

                case FwUploadResult.PnCheckFailedUnknown:
                    return hasMessage ? resultMessage : "Product number could not be verified.";

                case FwUploadResult.DeviceTypeMismatch:
                    return hasMessage ? resultMessage : "Firmware does not match this device type or variant.";

                case FwUploadResult.DeviceNotResponding:
                    return hasMessage ? resultMessage : "The device is not responding.";

                case FwUploadResult.TftpUnavailable:
                    return hasMessage ? resultMessage
                        : "TFTP is disabled on the device. Enable TFTP in the device settings and try again.";

                default:
                    return hasMessage
                        ? $"Uploader error ({(int)result}): {resultMessage}"
                        : $"Uploader returned unknown error code {(int)result}.";
            }
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void FirmwareUpdateForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is on, so these keys reach the form before the focused control; Escape is
            // ignored during an upload.
            if (e.KeyCode == Keys.Escape && !_uploadInProgress)
            {
                Close();
            }
            else if (e.Control && e.KeyCode == Keys.L)
            {
                // Ctrl+L saves the log at any time, even during an upload; suppressing the key
                // press keeps an "l" from reaching the focused control.
                e.Handled = true;
                e.SuppressKeyPress = true;
                SaveLog();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Refuses every close request during an upload (title bar, Alt+F4 or Close()), so an
            // upload can only end through its result or the Cancel button.
            if (_uploadInProgress)
            {
                e.Cancel = true;
                return;
            }
            // Stop the device probe if it is still running
            _probeCts?.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // components holds uploadToolTip, the only component created with it.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds an eight-row auto-sized table in this order: drop zone with Browse, file info,
        /// target row, Advanced checkbox, force checkbox panel, status, progress bar, and a button
        /// row with the save-log link left and right-to-left buttons right. The confirmation
        /// overlay is added to the form itself rather than the table, so it floats over the table
        /// at a fixed place. The drag handlers are attached to both the drop zone and the form,
        /// KeyPreview routes keys to FirmwareUpdateForm_KeyDown, and the status label's MaximumSize
        /// width makes long text wrap instead of widening the window.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tblMain = new System.Windows.Forms.TableLayoutPanel();
            this.pnlTarget = new System.Windows.Forms.FlowLayoutPanel();
            this.pnlForce = new System.Windows.Forms.FlowLayoutPanel();
            this.pnlButtons = new System.Windows.Forms.TableLayoutPanel();
            this.flowButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.pnlDropZone = new System.Windows.Forms.Panel();
            this.lblDropHint = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.pnlFileInfo = new System.Windows.Forms.Panel();
            this.lblFileName = new System.Windows.Forms.Label();
            this.lblFileDetails = new System.Windows.Forms.Label();
            this.lblTargetIp = new System.Windows.Forms.Label();
            this.lblTargetIpValue = new System.Windows.Forms.Label();
            this.lblTargetIpAddress = new System.Windows.Forms.Label();
            this.chkAdvancedWifi = new System.Windows.Forms.CheckBox();
            this.uploadToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.chkForceXpico = new System.Windows.Forms.CheckBox();
            this.chkForceMsp = new System.Windows.Forms.CheckBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.pbProgress = new System.Windows.Forms.ProgressBar();
            this.btnUpload = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnSaveLog = new System.Windows.Forms.LinkLabel();
            this.pnlConfirmOverlay = new System.Windows.Forms.Panel();
            this.lblConfirmMessage = new System.Windows.Forms.Label();
            this.lblConfirmWarning = new System.Windows.Forms.Label();
            this.btnConfirmYes = new System.Windows.Forms.Button();
            this.btnConfirmNo = new System.Windows.Forms.Button();
            this.tblMain.SuspendLayout();
            this.pnlTarget.SuspendLayout();
            this.pnlForce.SuspendLayout();
            this.pnlButtons.SuspendLayout();
            this.flowButtons.SuspendLayout();
            this.pnlDropZone.SuspendLayout();
            this.pnlFileInfo.SuspendLayout();
            this.SuspendLayout();
            //
            // tblMain
            //
            this.tblMain.AutoSize = true;
            this.tblMain.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tblMain.ColumnCount = 1;
            this.tblMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tblMain.Controls.Add(this.pnlDropZone, 0, 0);
            this.tblMain.Controls.Add(this.pnlFileInfo, 0, 1);
            this.tblMain.Controls.Add(this.pnlTarget, 0, 2);
            this.tblMain.Controls.Add(this.chkAdvancedWifi, 0, 3);
            this.tblMain.Controls.Add(this.pnlForce, 0, 4);
            this.tblMain.Controls.Add(this.lblStatus, 0, 5);
            this.tblMain.Controls.Add(this.pbProgress, 0, 6);
            this.tblMain.Controls.Add(this.pnlButtons, 0, 7);
            this.tblMain.Location = new System.Drawing.Point(0, 0);
            this.tblMain.Name = "tblMain";
            this.tblMain.Padding = new System.Windows.Forms.Padding(12);
            this.tblMain.RowCount = 8;
            for (int i = 0; i < 8; i++)
            {
                this.tblMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            }
            this.tblMain.TabIndex = 0;
            //
            // pnlTarget
            //
            this.pnlTarget.AutoSize = true;
            this.pnlTarget.Controls.Add(this.lblTargetIp);
            this.pnlTarget.Controls.Add(this.lblTargetIpValue);
            this.pnlTarget.Controls.Add(this.lblTargetIpAddress);
            this.pnlTarget.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.pnlTarget.Name = "pnlTarget";
            this.pnlTarget.TabIndex = 1;
            this.pnlTarget.WrapContents = false;
            //
            // pnlForce
            //
            this.pnlForce.AutoSize = true;
            this.pnlForce.Controls.Add(this.chkForceXpico);
            this.pnlForce.Controls.Add(this.chkForceMsp);
            this.pnlForce.Margin = new System.Windows.Forms.Padding(0);
            this.pnlForce.Name = "pnlForce";
            this.pnlForce.TabIndex = 3;
            this.pnlForce.WrapContents = false;
            //
            // pnlButtons
            //
            this.pnlButtons.AutoSize = true;
            this.pnlButtons.ColumnCount = 2;
            this.pnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.pnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.pnlButtons.Controls.Add(this.btnSaveLog, 0, 0);
            this.pnlButtons.Controls.Add(this.flowButtons, 1, 0);
            this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlButtons.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.RowCount = 1;
            this.pnlButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.pnlButtons.TabIndex = 6;
            //
            // flowButtons
            //
            this.flowButtons.AutoSize = true;
            this.flowButtons.Controls.Add(this.btnUpload);
            this.flowButtons.Controls.Add(this.btnCancel);
            this.flowButtons.Controls.Add(this.btnClose);
            this.flowButtons.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.flowButtons.Margin = new System.Windows.Forms.Padding(0);
            this.flowButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowButtons.Name = "flowButtons";
            this.flowButtons.TabIndex = 0;
            this.flowButtons.WrapContents = false;
            //
            // pnlDropZone
            //
            this.pnlDropZone.AllowDrop = true;
            this.pnlDropZone.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlDropZone.Margin = new System.Windows.Forms.Padding(0);
            this.pnlDropZone.BackColor = System.Drawing.Color.FromArgb(0xF8, 0xF9, 0xFA);
            this.pnlDropZone.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlDropZone.Controls.Add(this.lblDropHint);
            this.pnlDropZone.Controls.Add(this.btnBrowse);
            this.pnlDropZone.Location = new System.Drawing.Point(12, 12);
            this.pnlDropZone.Name = "pnlDropZone";
            this.pnlDropZone.Size = new System.Drawing.Size(440, 80);
            this.pnlDropZone.TabIndex = 0;
            this.pnlDropZone.DragDrop += PnlDropZone_DragDrop;
            this.pnlDropZone.DragEnter += PnlDropZone_DragEnter;
            this.pnlDropZone.DragLeave += PnlDropZone_DragLeave;
            //
            // lblDropHint
            //
            this.lblDropHint.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblDropHint.ForeColor = System.Drawing.Color.FromArgb(0x78, 0x78, 0x78);
            this.lblDropHint.Location = new System.Drawing.Point(3, 8);
            this.lblDropHint.Name = "lblDropHint";
            this.lblDropHint.Size = new System.Drawing.Size(432, 30);
            this.lblDropHint.TabIndex = 0;
            this.lblDropHint.Text = "Drag && drop a PAP firmware file here";
            this.lblDropHint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // btnBrowse — inside the drop zone, below the hint text
            //
            this.btnBrowse.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnBrowse.Location = new System.Drawing.Point(172, 42);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(95, 28);
            this.btnBrowse.TabIndex = 1;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += BtnBrowse_Click;
            //
            // pnlFileInfo
            //
            this.pnlFileInfo.AutoSize = true;
            this.pnlFileInfo.Controls.Add(this.lblFileName);
            this.pnlFileInfo.Controls.Add(this.lblFileDetails);
            this.pnlFileInfo.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.pnlFileInfo.Name = "pnlFileInfo";
            this.pnlFileInfo.Size = new System.Drawing.Size(440, 52);
            this.pnlFileInfo.TabIndex = 1;
            this.pnlFileInfo.Visible = false;
            //
            // lblFileName
            //
            this.lblFileName.AutoSize = true;
            this.lblFileName.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold);
            this.lblFileName.Location = new System.Drawing.Point(0, 0);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(0, 17);
            this.lblFileName.TabIndex = 0;
            //
            // lblFileDetails
            //
            this.lblFileDetails.AutoSize = true;
            this.lblFileDetails.ForeColor = System.Drawing.Color.FromArgb(0x50, 0x50, 0x50);
            this.lblFileDetails.Location = new System.Drawing.Point(0, 22);
            this.lblFileDetails.Name = "lblFileDetails";
            this.lblFileDetails.Size = new System.Drawing.Size(0, 13);
            this.lblFileDetails.TabIndex = 1;
            //
            // lblTargetIp
            //
            this.lblTargetIp.AutoSize = true;
            this.lblTargetIp.Margin = new System.Windows.Forms.Padding(0, 1, 3, 0);
            this.lblTargetIp.Name = "lblTargetIp";
            this.lblTargetIp.Size = new System.Drawing.Size(47, 13);
            this.lblTargetIp.TabIndex = 2;
            this.lblTargetIp.Text = "Target:";
            //
            // lblTargetIpValue
            //
            this.lblTargetIpValue.AutoSize = true;
            this.lblTargetIpValue.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.lblTargetIpValue.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.lblTargetIpValue.Name = "lblTargetIpValue";
            this.lblTargetIpValue.Size = new System.Drawing.Size(0, 15);
            this.lblTargetIpValue.TabIndex = 3;
            //
            // lblTargetIpAddress
            //
            this.lblTargetIpAddress.AutoSize = true;
            this.lblTargetIpAddress.Margin = new System.Windows.Forms.Padding(3, 1, 3, 0);
            this.lblTargetIpAddress.Name = "lblTargetIpAddress";
            this.lblTargetIpAddress.Size = new System.Drawing.Size(0, 13);
            this.lblTargetIpAddress.TabIndex = 31;
            //
            // chkAdvancedWifi
            //
            this.chkAdvancedWifi.AutoSize = true;
            this.chkAdvancedWifi.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.chkAdvancedWifi.Name = "chkAdvancedWifi";
            this.chkAdvancedWifi.TabIndex = 32;
            this.chkAdvancedWifi.Text = "Advanced settings";
            this.chkAdvancedWifi.Visible = false;
            this.chkAdvancedWifi.CheckedChanged += ChkAdvancedWifi_CheckedChanged;
            //
            // chkForceXpico
            //
            this.chkForceXpico.AutoSize = true;
            this.chkForceXpico.Margin = new System.Windows.Forms.Padding(0, 6, 40, 0);
            this.chkForceXpico.Name = "chkForceXpico";
            this.chkForceXpico.Size = new System.Drawing.Size(89, 17);
            this.chkForceXpico.TabIndex = 32;
            this.chkForceXpico.Text = "Reinstall xPico firmware";
            this.chkForceXpico.UseVisualStyleBackColor = true;
            this.chkForceXpico.Visible = false;
            this.uploadToolTip.SetToolTip(this.chkForceXpico, "Upload xPico firmware even if the installed version matches the package. Compatibility checks still apply.");
            //
            // chkForceMsp
            //
            this.chkForceMsp.AutoSize = true;
            this.chkForceMsp.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.chkForceMsp.Name = "chkForceMsp";
            this.chkForceMsp.Size = new System.Drawing.Size(77, 17);
            this.chkForceMsp.TabIndex = 33;
            this.chkForceMsp.Text = "Reinstall MSP firmware";
            this.chkForceMsp.UseVisualStyleBackColor = true;
            this.chkForceMsp.Visible = false;
            this.uploadToolTip.SetToolTip(this.chkForceMsp, "Upload MSP firmware even if the installed version matches the package. Compatibility checks still apply.");
            //
            // lblStatus — text can be much longer than the dialog width; MaximumSize
            // makes it wrap to several lines instead of forcing the window wider.
            //
            this.lblStatus.AutoSize = true;
            this.lblStatus.ForeColor = System.Drawing.Color.FromArgb(0x22, 0x4E, 0x8A);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(0, 8, 0, 3);
            this.lblStatus.MaximumSize = new System.Drawing.Size(440, 0);
            this.lblStatus.MinimumSize = new System.Drawing.Size(0, 18);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.TabIndex = 4;
            this.lblStatus.Text = "";
            //
            // pbProgress
            //
            this.pbProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pbProgress.Margin = new System.Windows.Forms.Padding(0);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new System.Drawing.Size(440, 20);
            this.pbProgress.TabIndex = 5;
            //
            // btnUpload
            //
            this.btnUpload.Enabled = false;
            this.btnUpload.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.btnUpload.Size = new System.Drawing.Size(112, 32);
            this.btnUpload.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.btnUpload.Name = "btnUpload";
            this.btnUpload.TabIndex = 6;
            this.btnUpload.Text = "Upload Firmware";
            this.btnUpload.UseVisualStyleBackColor = true;
            this.btnUpload.Click += BtnUpload_Click;
            //
            // btnCancel
            //
            this.btnCancel.Size = new System.Drawing.Size(112, 32);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Visible = false;
            this.btnCancel.Click += BtnCancel_Click;
            //
            // btnClose
            //
            this.btnClose.Size = new System.Drawing.Size(56, 32);
            this.btnClose.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.btnClose.Name = "btnClose";
            this.btnClose.TabIndex = 8;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += BtnClose_Click;
            //
            // btnSaveLog
            //
            this.btnSaveLog.AutoSize = true;
            this.btnSaveLog.Font = new System.Drawing.Font("Segoe UI", 7.5F);
            this.btnSaveLog.LinkColor = System.Drawing.Color.FromArgb(0x78, 0x78, 0x78);
            this.btnSaveLog.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnSaveLog.Margin = new System.Windows.Forms.Padding(0);
            this.btnSaveLog.Name = "btnSaveLog";
            this.btnSaveLog.Size = new System.Drawing.Size(50, 12);
            this.btnSaveLog.TabIndex = 30;
            this.btnSaveLog.TabStop = true;
            this.btnSaveLog.Text = "Save log...";
            this.btnSaveLog.Visible = false;
            this.btnSaveLog.LinkClicked += BtnSaveLog_LinkClicked;
            //
            // pnlConfirmOverlay — shown over the main layout when Upload is clicked
            //
            pnlConfirmOverlay.BackColor = System.Drawing.Color.FromArgb(0xFC, 0xEB, 0xEB);
            pnlConfirmOverlay.BorderStyle = System.Windows.Forms.BorderStyle.None;
            pnlConfirmOverlay.Controls.Add(lblConfirmMessage);
            pnlConfirmOverlay.Controls.Add(lblConfirmWarning);
            pnlConfirmOverlay.Controls.Add(btnConfirmYes);
            pnlConfirmOverlay.Controls.Add(btnConfirmNo);
            pnlConfirmOverlay.Location = new System.Drawing.Point(24, 50);
            pnlConfirmOverlay.Name = "pnlConfirmOverlay";
            pnlConfirmOverlay.Size = new System.Drawing.Size(416, 180);
            pnlConfirmOverlay.TabIndex = 20;
            pnlConfirmOverlay.Visible = false;
            pnlConfirmOverlay.Paint += PnlConfirmOverlay_Paint;

            //
            // lblConfirmMessage
            lblConfirmMessage.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            lblConfirmMessage.Location = new System.Drawing.Point(16, 16);
            lblConfirmMessage.Name = "lblConfirmMessage";
            lblConfirmMessage.Size = new System.Drawing.Size(384, 46);
            lblConfirmMessage.TabIndex = 0;
            lblConfirmMessage.Text = "Upload firmware to device?";

            //
            // lblConfirmWarning
            lblConfirmWarning.ForeColor = System.Drawing.Color.FromArgb(0x8F, 0x0A, 0x14);
            lblConfirmWarning.Location = new System.Drawing.Point(16, 66);
            lblConfirmWarning.Name = "lblConfirmWarning";
            lblConfirmWarning.Size = new System.Drawing.Size(384, 52);
            lblConfirmWarning.TabIndex = 1;
            lblConfirmWarning.Text = "The device will restart during the update.\nDo not disconnect power.";

            //
            // btnConfirmYes (starts disabled with countdown)
            btnConfirmYes.Enabled = false;
            btnConfirmYes.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnConfirmYes.Location = new System.Drawing.Point(172, 130);
            btnConfirmYes.Name = "btnConfirmYes";
            btnConfirmYes.Size = new System.Drawing.Size(112, 32);
            btnConfirmYes.TabIndex = 2;
            btnConfirmYes.Text = "Yes (5)";
            btnConfirmYes.UseVisualStyleBackColor = true;
            btnConfirmYes.Click += BtnConfirmYes_Click;

            //
            // btnConfirmNo
            btnConfirmNo.Location = new System.Drawing.Point(292, 130);
            btnConfirmNo.Name = "btnConfirmNo";
            btnConfirmNo.Size = new System.Drawing.Size(112, 32);
            btnConfirmNo.TabIndex = 3;
            btnConfirmNo.Text = "No";
            btnConfirmNo.UseVisualStyleBackColor = true;
            btnConfirmNo.Click += BtnConfirmNo_Click;

            //
            // FirmwareUpdateForm
            //
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(464, 240);
            this.Controls.Add(pnlConfirmOverlay);
            this.Controls.Add(this.tblMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FirmwareUpdateForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Firmware Update";
            this.DragDrop += PnlDropZone_DragDrop;
            this.DragEnter += PnlDropZone_DragEnter;
            this.DragLeave += PnlDropZone_DragLeave;
            this.KeyDown += FirmwareUpdateForm_KeyDown;
            this.pnlDropZone.ResumeLayout(false);
            this.pnlFileInfo.ResumeLayout(false);
            this.pnlFileInfo.PerformLayout();
            this.flowButtons.ResumeLayout(false);
            this.flowButtons.PerformLayout();
            this.pnlButtons.ResumeLayout(false);
            this.pnlButtons.PerformLayout();
            this.pnlForce.ResumeLayout(false);
            this.pnlForce.PerformLayout();
            this.pnlTarget.ResumeLayout(false);
            this.pnlTarget.PerformLayout();
            this.tblMain.ResumeLayout(false);
            this.tblMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
