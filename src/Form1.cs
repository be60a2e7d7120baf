/*
 * Finds network devices on one chosen PC adapter and shows them in the grid, with tools to open,
 * copy, re-address, update or reset the selected device. A DeviceDiscoveryService bound to the
 * adapter's IPv4 address reports devices through callbacks into dataItems, which is keyed by IP
 * text with spaces removed. AddOrUpdateDeviceInGrid mirrors each stored item into a grid row whose
 * Tag holds that item. Every search goes through SearchDevicesAsync, which runs searches one at a
 * time on the UI thread and skips them during ARP dialogs and factory resets. After each search a
 * one-second UI timer may inspect ARP observations and offer a repair. Settings are loaded in
 * Form1_Load and written back on close, on header-click sorting and on refresh-interval changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SolteRia
{
    public partial class Form1 : Form
    {
        // Protects a multi-step search from repeated automatic refreshes and manual refreshes.
        private volatile bool _arpCheckPending;
        /// <summary>
        /// Set for the whole body of ArpCheckTimerTick, which awaits several times, so the next
        /// one-second tick cannot start a second inspection while one is still running.
        /// </summary>
        private bool _arpCheckInProgress;
        /// <summary>
        /// True only while the repair-offer dialog is open. The modal loop still delivers timer
        /// ticks and refresh requests, so SearchDevicesAsync checks this flag and returns at once
        /// rather than rebuilding rows under the dialog.
        /// </summary>
        private bool _arpConfirmationInProgress;
        /// <summary>
        /// True from the moment a repair is accepted until its results are known. While set,
        /// searches return early, ArpOfferAllowed is false and OnFormClosing cancels the close.
        /// </summary>
        private bool _arpRepairInProgress;
        /// <summary>
        /// Covers one whole SearchDevicesCoreAsync run. Later calls return early instead of running
        /// a second broadcast in parallel; a manual call also sets _manualSearchPending.
        /// </summary>
        private bool _searchInProgress;
        /// <summary>
        /// Remembers that a manual (non-repeated) search was asked for while another search ran.
        /// Automatic requests made at that time are dropped, but this one gets a single follow-up
        /// search once the running search ends.
        /// </summary>
        private bool _manualSearchPending;
        /// <summary>
        /// Incremented at the start of every search. ArpCheckTimerTick copies it before awaiting
        /// the ARP inspection and throws away the results if a newer search started in the
        /// meantime.
        /// </summary>
        private int _searchGeneration;
        // Network operation timeout constants
        private const int TCP_CONNECT_TIMEOUT = 3000; // 3 seconds for TCP connection
        /// <summary>
        /// Applied separately to the write and to the read, so one probe can wait up to 3 s to
        /// connect plus 3 s plus 3 s; with the HEAD attempt and the GET retry a silent port can
        /// take up to 18 s.
        /// </summary>
        private const int HTTP_REQUEST_TIMEOUT = 3000; // 3 seconds for HTTP requests
        private const int DEVICE_STALE_TIMEOUT_MINUTES = 5;
        /// <summary>
        /// Total time a search waits for answers after the broadcast. SearchDevicesCoreAsync splits
        /// it into 10 steps of 500 ms that move the progress bar from 20 to 90.
        /// </summary>
        private const int SEARCH_DELAY_MS = 5000; // 5 seconds delay after search broadcast

        // Network discovery service
        private DeviceDiscoveryService _discoveryService;

        // Settings manager
        private SettingsManager _settingsManager;

        // Application title
        private string _applicationTitle;

        // Track factory reset operation to prevent refresh interruption
        private bool _factoryResetInProgress = false;
        // Allow the factory reset flow to run discovery while the blocking guard is active
        private bool _resetRediscovery = false;

        // Public accessors for discovery service components
        public UdpClient udpClient => _discoveryService?.UdpClient;

        // Device storage - ConcurrentDictionary for thread safety
        ConcurrentDictionary<string, DataItem> dataItems = new ConcurrentDictionary<string, DataItem>();
        /// <summary>
        /// True after a manual search has cleared the list. While it is set, AddNewRow refreshes
        /// the details panel for each new row; UpdateDetails clears it as soon as a row has been
        /// shown.
        /// </summary>
        bool isFirstUpdate = true;
        /// <summary>
        /// Adapter picked in the Interface menu. The IP, gateway and mask helpers read it,
        /// InitializeDiscoveryService binds to its address, and the ARP check compares its Id
        /// before and after every await.
        /// </summary>
        internal NetworkInterface selectedInterface = null;
        /// <summary>
        /// Kept between openings and only created again once it has been disposed, so
        /// OpenAssignIpForm reuses the same dialog instance.
        /// </summary>
        AssignIpForm assignIpForm;

        /// <summary>
        /// Set at the start of every core search. Together with _hasBaseline it decides whether new
        /// or changed rows are painted with HighlightColor.
        /// </summary>
        bool _currentSearchIsRepeated = false;
        /// <summary>
        /// Rows whose item was last seen more than 90 s before the end of a search get StaleColor
        /// as background.
        /// </summary>
        private const int STALE_WARN_SECONDS = 90;
        /// <summary>
        /// Items last seen more than 200 s before the broadcast are removed from dataItems and the
        /// grid. Example: last seen 10:00:00, search at 10:03:21, threshold 10:00:01, so the item
        /// is removed.
        /// </summary>
        private const int STALE_REMOVE_SECONDS = 200;
        /// <summary>
        /// Fallback ports tried in this order by OpenWebInterfaceAsync after the device's own web
        /// port; a port already in the list is not added twice.
        /// </summary>
        private static readonly int[] WEB_PORTS_TO_CHECK = new[] { 80, 8080, 81, 3000, 1880, 3001, 8888, 10001 };

        /// <summary>
        /// False while a manual search runs and set true when it ends. Highlighting only happens in
        /// later repeated searches, so the rows of a fresh manual list are not all painted green.
        /// </summary>
        private bool _hasBaseline = false;
        // Pending IP to highlight after refresh
        private IPAddress _pendingHighlightIp = null;

        // Highlight colors
        private static readonly Color HighlightColor = Color.FromArgb(202, 247, 201); // light green for first row on refresh
        private static readonly Color StaleColor = Color.FromArgb(230, 230, 230); // light gray for stale devices
        /// <summary>
        /// Used by AddNewRow for the row of _pendingHighlightIp; that row then skips the green
        /// highlight for new rows.
        /// </summary>
        private static readonly Color PendingHighlightColor = Color.FromArgb(255, 255, 180); // light yellow for pending highlight

        /// <summary>
        /// Started in the constructor and ticking every second on the UI thread. A tick does work
        /// only when _arpCheckPending was set by a finished search or by a newly discovered device.
        /// </summary>
        private readonly System.Windows.Forms.Timer _arpCheckTimer =
            new System.Windows.Forms.Timer { Interval = 1000 };

        /// <summary>
        /// Keys of ARP repair requests the user declined. Nothing in this class removes them, so a
        /// declined mapping is not offered again while the application keeps running, as the dialog
        /// text states.
        /// </summary>
        private readonly HashSet<string> _declinedArpMappings =
            new HashSet<string>();

        /// <summary>
        /// Keys already sent for repair. Cleared at the start of every manual search, which is why
        /// a manual refresh lets a failed repair be offered again.
        /// </summary>
        private readonly HashSet<string> _attemptedArpMappings =
            new HashSet<string>();

        /// <summary>
        /// Added to the Settings menu in the constructor; ExportDiagnostics_Click disables it while
        /// an export runs so a second export cannot start.
        /// </summary>
        private readonly ToolStripMenuItem _exportDiagnosticsMenuItem =
            new ToolStripMenuItem("Export diagnostics...");

        /// <summary>
        /// Thread-pool timer, so its callback does not run on the UI thread; SearchDevicesAsync
        /// moves the work onto the UI thread itself.
        /// </summary>
        private System.Threading.Timer refreshTimer;
        /// <summary>
        /// Taken around row additions, updates and removals and around the grid teardown while the
        /// form closes.
        /// </summary>
        private readonly object _gridLock = new object();
        /// <summary>
        /// Animates the text of rows whose Info is "Identifying..."; AddOrUpdateDeviceInGrid starts
        /// it and IdentificationTimerTick stops it once no such row is left.
        /// </summary>
        private readonly System.Windows.Forms.Timer _identificationTimer =
            new System.Windows.Forms.Timer { Interval = 400 };
        /// <summary>
        /// Number of dots drawn in an identifying cell, cycling 1, 2, 3.
        /// </summary>
        private int _identificationDotCount = 1;
        /// <summary>
        /// Automatic refresh period in milliseconds: 10000 or 60000 from the menu, or -1 for none.
        /// It is saved to settings and shown in diagnostics.
        /// </summary>
        int refreshInterval = 0;
        /// <summary>
        /// Direction for sorting any column except MAC; the sorting code in the other part of the
        /// class reads and toggles it, and SaveSettings stores it.
        /// </summary>
        private bool _sortedAscending = true;


        /// <summary>
        /// Single entry point for searches. repeated is true for timer refreshes, which keep
        /// existing rows, and false for manual searches, which start from an empty list. Calls are
        /// run on the UI thread and never overlap; an extra manual request made during a search is
        /// replayed once afterwards.
        /// </summary>
        public async Task SearchDevicesAsync(bool repeated = true)
        {
            // Late timer callbacks can arrive while the form is closing; they end here without
            // touching controls.
            if (IsDisposed || Disposing)
                return;

            // Called from the thread-pool refresh timer or another thread: the whole method is run
            // again on the UI thread, and a TaskCompletionSource makes the caller's await finish
            // only when that UI-side search ends and receive its exception if it fails.
            if (InvokeRequired)
            {
                var completion = new TaskCompletionSource<bool>();
                BeginInvoke(new Action(async () =>
                {
                    try { await SearchDevicesAsync(repeated); completion.TrySetResult(true); }
                    catch (Exception ex) { completion.TrySetException(ex); }
                }));
                await completion.Task;
                return;
            }

            // Modal dialogs are shown from the discovery callback. Re-entering
            // UDP discovery over them is unnecessary and can replace the rows
            // that the user is editing.
            if (_arpConfirmationInProgress || _arpRepairInProgress) return;

            // Only one search runs at a time. An automatic request is dropped; a manual one is
            // noted so the user's refresh still happens after the current search.
            if (_searchInProgress)
            {
                if (!repeated) _manualSearchPending = true;
                return;
            }

            // A manual search clears the attempted-repair set, so mappings whose repair failed can
            // be offered again after it.
            if (!repeated)
                _attemptedArpMappings.Clear();

            _searchInProgress = true;
            // The new generation number lets an ARP inspection that started before this search
            // detect that its observations are out of date.
            _searchGeneration++;

            // The flag is cleared in finally so an exception in the core search cannot block every
            // later search.
            try
            {
                await SearchDevicesCoreAsync(repeated);
            }
            finally
            {
                _searchInProgress = false;
                // Each finished search asks for an ARP check; ArpCheckTimerTick picks it up on a
                // later tick once an offer is allowed.
                if (!IsDisposed && !Disposing) _arpCheckPending = true;
            }

            // A manual refresh may have arrived while this search was running.
            // Give that user action one serialized follow-up search.
            if (_manualSearchPending && !IsDisposed && !Disposing)
            {
                // Cleared before the follow-up so one pending request yields exactly one extra
                // search; a manual request made during that follow-up sets it again.
                _manualSearchPending = false;
                await SearchDevicesAsync(repeated: false);
            }
        }

        /// <summary>
        /// An ARP offer is shown only when the user is looking at this form and nothing else is
        /// going on: form visible, enabled and active, no search, factory reset or repair running,
        /// and no owned dialog such as the assign-IP form visible. It is checked before inspecting
        /// and again after.
        /// </summary>
        private bool ArpOfferAllowed => !IsDisposed && !Disposing && Visible && Enabled &&
            !_searchInProgress && !_factoryResetInProgress && !_arpRepairInProgress &&
            !OwnedForms.Any(form => form.Visible) && ActiveForm == this;

        /// <summary>
        /// Runs every second. When a check is pending it inspects the discovery observations for
        /// ARP mismatches, marks the affected rows, offers a repair for new mismatches and, if
        /// accepted, repairs, rebroadcasts and re-identifies the devices before showing a result
        /// dialog.
        /// </summary>
        private async void ArpCheckTimerTick(object sender, EventArgs e)
        {
            // Cheap exit on most ticks; none of the work below starts unless a check was requested
            // and an offer is allowed.
            if (!_arpCheckPending || _arpCheckInProgress || !ArpOfferAllowed) return;
            // Service, adapter and local IP are copied before any await so later steps can tell
            // whether the user switched interfaces meanwhile.
            var discovery = _discoveryService;
            var adapter = selectedInterface;
            var localIp = GetSelectedNetworkInterfaceIP();
            // With no service, no adapter or no IPv4 address there is nothing to check, and the
            // pending flag stays set for a later tick.
            if (discovery == null || adapter == null || localIp == null) return;

            // Cleared before the work starts; it is set again only when results are thrown away,
            // so a completed check does not repeat every second.
            _arpCheckPending = false;
            _arpCheckInProgress = true;
            int generation = _searchGeneration;
            var repairAccepted = false;
            try
            {
                DiscoveryObservation[] observations = discovery.GetDiscoveryObservations();
                // No observations means nothing to compare; the check waits until a search or a
                // new discovery requests it again.
                if (observations.Length == 0) return;
                // If the service reports its observations as too old, a repeated search runs
                // instead; its finally sets _arpCheckPending, so a later tick inspects the fresh
                // data.
                if (ArpMismatchService.NeedsDiscoveryRefresh(observations, DateTime.UtcNow))
                {
                    // Refresh the observations before inspecting ARP entries.
                    await SearchDevicesAsync(true);
                    return;
                }

                ArpRepairRequest[] requests;
                // The shared OperationLock keeps this inspection from running alongside other ARP
                // operations; Inspect runs on the thread pool so the UI stays responsive.
                await ArpMismatchService.OperationLock.WaitAsync();
                try
                {
                    requests = await Task.Run(() => ArpMismatchService.Inspect(observations, adapter, localIp));
                }
                finally
                {
                    ArpMismatchService.OperationLock.Release();
                }
                // Anything that changed during the inspection, such as a new search, another
                // service, another adapter or another local IP, makes the results stale; they are
                // dropped and the check is requested again.
                if (!ArpOfferAllowed || generation != _searchGeneration || discovery != _discoveryService ||
                    selectedInterface?.Id != adapter.Id || !localIp.Equals(GetSelectedNetworkInterfaceIP()))
                {
                    _arpCheckPending = true;
                    return;
                }

                // An IP reported by more than one observation is marked as a possible conflict in
                // its row's ErrorText.
                foreach (var groupedByIp in observations
                    .GroupBy(item => item.Address.ToString())
                    .Where(group => group.Count() > 1))
                    SetArpRowWarning(groupedByIp.Key,
                        "Possible IP conflict: multiple devices use this IP. ARP repair is disabled.");
                // Each mismatch also gets a row warning, whether or not it is offered below.
                foreach (var request in requests)
                    SetArpRowWarning(request.DeviceIp, "ARP mismatch: " + request);

                // Only mappings never declined and not yet attempted are offered, at most 32 in
                // one dialog.
                requests = requests
                    .Where(request => !_declinedArpMappings.Contains(request.Key) &&
                        !_attemptedArpMappings.Contains(request.Key))
                    .Take(32)
                    .ToArray();
                if (requests.Length == 0) return;

                // While the modal offer is open, searches return early so the rows under the
                // dialog stay as they are.
                _arpConfirmationInProgress = true;
                DialogResult decision;
                try
                {
                    decision = ShowArpRepairOffer(requests, adapter.Name, localIp);
                }
                finally
                {
                    _arpConfirmationInProgress = false;
                }
                // Any answer other than Yes, including closing the dialog, marks these mappings as
                // declined.
                if (decision != DialogResult.Yes)
                {
                    foreach (var request in requests)
                        _declinedArpMappings.Add(request.Key);
                    return;
                }

                // Marked as attempted before the repair starts, so a failed repair is not offered
                // again until a manual search clears the set.
                foreach (var request in requests)
                    _attemptedArpMappings.Add(request.Key);
                repairAccepted = true;
                _arpRepairInProgress = true;
                // The form is disabled during the repair; OnFormClosing also refuses to close
                // while _arpRepairInProgress is set.
                Enabled = false;
                var outcomeEntries = new List<string>();
                bool everythingRestored = false;
                string details;
                try
                {
                    // A broadcast followed by 2.5 s of waiting lets devices answer, so the
                    // observations used by the repair are current. The adapter is then checked
                    // again; a change throws, and the catch below shows the failure dialog.
                    await Task.Run(() => discovery.SendSearchBroadcast());
                    await Task.Delay(2500);
                    if (discovery != _discoveryService || selectedInterface?.Id != adapter.Id ||
                        !localIp.Equals(GetSelectedNetworkInterfaceIP()))
                        throw new InvalidOperationException("The selected interface changed. No repair was started.");
                    // RepairAsync receives IsStillObserved as a callback so it can check each
                    // device against the latest observations.
                    ArpRepairResult[] results = await ArpMismatchService.RepairAsync(requests, discovery.IsStillObserved);
                    // A second broadcast after the repair gives the devices 2.5 s to answer before
                    // they are judged below.
                    await Task.Run(() => discovery.SendSearchBroadcast());
                    await Task.Delay(2500);

                    var messages = new List<string>();
                    foreach (var result in results)
                    {
                        // A device counts as identified only if its repair succeeded, it is still
                        // observed, the stored item for its IP has the same MAC, and after
                        // InitializeAsync its Info is a complete identification.
                        bool identified = false;
                        if (result.Success && discovery.IsStillObserved(result.Request))
                        {
                            var item = GetDeviceByIp(result.Request.DeviceIp);
                            if (item != null && ArpMismatchService.SameMac(item.MACAddress, result.Request.DeviceMac))
                            {
                                await item.InitializeAsync(false);
                                AddOrUpdateDeviceInGrid(item, false);
                                identified = DataItem.IsCompleteIdentification(item.Info);
                            }
                        }
                        // Three outcomes: repaired and identified, repaired but not identified, or
                        // the repair's own failure message.
                        string message = result.Success
                            ? identified
                                ? "ARP mapping repaired and device identified."
                                : "ARP mapping verified, but device identification could not be confirmed."
                            : result.Message;
                        // An empty string clears the row warning; it is cleared only for a fully
                        // identified device.
                        SetArpRowWarning(result.Request.DeviceIp,
                            result.Success && identified ? "" : message);
                        messages.Add(result.Request.DeviceIp + ": " + message);
                        // outcomeEntries holds one short line per device for the dialog list,
                        // while messages holds the full texts for the technical details.
                        outcomeEntries.Add(result.Request.DeviceIp + " — " +
                            (result.Success
                                ? identified
                                    ? "Device identified"
                                    : "Connection repaired; identification unavailable"
                                : "Connection could not be repaired"));
                        DeviceLogger.Info("ARP.Repair", result.Request.DeviceIp + ": " + message);
                    }
                    // The success dialog is shown only when every result succeeded and every
                    // device is still observed with a complete identification.
                    everythingRestored = results.All(result => result.Success) &&
                        results.All(result => discovery.IsStillObserved(result.Request) &&
                            DataItem.IsCompleteIdentification(GetDeviceByIp(result.Request.DeviceIp)?.Info));
                    details = string.Join("\r\n", messages);
                    if (!everythingRestored) details += "\r\n\r\nExport diagnostics for details. A manual refresh allows retrying failed repairs.";
                }
                finally
                {
                    // Runs even when the repair throws, so the form is enabled again and can be
                    // closed.
                    _arpRepairInProgress = false;
                    if (!IsDisposed && !Disposing) Enabled = true;
                }
                if (!IsDisposed && !Disposing)
                {
                    // Result dialog without a confirm button; its heading and text depend on
                    // everythingRestored.
                    using (var outcome = CreateConnectionRepairDialog(Icon,
                        everythingRestored ? "Device connection restored" : "Some devices still need attention",
                        everythingRestored
                            ? "The outdated connection information was removed and the devices were identified. You can continue using Device Finder."
                            : "Device Finder could not confirm a connection to every device. You can use Refresh to try again. If the problem continues, export diagnostics and send them to support. Device settings were not changed.",
                        outcomeEntries.ToArray(), details, false))
                        outcome.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged, but a dialog appears only if the user had accepted a
                // repair; a failed background inspection stays silent.
                DeviceLogger.Error("ARP.Check", "ARP check or repair failed.", ex);
                if (repairAccepted && !IsDisposed && !Disposing)
                    using (var failure = CreateConnectionRepairDialog(Icon, "Connection repair could not be completed",
                        "Device Finder could not finish the repair. Device settings were not changed. Use Refresh to try again. If the problem continues, export diagnostics and send them to support.",
                        new[] { "Repair could not be completed" }, ex.Message, false))
                        failure.ShowDialog(this);
            }
            finally { _arpCheckInProgress = false; }
        }

        /// <summary>
        /// Sets ErrorText on every row whose item's endpoint address matches ip as text, which
        /// shows the grid's error icon with the message as tooltip; an empty message removes it.
        /// </summary>
        private void SetArpRowWarning(string ip, string message)
        {
            foreach (DataGridViewRow row in dataGridView1.Rows)
                if (row.Tag is DataItem item && item.EndPoint.Address.ToString() == ip)
                    row.ErrorText = message;
        }

        /// <summary>
        /// Builds the technical details from the adapter, the local IP and each request's text,
        /// then shows the confirmation dialog. Only its "Repair connection" button returns Yes.
        /// </summary>
        private DialogResult ShowArpRepairOffer(ArpRepairRequest[] requests,
            string interfaceName, IPAddress localIp)
        {
            string details = $"Network adapter: {interfaceName}\r\nThis computer's IP address: {localIp}\r\n\r\n" +
                "The saved static ARP entries do not match the MAC addresses reported by these devices. " +
                "Only the confirmed incorrect entries (including persistent entries) will be removed.\r\n\r\n" +
                string.Join("\r\n\r\n", requests.Select(request => request.ToString()));
            using (var dialog = CreateConnectionRepairDialog(Icon, "Repair device connection",
                "These devices were found, but Windows has saved connection information for a different device at the same IP address. This can prevent Device Finder from identifying or connecting to them.",
                requests
                    .Select(request => request.DeviceIp)
                    .ToArray(), details, true, requests))
                return dialog.ShowDialog(this);
        }

        /// <summary>
        /// Builds, but does not show or dispose, the dialog used for the repair offer and its
        /// results; the caller owns it. confirmation adds a Yes button and turns the close button
        /// into "Not now" returning No. Passing requests adds a hidden table of device and saved
        /// MACs.
        /// </summary>
        internal static Form CreateConnectionRepairDialog(Icon icon, string heading, string introduction,
            string[] entries, string details, bool confirmation,
            ArpRepairRequest[] requests = null)
        {
            // Taller when more than three entries are listed: 540 instead of 460.
            var dialog = new Form
            {
                Text = "Device connection",
                Icon = icon,
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                MinimizeBox = false,
                MaximizeBox = false,
                Font = System.Drawing.SystemFonts.MessageBoxFont,
                BackColor = Color.White,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96f, 96f),
                ClientSize = new Size(640, entries.Length > 3 ? 540 : 460),
                MinimumSize = new Size(540, 420)
            };

            // Buttons flow right to left, so the close button added first sits at the right edge
            // and the repair button to its left.
            var layout = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 62,
                Padding = new Padding(16, 14, 16, 12),
                BackColor = SystemColors.Control,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };

            // In both modes the close button's result is not Yes, so closing the dialog in any way
            // never starts a repair.
            var close = new Button
            {
                Text = confirmation ? "Not now" : "Close",
                DialogResult = confirmation ? DialogResult.No : DialogResult.OK,
                AutoSize = true,
                MinimumSize = new Size(100, 30),
                UseVisualStyleBackColor = true
            };
            layout.Controls.Add(close);
            if (confirmation)
                layout.Controls.Add(new Button
                {
                    Text = "Repair connection",
                    DialogResult = DialogResult.Yes,
                    AutoSize = true,
                    MinimumSize = new Size(150, 30),
                    UseVisualStyleBackColor = true
                });

            // Scrollable area above the button bar; the content table grows with its text and
            // scrolls vertically when it no longer fits.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 20, 24, 12) };
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Margin = Padding.Empty
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // The heading font is created per dialog and disposed when the dialog is disposed.
            var headingFont = new Font(dialog.Font.FontFamily, 14f, FontStyle.Bold);
            dialog.Disposed += delegate { headingFont.Dispose(); };

            // Fix the width once the dialog has been scaled, so only the
            // height can change.
            dialog.Load += delegate
            {
                // Load runs after DPI scaling, so pinning both limits to the scaled width lets the
                // user change only the height.
                dialog.MinimumSize = new Size(dialog.Width, dialog.MinimumSize.Height);
                dialog.MaximumSize = new Size(dialog.Width, int.MaxValue);
            };
            // Factory for every text block; title selects the heading font and colour, and each
            // label keeps a 12 px bottom margin.
            Label label(string text, bool title = false) => new Label
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Font = title ? headingFont : dialog.Font,
                ForeColor = title ? Color.FromArgb(35, 65, 90) : SystemColors.ControlText,
                Margin = new Padding(0, 0, 0, 12)
            };
            content.Controls.Add(label(heading, true));
            content.Controls.Add(label(introduction));
            content.Controls.Add(label(confirmation ? "Devices to reconnect" : "Result"));

            // Shows up to five entries without scrolling. Example: font height 15 and 3 entries
            // give 3 × (15 + 8) + 8 = 77 px.
            var list = new ListBox
            {
                Dock = DockStyle.Top,
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                Height = Math.Min(entries.Length, 5) * (dialog.Font.Height + 8) + 8,
                HorizontalScrollbar = false,
                SelectionMode = SelectionMode.None,
                Margin = new Padding(0, 0, 0, 14),
                BackColor = Color.FromArgb(246, 248, 250)
            };
            list.Items.AddRange(entries);
            content.Controls.Add(list);

            DataGridView deviceTable = null;
            if (requests != null)
            {
                // Hidden at first; the details link swaps it with the list.
                deviceTable = new DataGridView
                {
                    Dock = DockStyle.Top,
                    Visible = false,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    AllowUserToResizeColumns = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    BackgroundColor = Color.FromArgb(246, 248, 250),
                    BorderStyle = BorderStyle.FixedSingle,
                    ScrollBars = ScrollBars.Vertical,
                    MultiSelect = false,
                    Margin = list.Margin,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
                };
                deviceTable.Columns.Add("DeviceIp", "IP address");
                deviceTable.Columns.Add("DeviceMac", "Device MAC");
                deviceTable.Columns.Add("SavedMac", "Saved MAC (Windows)");
                // One row per distinct saved MAC of a request: the active and the persistent
                // entry. Null entries are skipped and equal ones, ignoring case, give a single
                // row.
                foreach (ArpRepairRequest request in requests)
                    foreach (string mac in new[] { request.ActiveMac, request.PersistentMac }
                        .Where(mac => mac != null).Distinct(StringComparer.OrdinalIgnoreCase))
                        deviceTable.Rows.Add(request.DeviceIp, request.DeviceMac, mac);
                // Sized for the header plus up to five rows, plus 4 px.
                deviceTable.Height = deviceTable.ColumnHeadersHeight +
                    Math.Min(deviceTable.Rows.Count, 5) * deviceTable.RowTemplate.Height + 4;
                content.Controls.Add(deviceTable);
            }
            if (confirmation)
            {
                content.Controls.Add(label("Device Finder will remove the outdated connection entries on this computer and try again. Your devices' IP addresses and other settings will not change. Windows may ask for administrator approval."));
                content.Controls.Add(label("If these entries were set up intentionally, or you suspect two devices share an IP address, choose Not now and contact your network administrator."));
            }

            var toggle = new LinkLabel { Text = "Show technical details", AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
            var technical = new Label
            {
                Text = details,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = Color.FromArgb(246, 248, 250),
                Padding = new Padding(12),
                Margin = new Padding(0, 0, 0, 12)
            };
            // Shows or hides the technical text; when the table exists it swaps with the list so
            // only one of them is visible and selectable.
            toggle.LinkClicked += delegate {
                technical.Visible = !technical.Visible;
                toggle.Text = technical.Visible ? "Hide technical details" : "Show technical details";
                // Keep only the selected detail source focusable/selectable.
                if (deviceTable != null)
                {
                    deviceTable.Visible = technical.Visible;
                    list.Visible = !technical.Visible;
                    deviceTable.ClearSelection();
                }
            };
            // Focus, AcceptButton and CancelButton all point at the close button, so Enter or Esc
            // never starts a repair.
            dialog.Shown += delegate { close.Select(); };
            content.Controls.Add(toggle);
            content.Controls.Add(technical);
            // The note matches _declinedArpMappings, which keeps declined mappings for the rest of
            // the run.
            if (confirmation) content.Controls.Add(label("Not now skips this offer until you restart Device Finder."));
            scroll.Controls.Add(content);
            dialog.Controls.Add(scroll);
            dialog.Controls.Add(layout);
            dialog.AcceptButton = close;
            dialog.CancelButton = close;
            return dialog;
        }

        /// <summary>
        /// Keyed by the IP text without spaces. For an existing key only Data and LastSeen are
        /// copied into the stored item and that instance stays, so grid rows tagged with it remain
        /// valid; a new key stores the given item. The result is true in both cases.
        /// </summary>
        private bool TryAddOrUpdateDevice(DataItem item)
        {
            string ipKey = item.IPAddress.Replace(" ", "");
            dataItems.AddOrUpdate(ipKey, item, (k, existingItem) =>
            {
                existingItem.Data = item.Data;
                existingItem.LastSeen = item.LastSeen;
                return existingItem;
            });
            return true;
        }

        /// <summary>
        /// Uses the same key format as TryAddOrUpdateDevice; a removed item is disposed and any
        /// error while disposing is ignored.
        /// </summary>
        private bool TryRemoveDevice(DataItem item)
        {
            string ipKey = item.IPAddress.Replace(" ", "");
            bool removed = dataItems.TryRemove(ipKey, out var removedItem);
            if (removed && removedItem != null)
            {
                try { removedItem.Dispose(); } catch (Exception) { }
            }
            return removed;
        }

        /// <summary>
        /// Same space-free key; returns null when no item is stored for the address.
        /// </summary>
        private DataItem GetDeviceByIp(string ipAddress)
        {
            string ipKey = ipAddress.Replace(" ", "");
            dataItems.TryGetValue(ipKey, out var item);
            return item;
        }

        /// <summary>
        /// Both UI timers are field instances outside the designer's components container, so they
        /// are disposed here before the base class disposes the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _identificationTimer.Dispose();
                _arpCheckTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Changes only the displayed text of the Info column; the cell value stays
        /// "Identifying...", so IdentificationTimerTick and AddOrUpdateDeviceInGrid still recognise
        /// it.
        /// </summary>
        private void IdentificationCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex == 2 && e.Value as string == "Identifying...")
            {
                e.Value = new string('·', _identificationDotCount);
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// Stops and resets once no row is identifying. Otherwise the count cycles as count % 3 +
        /// 1, for example 3 → 1, and the Info column is repainted.
        /// </summary>
        private void IdentificationTimerTick(object sender, EventArgs e)
        {
            if (!dataGridView1.Rows.Cast<DataGridViewRow>().Any(row => row.Cells[2].Value as string == "Identifying..."))
            {
                _identificationTimer.Stop();
                _identificationDotCount = 1;
                return;
            }
            _identificationDotCount = _identificationDotCount % 3 + 1;
            dataGridView1.InvalidateColumn(2);
        }

        /// <summary>
        /// Plain-text snapshot of the interface, refresh state and every stored device; used for
        /// export, the startup snapshot and factory-reset diagnostics.
        /// </summary>
        private string GetDiagnosticContext()
        {
            var context = new StringBuilder();
            context.AppendLine("Selected PC interface: " + (selectedInterface?.Name ?? "Unknown"));
            context.AppendLine($"Selected PC IP: {GetSelectedNetworkInterfaceIP()}");
            context.AppendLine($"Selected PC gateway: {GetSelectedNetworkInterfaceGateway()}");
            context.AppendLine($"Refresh interval (ms): {refreshInterval}; factory reset in progress: {_factoryResetInProgress}");
            foreach (DataItem item in dataItems.Values.ToArray())
                context.AppendLine($"Device IP={item.IPAddress.Replace(" ", "")}; MAC={item.MACAddress}; " +
                    $"identified by={item.IdentifiedBy}; info={item.Info}; last seen={item.LastSeen:O}");
            return context.ToString();
        }

        /// <summary>
        /// Asks first with No as the default button, lets the user choose the ZIP path, and
        /// disables the menu item until the export ends so exports cannot overlap.
        /// </summary>
        private async void ExportDiagnostics_Click(object sender, EventArgs e)
        {
            DialogResult confirmation = MessageBox.Show(this,
                "The ZIP will contain IP/MAC addresses, computer and adapter names, routing and ARP tables, and application logs. Share it only with trusted support. No passwords or raw device configuration are collected.\r\n\r\nExport diagnostics?",
                "Export Diagnostics", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
            if (confirmation != DialogResult.Yes) return;

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "ZIP archive (*.zip)|*.zip";
                dialog.DefaultExt = "zip";
                dialog.AddExtension = true;
                dialog.FileName = $"DeviceFinder-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
                dialog.Title = "Export Diagnostics";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                _exportDiagnosticsMenuItem.Enabled = false;
                try
                {
                    string context = GetDiagnosticContext();
                    await DiagnosticsService.ExportAsync(dialog.FileName, context);
                    MessageBox.Show(this,
                        "Diagnostics exported successfully. Send the ZIP together with the time of the problem and the affected device IP/MAC.",
                        "Export Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    DeviceLogger.Error("Diagnostics.Export", "Export failed.", ex);
                    MessageBox.Show(this, "Could not export diagnostics.\r\n\r\n" + ex.Message,
                        "Export Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // The form may have closed while the export was awaited; the menu item is
                    // touched only if it still exists.
                    if (!IsDisposed) _exportDiagnosticsMenuItem.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Closing is refused during an ARP repair. Otherwise timers stop first, then the grid is
        /// hidden and frozen, then Form1_FormClosing releases resources, and only then does the
        /// base class raise FormClosing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // An ARP repair must not remove the native adapter/socket from
            // under the running operation. Keep the form open until that operation
            // returns and reports its result.
            if (_arpRepairInProgress)
            {
                e.Cancel = true;
                return;
            }

            // No more ticks may reach the grid that is about to be cleared.
            _arpCheckTimer.Stop();
            _identificationTimer.Stop();

            // Immediately detach UI to avoid paint callbacks referencing in-flight resources
            if (dataGridView1 != null)
            {
                try
                {
                    dataGridView1.Visible = false;
                    dataGridView1.Enabled = false;
                    dataGridView1.SuspendLayout();
                }
                catch { }
            }

            // Call the original cleanup handler
            Form1_FormClosing(this, e);            

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Wires the identification animation, the ARP timer and the diagnostics menu entry before
        /// Load; the ARP timer runs from here but does nothing until a check is requested.
        /// </summary>
        public Form1()
        {
            // Minimum size is set in InitializeComponent() from designer
            InitializeComponent();
            dataGridView1.CellFormatting += IdentificationCellFormatting;
            _identificationTimer.Tick += IdentificationTimerTick;
            _arpCheckTimer.Tick += ArpCheckTimerTick;
            _arpCheckTimer.Start();
            // A separator and the export item are appended after the designer's Interface and Auto
            // refresh entries.
            settingsToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
            settingsToolStripMenuItem.DropDownItems.Add(_exportDiagnosticsMenuItem);
            _exportDiagnosticsMenuItem.Click += ExportDiagnostics_Click;
            Load += Form1_Load;
        }

        /// <summary>
        /// Settings are loaded first because window position, refresh interval, interface selection
        /// and later sorting read them. ListNetworkInterfaces runs last because choosing an
        /// interface starts discovery.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Load settings
            _settingsManager = new SettingsManager();
            _settingsManager.Load();

            // Apply window position
            _settingsManager.ApplyWindowPosition(this);

            this.KeyPreview = true;

            // Get version (only major and minor)
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string shortVersion = $"{version.Major}.{version.Minor}";
            _applicationTitle = "SolteRia " + shortVersion;
            this.Text = _applicationTitle;

            // Set bold font for headers
            dataGridView1.ColumnHeadersDefaultCellStyle.Font = new Font(dataGridView1.Font, FontStyle.Bold);

            // Disable UIA text provider to prevent AccessibleNotifyClients NullReferenceException
            try { dataGridView1.AccessibleRole = AccessibleRole.None; } catch { }
            // Add event handlers for row processing
            dataGridView1.RowsAdded += dataGridView1_RowsAdded;
            // Add event handler for selection change to update right panel
            dataGridView1.SelectionChanged += dataGridView1_SelectionChanged;
            dataGridView1.KeyDown += DataGridView1_KeyDown;
            dataGridView1.CellDoubleClick += dataGridView1_CellDoubleClick;
            dataGridView1.MouseDown += DataGridView1_MouseDown;
            // Add event handler for button click
            cmdIpCopy.Click += cmdIpCopy_Click;
            cmdMacCopy.Click += cmdMacCopy_Click;
            cmdMacDotsCopy.Click += cmdMacDotsCopy_Click;
            cmdWeb.Click += cmdWeb_Click;
            cmdTelnet.Click += cmdTelnet_Click;
            cmdFwUpdate.Click += cmdFwUpdate_Click;
            
            // Add event handlers for refresh interval menu items
            toolStripMenuItemRefresh10sec.Click += toolStripMenuItemRefresh10sec_Click;
            toolStripMenuItemRefresh1min.Click += toolStripMenuItemRefresh1min_Click;
            toolStripMenuItemRefreshNone.Click += toolStripMenuItemRefreshNone_Click;
            // Add event handlers for context menu items
            contextMenuItemWeb.Click += ContextMenuItemWeb_Click;
            contextMenuItemTelnet.Click += ContextMenuItemTelnet_Click;
            contextMenuItemFactoryReset.Click += ContextMenuItemFactoryReset_Click;
            contextMenuItemFwUpdate.Click += ContextMenuItemFwUpdate_Click;
            // Evaluated each time the menu opens: firmware update needs the uploader executable,
            // and factory reset needs the row's item to support it.
            contextMenuStripGrid.Opening += (s, args) =>
            {
                contextMenuItemFwUpdate.Enabled = IsFirmwareUploaderAvailable();
                var row = dataGridView1.SelectedRows.Count > 0 ? dataGridView1.SelectedRows[0] : dataGridView1.CurrentRow;
                contextMenuItemFactoryReset.Enabled = (row?.Tag as DataItem)?.SupportsTelnetFactoryReset ?? false;
            };
            contextMenuItemCopyIp.Click += ContextMenuItemCopyIp_Click;
            contextMenuItemCopyMacDash.Click += ContextMenuItemCopyMacDash_Click;
            contextMenuItemCopyMacColon.Click += ContextMenuItemCopyMacColon_Click;
            contextMenuItemSetIp.Click += ContextMenuItemSetIp_Click;

            // Hide details panel if no row selected
            HideDetails();

            // Add key event handlers for F5 and F10
            KeyDown += Form1_KeyDown;

            // Add handler for form shown to set focus
            Shown += Form1_Shown;

            // Add paint event handler for manual borders
            dataGridView1.Paint += dataGridView1_Paint;

            // Initialize automatic refresh interval
            refreshInterval = _settingsManager.GetRefreshInterval();
            // Creates the refresh timer with due time 0, so a first search is queued at once;
            // noSave is true because the value was just read from settings.
            SetRefreshInterval(refreshInterval, true);

            // Fill available network interfaces in Settings menu
            ListNetworkInterfaces();

            // The startup snapshot is started and not awaited.
            DeviceLogger.Info("Application", $"Started {_applicationTitle}; selected PC IP={GetSelectedNetworkInterfaceIP()}");
            _ = DiagnosticsService.CaptureNetworkSnapshotAsync("Application startup", GetDiagnosticContext());
        }
                
        /// <summary>
        /// Sorting is restored once the form is shown, after Load has created the settings manager
        /// the sorting code reads.
        /// </summary>
        private async void Form1_Shown(object sender, EventArgs e)
        {
            // Focus the form so it receives key events immediately
            this.Focus();            
            
            // Apply initial sort if configured
            InitializeSorting();
        }

        /// <summary>
        /// Releases everything in order: refresh timer, settings, assign-IP dialog, grid handlers
        /// and rows, stored items, and finally the discovery service.
        /// </summary>
        private async void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stop and dispose refresh timer immediately to prevent callbacks after resources are disposed
            refreshTimer?.Dispose();
            // With the field null, the ?. calls in SetRefreshInterval and the factory-reset code
            // no longer reach the disposed timer.
            refreshTimer = null;

            // Save settings
            SaveSettings();

            // Close assign IP form if open
            if (assignIpForm != null && !assignIpForm.IsDisposed)
            {
                assignIpForm.Close();
                assignIpForm.Dispose();
            }

            // Detach DataGridView from rendering to prevent paint callbacks into a closing handle
            if (dataGridView1 != null)
            {
                try
                {
                    // Unsubscribe from events
                    dataGridView1.RowsAdded -= dataGridView1_RowsAdded;
                    dataGridView1.SelectionChanged -= dataGridView1_SelectionChanged;
                    dataGridView1.KeyDown -= DataGridView1_KeyDown;
                    dataGridView1.CellDoubleClick -= dataGridView1_CellDoubleClick;
                    dataGridView1.MouseDown -= DataGridView1_MouseDown;
                    dataGridView1.Paint -= dataGridView1_Paint;
                    dataGridView1.ColumnHeaderMouseClick -= DataGridView1_ColumnHeaderMouseClick;
                }
                catch { }

                // Row tags are cleared before the rows so the grid no longer holds the items that
                // are disposed next.
                try
                {
                    // Clear UI thread-owned grid under lock (short stall) to avoid InvalidOperationException
                    lock (_gridLock)
                    {
                        dataGridView1.DataSource = null;
                        foreach (DataGridViewRow row in dataGridView1.Rows)
                        {
                            row.Tag = null;
                        }
                        dataGridView1.Rows.Clear();
                        dataGridView1.Columns.Clear();
                    }
                }
                catch { }

                try
                {
                    dataGridView1.Visible = false;
                    dataGridView1.Enabled = false;
                }
                catch { }
            }

            // Clean up DataItem objects BEFORE closing udpClient
            foreach (var item in dataItems.Values)
            {
                try
                {
                    item?.Dispose();
                }
                catch (Exception) { }
            }
            // Emptied after disposing so no later lookup returns a disposed item.
            dataItems?.Clear();

            // Now dispose discovery service (which closes udpClient)            
            if (_discoveryService != null)
            {
                // The service's listening task is awaited before the service is disposed.
                await _discoveryService.WaitForListeningTaskAsync();
                _discoveryService.Dispose();
                _discoveryService = null;
            }
        }


        /// <summary>
        /// Collects window bounds, the adapter Id, the refresh interval and the sort state, then
        /// writes them in one Save. Does nothing before Load has created the manager.
        /// </summary>
        private void SaveSettings()
        {
            if (_settingsManager == null) return;

            // Save window position
            _settingsManager.UpdateWindowSettings(this.Location, this.Size);
          
            // Save network interface selection
            _settingsManager.UpdateNetworkInterface(selectedInterface?.Id);

            // Save refresh interval
            _settingsManager.UpdateRefreshInterval(refreshInterval);
            
            // Save sorting settings (unified for Mac and other columns)
            _settingsManager.UpdateSortingSettings(
                _macSortingActive,
                _macSortMode.ToString(),
                _sortedColumnName,
                _sortedAscending);

            _settingsManager.Save();
        }        

        /// <summary>
        /// Replaces any previous service; the old handler is detached before disposing so the old
        /// service cannot add rows afterwards. The new service gets delegates into this form so it
        /// reads the selected IP and shares dataItems. Without an IPv4 address it stays
        /// uninitialised; a bind failure shows an error message box; otherwise a manual search
        /// starts.
        /// </summary>
        private async void InitializeDiscoveryService()
        {
            if (_discoveryService != null)
            {
                _discoveryService.DeviceDiscovered -= OnDeviceDiscovered;
                _discoveryService.Dispose();
            }

            _discoveryService = new DeviceDiscoveryService();
            
            // Setup discovery service callbacks
            _discoveryService.GetSelectedNetworkInterfaceIP = GetSelectedNetworkInterfaceIP;
            _discoveryService.GetDeviceByIp = GetDeviceByIp;
            _discoveryService.TryAddOrUpdateDevice = TryAddOrUpdateDevice;
            _discoveryService.DeviceDiscovered += OnDeviceDiscovered;

            // Initialize UDP client with selected interface IP
            var ip = GetSelectedNetworkInterfaceIP();
            if (ip == null) return;

            if (!_discoveryService.Initialize(ip, selectedInterface?.Name ?? "Unknown"))
            {
                string msg = $"Nepodařilo se naslouchat na rozhraní {selectedInterface?.Name} ({ip}).\n\n";
                msg += "Zkontrolujte, zda je rozhraní aktivní a není blokováno firewallem.";
                MessageBox.Show(msg, "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Send initial discovery broadcast
            await SearchDevicesAsync(false);
        }

        /// <summary>
        /// A device seen for the first time requests an ARP check; every report then goes to the
        /// grid.
        /// </summary>
        private void OnDeviceDiscovered(DataItem item, bool isInitialUpdate)
        {
            if (isInitialUpdate)
                _arpCheckPending = true;
            AddOrUpdateDeviceInGrid(item, isInitialUpdate);
        }

        /// <summary>
        /// One search on the UI thread. Progress goes 0, then 10 after 500 ms, 20 after the
        /// broadcast, up to 90 over 5 s, then 95 and 100, and the bar hides after another 300 ms,
        /// so a search lasts about 5.8 s plus the broadcast.
        /// </summary>
        private async Task SearchDevicesCoreAsync(bool repeated)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(async () => await SearchDevicesAsync(repeated)));
                return;
            }

            // Set before the factory-reset check so row highlighting always matches the latest
            // request.
            _currentSearchIsRepeated = repeated;

            // Do not interfere with a running factory reset unless it is rediscovering the device
            if (_factoryResetInProgress && !_resetRediscovery)
                return;

            // Time stamp included in the broadcast's log text.
            string ts = DateTime.Now.ToString("H:mm:ss");

            // A manual search empties the dictionary and the grid and starts a new baseline, so
            // every device answering it appears as a new row.
            if (!repeated)
            {
                // Manual search starts from an empty list
                _hasBaseline = false;
                dataItems.Clear();
                if (dataGridView1.InvokeRequired)
                    dataGridView1.Invoke(new Action(() => dataGridView1.Rows.Clear()));
                else
                    dataGridView1.Rows.Clear();
                isFirstUpdate = true;
            }
            else
            {
                // Reset highlight colors from the previous refresh
                foreach (DataGridViewRow row in dataGridView1.Rows)
                    row.DefaultCellStyle.BackColor = dataGridView1.DefaultCellStyle.BackColor;
            }

            // Show progress bar
            if (progressBar1.InvokeRequired)
            {
                progressBar1.Invoke(new Action(() =>
                {
                    progressBar1.Style = ProgressBarStyle.Continuous;
                    progressBar1.Value = 0;
                    progressBar1.Visible = true;
                }));
            }
            else
            {
                progressBar1.Style = ProgressBarStyle.Continuous;
                progressBar1.Value = 0;
                progressBar1.Visible = true;
            }

            await Task.Delay(500);
            UpdateProgressBar(10);

            // Send search broadcast
            await Task.Run(() => _discoveryService?.SendSearchBroadcast(" \nSearch packet sent at " + ts + "..."));
            // The search packet is sent on the thread pool so the UI thread is not blocked; a null
            // service skips it.
            UpdateProgressBar(20);

            // Remove devices that have not answered for a long time
            DateTime removeThreshold = DateTime.Now.AddSeconds(-STALE_REMOVE_SECONDS);
            // ToList takes a snapshot so items can be removed while iterating.
            foreach (var staleItem in dataItems.Values.Where(item => item.LastSeen < removeThreshold).ToList())
            {
                if (TryRemoveDevice(staleItem))
                    RemoveDeviceFromGrid(staleItem);
            }

            // Wait for answers while advancing the progress bar
            int waitSteps = 10;
            // 5000 / 10 = 500 ms per step. After step i the bar is at 20 + (int)(70 × i / 10):
            // step 1 gives 27, step 10 gives 90.
            int stepDelay = SEARCH_DELAY_MS / waitSteps;
            for (int i = 1; i <= waitSteps; i++)
            {
                await Task.Delay(stepDelay);
                UpdateProgressBar(20 + (int)(70.0 * i / waitSteps));
            }
            UpdateProgressBar(95);

            // Gray out devices that did not answer recently
            DateTime warnThreshold = DateTime.Now.AddSeconds(-STALE_WARN_SECONDS);
            // Graying runs after the wait, so devices that answered this broadcast keep their
            // normal colour.
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.Tag is DataItem item && item.LastSeen < warnThreshold)
                    row.DefaultCellStyle.BackColor = StaleColor;
            }

            UpdateProgressBar(100);
            UpdateItemsCount();

            // The baseline exists only once a manual search has completed; repeated searches after
            // it highlight new or changed rows.
            if (!repeated)
                _hasBaseline = true;

            await Task.Delay(300);
            if (progressBar1.InvokeRequired)
                progressBar1.Invoke(new Action(() => progressBar1.Visible = false));
            else
                progressBar1.Visible = false;
        }

        /// <summary>
        /// Clamps to 0–100, the bar's default range, because setting Value outside Minimum and
        /// Maximum throws.
        /// </summary>
        private void UpdateProgressBar(int value)
        {
            if (value < 0) value = 0;
            if (value > 100) value = 100;

            if (progressBar1.InvokeRequired)
            {
                progressBar1.Invoke(new Action(() => progressBar1.Value = value));
                return;
            }
            progressBar1.Value = value;
        }

        /// <summary>
        /// Invoked synchronously on the UI thread from discovery callbacks. An existing row for the
        /// IP is updated and, during a repeated search with a baseline, painted green when Info,
        /// web port or MAC changed; otherwise a new row is added.
        /// </summary>
        private void AddOrUpdateDeviceInGrid(DataItem item, bool isInitialUpdate = true)
        {
            if (dataGridView1.InvokeRequired)
            {
                dataGridView1.Invoke(new Action(() => AddOrUpdateDeviceInGrid(item, isInitialUpdate)));
                return;
            }

            // Ignore items that are no longer stored for this IP
            if (GetDeviceByIp(item.IPAddress) != item)
                return;

            lock (_gridLock)
            {
                var row = FindRowByIpAddress(item.IPAddress);
                if (row != null)
                {
                    // The row colour is reset first, then Info, web port and MAC are compared
                    // before and after the update; the MAC comparison ignores case and a row
                    // without an item counts as port 80.
                    row.DefaultCellStyle.BackColor = dataGridView1.DefaultCellStyle.BackColor;
                    bool changed = false;
                    string oldInfo = row.Cells[2].Value?.ToString() ?? string.Empty;
                    int oldWebPort = (row.Tag as DataItem)?.WebPort ?? 80;
                    string oldMac = row.Cells[1].Value?.ToString() ?? string.Empty;

                    UpdateRowData(row, item, isInitialUpdate);

                    string newInfo = row.Cells[2].Value?.ToString() ?? string.Empty;
                    int newWebPort = item.WebPort;
                    string newMac = item.MACAddress ?? string.Empty;
                    if (oldInfo != newInfo || oldWebPort != newWebPort ||
                        !string.Equals(oldMac, newMac, StringComparison.OrdinalIgnoreCase))
                        changed = true;

                    // Highlight rows that changed since the last manual search
                    if (_currentSearchIsRepeated && _hasBaseline && changed)
                        row.DefaultCellStyle.BackColor = HighlightColor;
                }
                else
                {
                    AddNewRow(item, isInitialUpdate);
                }

                UpdateItemsCount();

                // Start on a running timer keeps it running, so repeated identifying updates do
                // not reset the animation.
                if (item.Info == "Identifying...")
                    _identificationTimer.Start();
            }
        }

        /// <summary>
        /// Exact text match on the IP cell, which holds item.IPAddress as stored, spaces included;
        /// callers pass the same property, so both sides have the same format.
        /// </summary>
        private DataGridViewRow FindRowByIpAddress(string ipAddress)
        {
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                if (row.Cells[0].Value?.ToString() == ipAddress)
                    return row;
            }
            return null;
        }

        /// <summary>
        /// Info is overwritten only with non-empty text, so an update without Info keeps the last
        /// shown text. The Info cell tooltip is rebuilt from last-seen time, identification source,
        /// Info, web port and answer type.
        /// </summary>
        private void UpdateRowData(DataGridViewRow row, DataItem item, bool isInitialUpdate)
        {
            row.Cells[1].Value = item.MACAddress;
            if (!string.IsNullOrEmpty(item.Info))
                row.Cells[2].Value = item.Info;

            string toolTip = $"Last seen: {item.LastSeen.ToLocalTime():HH:mm:ss}";
            if (!string.IsNullOrEmpty(item.IdentifiedBy))
                toolTip += "\nIdentified by: " + item.IdentifiedBy;
            if (!string.IsNullOrEmpty(item.Info))
                toolTip += "\nInfo: " + item.Info;
            // The port line is added only for a non-default web port.
            if (item.WebPort != 80)
                toolTip += $"\nWeb port: {item.WebPort}";

            // One line says which of two device families answered, or that the answer was unknown;
            // for the second family the model from the discovery reply is preferred over the other
            // model property.
            if (item.IsLordelinDevice)
            {
                toolTip += "\nAnswered as Lordelin";
            }
            else if (item.IsLantronixDevice)
            {
                string model = !string.IsNullOrEmpty(item.LantronixDiscoveryModel) ? item.LantronixDiscoveryModel : item.LantronixModel;
                if (!string.IsNullOrEmpty(model))
                    toolTip += "\nAnswered as Lantronix (" + model + ")";
                else
                    toolTip += "\nAnswered as Lantronix";
            }
            else
            {
                toolTip += "\nUnknown answer";
            }
            row.Cells[2].ToolTipText = toolTip;

            // Keeps the details panel in step with the selected row when its data changes.
            if (row.Selected)
                UpdateDetails();
        }

        /// <summary>
        /// Builds a row with IP, MAC and Info, a tooltip like UpdateRowData's but without the Info
        /// and port lines, and the item in Tag. After adding, it re-sorts, applies the pending
        /// highlight or the new-row highlight, and refreshes the details panel on the first update.
        /// </summary>
        private void AddNewRow(DataItem item, bool isInitialUpdate)
        {
            var row = new DataGridViewRow();
            row.CreateCells(dataGridView1);
            row.Cells[0].Value = item.IPAddress;
            // One fixed address is drawn in red text.
            if (item.IPAddress.Replace(" ", "") == "192.168.1.254")
                row.Cells[0].Style.ForeColor = Color.FromArgb(240, 20, 20);
            row.Cells[1].Value = item.MACAddress;
            row.Cells[2].Value = item.Info;

            string toolTip = $"Last seen: {item.LastSeen.ToLocalTime():HH:mm:ss}";
            if (!string.IsNullOrEmpty(item.IdentifiedBy))
                toolTip += "\nIdentified by: " + item.IdentifiedBy;

            if (item.IsLordelinDevice)
            {
                toolTip += "\nAnswered as Lordelin";
            }
            else if (item.IsLantronixDevice)
            {
                string model = !string.IsNullOrEmpty(item.LantronixDiscoveryModel) ? item.LantronixDiscoveryModel : item.LantronixModel;
                if (!string.IsNullOrEmpty(model))
                    toolTip += "\nAnswered as Lantronix (" + model + ")";
                else
                    toolTip += "\nAnswered as Lantronix";
            }
            else
            {
                toolTip += "\nUnknown answer";
            }
            row.Cells[2].ToolTipText = toolTip;
            row.Tag = item;

            dataGridView1.Rows.Add(row);
            // The grid is re-sorted after each addition, so the new row may move; the code below
            // reads row.Index only after this.
            ApplyCurrentSort();

            // Select and highlight the device that was waited for (e.g. after a firmware update)
            bool pendingHighlighted = false;
            // The pending IP is compared with the space-free item IP and cleared after the first
            // match, so only one row is highlighted and selected.
            if (_pendingHighlightIp != null)
            {
                string itemIp = item.IPAddress.Replace(" ", "");
                string pendingIp = _pendingHighlightIp.ToString();
                if (itemIp == pendingIp)
                {
                    pendingHighlighted = true;
                    row.DefaultCellStyle.BackColor = PendingHighlightColor;
                    dataGridView1.ClearSelection();
                    row.Selected = true;
                    if (row.Cells.Count > 0)
                        dataGridView1.CurrentCell = row.Cells[0];
                    try
                    {
                        // Setting the scroll position can throw, for example when the grid has no
                        // room to display rows; the failure is ignored.
                        dataGridView1.FirstDisplayedScrollingRowIndex = row.Index;
                    }
                    catch { }
                    _pendingHighlightIp = null;
                    UpdateDetails();
                }
            }

            // Highlight devices that appeared since the last manual search
            if (!pendingHighlighted && _currentSearchIsRepeated && _hasBaseline)
                row.DefaultCellStyle.BackColor = HighlightColor;

            // Only while isFirstUpdate is set; UpdateDetails then shows the first row or the
            // selection and clears the flag.
            if (isFirstUpdate)
                UpdateDetails();
        }

        private void UpdateItemsCount()
        {
            // Shows nothing instead of "0 items" when the grid is empty.
            lblItemsCount.Text = dataGridView1.Rows.Count > 0 ? $"{dataGridView1.Rows.Count} items" : "";
        }

        /// <summary>
        /// Passes the MAC, IP and mask to the discovery service; without a service it returns a
        /// failure and a message instead.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool success, string message)> SendUDPSetBroadcast(
            UdpClient udpClient, PhysicalAddress mac, IPAddress ip, IPAddress mask)
        {
            if (_discoveryService == null)
                return (false, "Discovery service not initialized.");

            return await _discoveryService.SendSetIpBroadcastAsync(mac, ip, mask);
        }

        /// <summary>
        /// Asks the discovery service to set the IP and maps its result: the message gets a note
        /// when the ARP trick was used, and the third value is the service's looksLikeReboot flag.
        /// </summary>
        public async Task<(bool success, string message, bool sentButNotVerifiable)> SendLantronixSetIP(
            UdpClient udpClient, PhysicalAddress mac, IPAddress ip, IPAddress mask,
            IPAddress gateway = null, IPAddress currentIp = null)
        {
            if (_discoveryService == null)
                return (false, "Discovery service not initialized.", false);

            var result = await _discoveryService.SendLantronixSetIpAsync(mac, ip, mask, gateway, currentIp, true, true);
            bool success = result.success;
            string msg = result.message;
            bool usedTrick = result.usedTrick;
            bool looksLikeReboot = result.looksLikeReboot;
            if (success && usedTrick) msg += " (ARP trick was used)";
            return (success, msg, looksLikeReboot);
        }

        /// <summary>
        /// Kept as a static entry point on the form so other forms can compute the checksum.
        /// </summary>
        public static byte CalculateChecksum(byte[] data, bool skipByte = false, int skipByteIndex = -1)
        {
            // Delegate to DeviceDiscoveryService
            return DeviceDiscoveryService.CalculateChecksum(data, skipByte, skipByteIndex);
        }

        private void dataGridView1_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
        }

        private void dataGridView1_SelectionChanged(object sender, EventArgs e)
        {
            // Update details when selection changes (mouse or keyboard)
            UpdateDetails();
        }

        /// <summary>
        /// A right click on a row selects that row and makes it current before the context menu
        /// opens, so the menu handlers, which read SelectedRows, act on the clicked row. Clicks
        /// outside rows leave the selection unchanged.
        /// </summary>
        private void DataGridView1_MouseDown(object sender, MouseEventArgs e)
        {
            // Handle right-click to select row before showing context menu
            if (e.Button == MouseButtons.Right)
            {
                var hitTest = dataGridView1.HitTest(e.X, e.Y);
                if (hitTest.RowIndex >= 0)
                {
                    // Clear previous selection and select the right-clicked row
                    dataGridView1.ClearSelection();
                    dataGridView1.Rows[hitTest.RowIndex].Selected = true;
                    dataGridView1.CurrentCell = dataGridView1.Rows[hitTest.RowIndex].Cells[0];
                }
            }
        }

        /// <summary>
        /// Shows the selected row, or the first row when nothing is selected, and hides the panel
        /// when there is no row or no item. The button Tags receive the strings their click
        /// handlers copy or open.
        /// </summary>
        private void UpdateDetails()
        {
            // Determine which row to show: prefer explicit selection, otherwise the first row
            int rowIndex = -1;
            if (dataGridView1.SelectedRows.Count > 0)
            {
                rowIndex = dataGridView1.SelectedRows[0].Index;
            }
            else if (dataGridView1.Rows.Count > 0)
            {
                // Always show first row when there is no explicit selection
                rowIndex = 0;
            }

            if (rowIndex >= 0 && rowIndex < dataGridView1.Rows.Count)
            {
                // After showing a row (including the first one) set the flag so we stop auto-selecting only on initial
                isFirstUpdate = false;
                DataItem item = dataGridView1.Rows[rowIndex].Tag as DataItem;
                if (item != null)
                {
                    // Display IP and MAC
                    string ipNoSpaces = item.IPAddress.Replace(" ", "");
                    lblIp.Text = ipNoSpaces; // Remove any accidental spaces
                    imgEditIp.Visible = true; // Show edit icon when IP exists

                    lblMac.Text = item.MACAddress;

                    // Store values in Tag for button click handlers
                    cmdIpCopy.Tag = ipNoSpaces; // Store IP without spaces
                    cmdMacCopy.Tag = item.MACAddress;
                    // Colon form for the second copy button: AA-BB-CC-DD-EE-FF becomes
                    // AA:BB:CC:DD:EE:FF.
                    cmdMacDotsCopy.Tag = item.MACAddress.Replace("-", ":");
                    cmdWeb.Tag = item.WebPort == 80 ? ipNoSpaces : $"{ipNoSpaces}:{item.WebPort}";
                    cmdTelnet.Tag = ipNoSpaces;
                    cmdFwUpdate.Enabled = IsFirmwareUploaderAvailable();

                    // Hide placeholder and show details
                    lblSelectItem.Visible = false;
                    pnlIp.Visible = true;
                    pnlMac.Visible = true;
                }
                else
                {
                    HideDetails();
                }
            }
            else
            {
                // No row selected - show placeholder
                HideDetails();
            }
        }

        /// <summary>
        /// Hides both detail panels, shows the placeholder and resets the labels; the grid
        /// selection is left as it is.
        /// </summary>
        private void HideDetails()
        {
            // This method only shows placeholder text (doesn't clear selection)
            lblSelectItem.Visible = true;
            pnlIp.Visible = false;
            pnlMac.Visible = false;
            // Reset values
            lblIp.Text = "0.0.0.0";
            imgEditIp.Visible = false; // Hide edit icon when no IP
            lblMac.Text = "00:00:00:00:00:00";
        }

        /// <summary>
        /// Reads the selected row's item, not the button Tag, so the known web port goes into the
        /// port probing.
        /// </summary>
        private async void cmdWeb_Click(object sender, EventArgs e)
        {
            // Get IP address and open web interface
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DataItem item = dataGridView1.SelectedRows[0].Tag as DataItem;
                if (item != null)
                {
                    string ipNoSpaces = item.IPAddress.Replace(" ", "");
                    await OpenWebInterfaceAsync(ipNoSpaces, item.WebPort);
                }
            }
        }

        /// <summary>
        /// Counts a port as a web server if a HEAD request, or failing that a GET request, returns
        /// a valid HTTP status line.
        /// </summary>
        private async Task<bool> IsHttpServerAsync(string host, int port)
        {
            bool result = await TryHttpRequestAsync(host, port, "HEAD");
            if (!result)
                result = await TryHttpRequestAsync(host, port, "GET");
            return result;
        }

        /// <summary>
        /// Sends a raw HTTP/1.0 request over TcpClient. Connect, write and read each wait with a
        /// timeout and pass client.Close for the timeout case. Only the first read, up to 512
        /// bytes, is used, and any numeric status counts: "HTTP/1.1 401 Unauthorized" gives true.
        /// </summary>
        private async Task<bool> TryHttpRequestAsync(string host, int port, string method)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(host, port);
                    if (!await NetworkTask.WaitWithTimeoutAsync(
                        connectTask, TCP_CONNECT_TIMEOUT,
                        () => client.Close(), $"HTTP connect {host}:{port}"))
                        return false;
                    // Awaiting after the wait makes a failed connect throw into the catch below.
                    await connectTask;

                    using (var stream = client.GetStream())
                    {
                        var request = Encoding.ASCII.GetBytes(
                            $"{method} / HTTP/1.0\r\nHost: {host}\r\nConnection: close\r\n\r\n");
                        var writeTask = stream.WriteAsync(request, 0, request.Length);
                        if (!await NetworkTask.WaitWithTimeoutAsync(
                            writeTask, HTTP_REQUEST_TIMEOUT,
                            () => client.Close(), $"HTTP write {host}:{port}"))
                            return false;
                        await writeTask;

                        var responseBuffer = new byte[512];
                        var readTask = stream.ReadAsync(responseBuffer, 0, responseBuffer.Length);
                        if (!await NetworkTask.WaitWithTimeoutAsync(
                            readTask, HTTP_REQUEST_TIMEOUT,
                            () => client.Close(), $"HTTP read {host}:{port}"))
                            return false;
                        int read = await readTask;

                        var response = Encoding.ASCII.GetString(responseBuffer, 0, read);
                        // Only the first line of the reply is parsed; the status needs at least
                        // two space-separated parts.
                        var statusLine = response.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).FirstOrDefault();
                        var parts = statusLine?.Split(' ');
                        return parts != null && parts.Length >= 2 && parts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) && int.TryParse(parts[1], out _);
                    }
                }
            }
            catch
            {
                // Refused connections, resets and any other error simply mean no server on this
                // port.
                return false;
            }
        }

        /// <summary>
        /// Uses the IP stored in the button Tag by UpdateDetails.
        /// </summary>
        private async void cmdTelnet_Click(object sender, EventArgs e)
        {
            if (sender is Button button && button.Tag is string ipAddress)
                await OpenTelnetAsync(ipAddress);
        }

        /// <summary>
        /// Starts the system telnet client for the device on TelnetFactoryResetService.TelnetPort
        /// and keeps a TelnetSession reservation for that host until the client exits, checking
        /// every 250 ms. A failure to start, such as a missing telnet.exe, is logged and shown in a
        /// message box.
        /// </summary>
        private async Task OpenTelnetAsync(string host)
        {
            try
            {
                using (await TelnetSession.ReserveExternalClientAsync(host, CancellationToken.None))
                {
                    using (var process = Process.Start(new ProcessStartInfo("telnet.exe", host + " " + TelnetFactoryResetService.TelnetPort) { UseShellExecute = true }))
                    {
                        if (process == null)
                            throw new InvalidOperationException("The Telnet client process could not be tracked.");
                        DeviceLogger.Info("Telnet.External", $"Started client: device IP={host}; process ID={process.Id}");

                        // Keep the reservation until the external client exits.
                        while (!process.HasExited)
                            await Task.Delay(250);
                        DeviceLogger.Info("Telnet.External", $"Client exited: device IP={host}; exit code={process.ExitCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                DeviceLogger.Warning("Telnet.External", "Device IP=" + host + "; client failed.", ex);
                MessageBox.Show(this, "The Telnet client could not be started.\r\n\r\n" + ex.Message,
                    "Telnet Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the space-free IP that UpdateDetails stored in the button Tag.
        /// </summary>
        private void cmdIpCopy_Click(object sender, EventArgs e)
        {
            // Copy IP address to clipboard
            Button btn = sender as Button;
            if (btn != null)
            {
                Clipboard.SetText(btn.Tag.ToString());
            }
        }

        /// <summary>
        /// Copies the MAC as stored, with dashes, from the button Tag.
        /// </summary>
        private void cmdMacCopy_Click(object sender, EventArgs e)
        {
            // Copy MAC address to clipboard (with dashes)
            Button btn = sender as Button;
            if (btn != null)
            {
                Clipboard.SetText(btn.Tag.ToString());
            }
        }

        /// <summary>
        /// Copies the colon form prepared by UpdateDetails.
        /// </summary>
        private void cmdMacDotsCopy_Click(object sender, EventArgs e)
        {
            // Copy MAC address to clipboard (with colons)
            Button btn = sender as Button;
            if (btn != null)
            {
                Clipboard.SetText(btn.Tag.ToString());
            }
        }
        
        /// <summary>
        /// KeyPreview routes keys here before the focused control. F5 runs a manual search, F10
        /// opens the settings file in an editor and shows an error message box if it does not
        /// exist, and F1 shows the interface details dialog.
        /// </summary>
        private async void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            // Handle F5 key to search devices
            if (e.KeyCode == Keys.F5)
            {
                await SearchDevicesAsync(false); // Use F5 search (not repeated)
            }
            // Handle F10 key to open the settings file in editor
            else if (e.KeyCode == Keys.F10)
            {
                if (_settingsManager != null && !_settingsManager.OpenInEditor())
                {
                    MessageBox.Show("Soubor s nastavením neexistuje.", "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // Handle F1 key for interface information
            else if (e.KeyCode == Keys.F1)
            {
                // Marked handled so F1 does not also trigger the form's help handling.
                e.Handled = true; // Prevent default help behavior
                if (selectedInterface != null)
                {
                    using (var infoForm = new InterfaceDetailsForm(selectedInterface))
                    {
                        infoForm.StartPosition = FormStartPosition.CenterParent;
                        infoForm.ShowDialog(this);
                    }
                }
                else
                {
                    MessageBox.Show("No network interface is currently selected.",
                        "Interface Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Same manual search as F5; SearchDevicesAsync queues it if a search is already running.
        /// </summary>
        private async void RefreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Trigger F5 search logic
            await SearchDevicesAsync(false); // Use F5 search (not repeated)
        }
               
        /// <summary>
        /// 10 seconds in milliseconds; the choice is saved immediately.
        /// </summary>
        private void toolStripMenuItemRefresh10sec_Click(object sender, EventArgs e)
        {
            SetRefreshInterval(10000, false);
        }
        
        /// <summary>
        /// One minute in milliseconds.
        /// </summary>
        private void toolStripMenuItemRefresh1min_Click(object sender, EventArgs e)
        {
            SetRefreshInterval(60000, false);
        }
        
        /// <summary>
        /// -1 stands for no automatic refresh.
        /// </summary>
        private void toolStripMenuItemRefreshNone_Click(object sender, EventArgs e)
        {
            SetRefreshInterval(-1, false);
        }
        
        /// <summary>
        /// Stores the interval, optionally saves it, updates the three checkmarks and (re)starts
        /// the thread-pool timer with due time 0, so every change also runs a search at once. With
        /// -1 as period the timer fires once and does not repeat.
        /// </summary>
        private void SetRefreshInterval(int interval, bool noSave = true)
        {
            refreshInterval = interval;

            if (!noSave && _settingsManager != null)
            {
                _settingsManager.UpdateRefreshInterval(interval);
                _settingsManager.Save();
            }

            toolStripMenuItemRefresh10sec.Checked = (interval == 10000);
            toolStripMenuItemRefresh1min.Checked = (interval == 60000);
            toolStripMenuItemRefreshNone.Checked = (interval == -1);

            // Restart timer with new interval
            if (refreshTimer != null)
            {
                refreshTimer.Change(0, interval);
            }
            else
            {
                refreshTimer = new System.Threading.Timer(async _ =>
                {
                    await SearchDevicesAsync(true);
                }, null, 0, interval);
            }
        }

        /// <summary>
        /// Opens the site link through the shell, so the default browser handles it.
        /// </summary>
        private void linkLordelin_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.lordelin.com#utm_source=software&utm_medium=link&utm_campaign=DeviceFinder",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Draws a 1 px gray border on all four sides of the grid's client area on every paint.
        /// </summary>
        private void dataGridView1_Paint(object sender, PaintEventArgs e)
        {
            // Draw custom borders around the DataGridView
            Color borderColor = Color.FromArgb(180, 180, 180);
            int borderWidth = 1;

            // Draw all borders
            ControlPaint.DrawBorder(e.Graphics, dataGridView1.ClientRectangle, borderColor, borderWidth, ButtonBorderStyle.Solid,
                borderColor, borderWidth, ButtonBorderStyle.Solid,
                borderColor, borderWidth, ButtonBorderStyle.Solid,
                borderColor, borderWidth, ButtonBorderStyle.Solid);
        }

        /// <summary>
        /// Shows the details dialog for the selected adapter, or a message when none is selected.
        /// </summary>
        private void NetworkInterfaceMenuInfoItem_Click(object sender, EventArgs e)
        {
            // Show selected network interface information
            if (selectedInterface == null)
            {
                MessageBox.Show("No network interface is currently selected.",
                    "Interface Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var infoForm = new InterfaceDetailsForm(selectedInterface))
            {
                infoForm.StartPosition = FormStartPosition.CenterParent;
                infoForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Fills the Interface submenu with adapters that are up, not loopback, have an IPv4
        /// address and allow binding the discovery UDP port. The saved adapter, if listed, is
        /// preselected; otherwise the first ranked entry, or the only one. The final PerformClick
        /// runs the item's click handler, which selects the adapter and starts discovery.
        /// </summary>
        public void ListNetworkInterfaces()
        {
            // Remove entries if "Interface" menu contains them
            interfaceToolStripMenuItem.DropDownItems.Clear();

            // Get network interfaces, filtered by type (hide loopback) and operational status (hide down/disconnected)
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                             ni.OperationalStatus == OperationalStatus.Up);
            // Rank usable Ethernet connections first. Adapters with a host-only
            // 255.255.255.255 mask are valid ARP targets but poor defaults,
            // especially when Windows ranks a Hyper-V/vEthernet virtual switch
            // ahead of a physical controller.
            networkInterfaces = networkInterfaces
                .OrderBy(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .ThenBy(ni => HasHostRouteMask(ni) ? 1 : 0)
                .ThenBy(ni => HasIpv4DefaultGateway(ni) ? 0 : 1)
                .ThenBy(ni => ni.Name, StringComparer.CurrentCultureIgnoreCase);
            // Materialised once so the ranking is evaluated once and the menu and the saved-Id
            // lookup see the same order.
            var orderedNetworkInterfaces = networkInterfaces.ToArray();

            // First menu item will be default selected
            ToolStripMenuItem firstMenuItem = null;

            // Add network interfaces to menu
            foreach (var ni in orderedNetworkInterfaces)
            {
                // Check if the interface has an IPv4 address
                var ipAddress = ni.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;

                if (ipAddress != null)
                {
                    // Test if we can listen on this interface
                    try
                    {
                        // Binding is only a test; the socket is closed at once, and an adapter
                        // that cannot bind is skipped.
                        using (var testClient = new UdpClient(new IPEndPoint(ipAddress, DeviceDiscoveryService.UDP_PORT)))
                        {
                            // If successful, add to menu
                        }
                    }
                    catch (SocketException)
                    {
                        // Can't use this interface, skip it
                        continue;
                    }

                    // Check if Windows marks this interface as Public. A Public category disables the default
                    // Windows Firewall profiles the app relies on, which silently breaks device discovery on
                    // this subnet (ping, broadcast search and HTTP/Telnet identification).
                    NetworkCategory networkCategory = NetworkCategoryHelper.GetCategory(ni);

                    // Menu text is the adapter name and IPv4 address, plus a warning mark when
                    // Windows classifies the network as Public.
                    string menuText = $"{ni.Name} ({ipAddress})";
                    if (networkCategory == NetworkCategory.Public)
                        menuText += " ⚠ Public network";

                    var menuItem = new ToolStripMenuItem
                    {
                        Text = menuText,
                        Tag = ni
                    };

                    if (networkCategory == NetworkCategory.Public)
                        menuItem.ToolTipText = "Windows sees this network as 'Public'. The firewall may block device discovery and identification (ping/HTTP/Telnet) even though the device is reachable. See 'Selected interface details' for more information.";

                    // Selecting an adapter checks only its own item, saves its Id, updates the
                    // title, rebuilds the discovery service (which starts a manual search) and
                    // hides the details panel.
                    menuItem.Click += (s, e) =>
                    {
                        selectedInterface = ni;

                        // Update checkmarks on all interface menu items
                        foreach (var item in interfaceToolStripMenuItem.DropDownItems)
                        {
                            if (item is ToolStripMenuItem interfaceItem && interfaceItem.Tag is NetworkInterface)
                            {
                                interfaceItem.Checked = (interfaceItem == menuItem);
                            }
                        }

                        if (_settingsManager != null)
                        {
                            _settingsManager.UpdateNetworkInterface(selectedInterface.Id);
                        }
                        // Update window title with interface name if multiple interfaces
                        int interfaceCount = interfaceToolStripMenuItem.DropDownItems.OfType<ToolStripMenuItem>().Count(item => item.Tag is NetworkInterface);

                        // Console output only; nothing else reads it.
                        System.Console.WriteLine($"Selected Interface: {selectedInterface.Name} ({selectedInterface.Description})");
                        UpdateWindowTitle(interfaceCount);

                        // Restart UDP client with new interface
                        InitializeDiscoveryService();
                        // The old selection may belong to the previous adapter's list, so the
                        // panel is hidden until a row is selected again.
                        HideDetails();
                    };
                    interfaceToolStripMenuItem.DropDownItems.Add(menuItem);

                    // Store first interface as default (if no saved setting)
                    if (firstMenuItem == null && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        firstMenuItem = menuItem;
                    }
                }
            }

            // If only one interface is available, use it
            if (interfaceToolStripMenuItem.DropDownItems.Count == 1)
            {
                // With exactly one listed adapter that one is clicked, regardless of saved
                // settings.
                firstMenuItem = (ToolStripMenuItem)interfaceToolStripMenuItem.DropDownItems[0];
            }

            // Try to restore saved network interface selection
            var savedInterfaceId = _settingsManager?.Settings?.SelectedNetworkInterfaceId;
            if (!string.IsNullOrEmpty(savedInterfaceId))
            {
                // The saved Id is searched among all ranked adapters, including ones that got no
                // menu item. In that case no item is checked here and the PerformClick below
                // selects firstMenuItem's adapter instead.
                var savedInterface = orderedNetworkInterfaces.FirstOrDefault(n => n.Id == savedInterfaceId);
                if (savedInterface != null)
                {
                    selectedInterface = savedInterface;
                    // Update checkmarks to match saved interface
                    foreach (ToolStripItem item in interfaceToolStripMenuItem.DropDownItems)
                    {
                        if (item is ToolStripMenuItem menuItem && menuItem.Tag is NetworkInterface ni)
                        {
                            menuItem.Checked = (ni.Id == savedInterface.Id);
                            if (menuItem.Checked)
                            {
                                firstMenuItem = menuItem;
                            }
                        }
                    }
                }
                else
                {
                    // Saved interface not found, will use first available
                    SelectDefaultNetworkInterface();
                }
            }

            // Add "Info" submenu for selected interface information
            var infoMenuItem = new ToolStripMenuItem
            {
                Text = "Selected interface details",
                Tag = "info"
            };
            // The details entry follows a separator and is added only when at least one adapter is
            // listed.
            infoMenuItem.Click += NetworkInterfaceMenuInfoItem_Click;
            // Add separator before Info item
            if (interfaceToolStripMenuItem.DropDownItems.Count > 0)
            {
                interfaceToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
                interfaceToolStripMenuItem.DropDownItems.Add(infoMenuItem);
            }


            // Trigger default (first) menu item
            firstMenuItem?.PerformClick();
        }

        private static bool HasHostRouteMask(NetworkInterface networkInterface)
        {
            var address = networkInterface.GetIPProperties().UnicastAddresses
                .FirstOrDefault(candidate => candidate.Address.AddressFamily == AddressFamily.InterNetwork);
            return address?.IPv4Mask != null &&
                address.IPv4Mask.GetAddressBytes().All(value => value == 255);
        }

        private static bool HasIpv4DefaultGateway(NetworkInterface networkInterface)
        {
            return networkInterface.GetIPProperties().GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                !IPAddress.Any.Equals(gateway.Address));
        }

        /// <summary>
        /// Adds the adapter name only when more than one adapter is listed, and a Public network
        /// note whenever the selected adapter is classified Public, for example "&lt;title&gt; -
        /// Ethernet (Public network)".
        /// </summary>
        private void UpdateWindowTitle(int interfaceCount)
        {
            string titleText = _applicationTitle;

            // Add interface name if there are more than one interface
            if (interfaceCount > 1 && selectedInterface != null)
            {
                titleText += $" - {selectedInterface.Name}";
            }

            // Even if the user deliberately selects a Public-network
            // interface from the menu, surface the firewall implications in the title bar.
            if (selectedInterface != null)
            {
                NetworkCategory currentCategory = NetworkCategoryHelper.GetCategory(selectedInterface);
                if (currentCategory == NetworkCategory.Public)
                    titleText += " (Public network)";
            }

            this.Text = titleText;
        }

        /// <summary>
        /// Picks the first adapter that is up and not loopback in system order, without ranking or
        /// bind test, and checks its menu item if it has one.
        /// </summary>
        private void SelectDefaultNetworkInterface()
        {
            // Get first network interface
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                             ni.OperationalStatus == OperationalStatus.Up)
                .ToList();

            if (!networkInterfaces.Any()) return;

            selectedInterface = networkInterfaces.First();

            // Check the first menu item
            foreach (ToolStripItem item in interfaceToolStripMenuItem.DropDownItems)
            {
                if (item is ToolStripMenuItem menuItem && menuItem.Tag is NetworkInterface ni)
                {
                    menuItem.Checked = (ni.Id == selectedInterface.Id);
                }
            }
        }       

        /// <summary>
        /// First IPv4 address of the selected adapter, read fresh on every call; null when no
        /// adapter is selected or it has no IPv4 address.
        /// </summary>
        public IPAddress GetSelectedNetworkInterfaceIP()
        {
            if (selectedInterface == null)
            {
                System.Console.WriteLine("No network interface selected.");
                return null;
            }

            // Get first IPv4 address from the selected interface
            return selectedInterface.GetIPProperties().UnicastAddresses
                .FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
        }

        public IPAddress GetSelectedNetworkInterfaceGateway()
        {
            try
            {
                if (selectedInterface == null)
                    return null;

                var ipProps = selectedInterface.GetIPProperties();
                if (ipProps == null || ipProps.GatewayAddresses == null)
                    return null;

                return ipProps.GatewayAddresses
                    .Select(g => g?.Address)
                    .FirstOrDefault(a => a != null && a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(a));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mask of the first IPv4 address as an IPAddress; null when unavailable or on error.
        /// </summary>
        public IPAddress GetSelectedNetworkInterfaceIPv4Mask()
        {
            try
            {
                if (selectedInterface == null)
                    return null;

                var ipProps = selectedInterface.GetIPProperties();
                var ipv4 = ipProps?.UnicastAddresses?.FirstOrDefault(addr => addr?.Address?.AddressFamily == AddressFamily.InterNetwork);
                return ipv4?.IPv4Mask;
            }
            catch
            {
                return null;
            }
        }

      
        /// <summary>
        /// Enter opens the web interface of the current row; SuppressKeyPress stops the grid from
        /// also moving to the next row.
        /// </summary>
        private async void DataGridView1_KeyDown(object sender, KeyEventArgs e)
        {
            // Handle Enter key to open web interface
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (dataGridView1.CurrentRow != null)
                {
                    DataItem item = dataGridView1.CurrentRow.Tag as DataItem;
                    if (item != null)
                    {
                        string ipNoSpaces = item.IPAddress.Replace(" ", "");
                        await OpenWebInterfaceAsync(ipNoSpaces, item.WebPort);
                    }
                }
            }
        }

        /// <summary>
        /// Mask of the first IPv4 address as text for the assign-IP form; empty when no adapter is
        /// selected or it has no IPv4 address.
        /// </summary>
        private string GetSelectedNetworkInterfaceMask()
        {
            if (selectedInterface == null) return string.Empty;
            foreach (var addr in selectedInterface.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return addr.IPv4Mask.ToString();
                }
            }
            return string.Empty;
        }

        private void OpenAssignIpForm(bool fillFields = true)
        {
            string mac = string.Empty;
            string ip = string.Empty;
            string mask = GetSelectedNetworkInterfaceMask();

            // Only fill fields if explicitly requested (double-click on grid)
            if (fillFields && dataGridView1.CurrentRow != null)
            {
                DataItem item = dataGridView1.CurrentRow.Tag as DataItem;
                if (item != null)
                {
                    mac = item.MACAddress;
                    ip = item.IPAddress;
                }
            }
            else
            {
                // Generate IP address: first 3 octets from the selected local IP address, 4th octet = ""            
                IPAddress localIp = GetSelectedNetworkInterfaceIP();
                if (localIp != null)
                {
                    var ipParts = localIp.ToString().Split('.');
                    if (ipParts.Length == 4)
                    {
                        ip = $"{ipParts[0]}.{ipParts[1]}.{ipParts[2]}.";
                    }
                }
            }

            // Create or reuse the assign IP form
            if (assignIpForm == null || assignIpForm.IsDisposed)
            {
                assignIpForm = new AssignIpForm(this);
            }

            // Update form values (only applies gateway if found in current grid, not from previous use)
            DataItem currentDevice = null;
            if (fillFields && dataGridView1.CurrentRow != null)
            {
                currentDevice = dataGridView1.CurrentRow.Tag as DataItem;
            }
            // A device is passed only in fill mode, so the form does not keep gateway data from an
            // earlier use.
            assignIpForm.SetDefaultValues(mac, ip, mask, currentDevice);

            // Show the form
            assignIpForm.StartPosition = FormStartPosition.CenterParent;
            assignIpForm.Owner = this;
            // Shown modally with this form as Owner; while it is visible ArpOfferAllowed is false
            // and no ARP offer appears.
            assignIpForm.ShowDialog();
        }

        /// <summary>
        /// Opens the form for a new device with generated defaults, ignoring the selected row.
        /// </summary>
        private void addToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Click is always "New device" – ignore selected row, generate all default values
            OpenAssignIpForm(false);
        }

        /// <summary>
        /// Opens the form filled from the current row.
        /// </summary>
        private void lblIp_Click(object sender, EventArgs e)
        {
            // Click on IP opens assign IP form with fields filled
            OpenAssignIpForm(true);
        }

        private void lblIp_MouseEnter(object sender, EventArgs e)
        {
            // Add underline font style
            lblIp.Font = new Font(lblIp.Font, FontStyle.Bold | FontStyle.Underline);
        }

        private void lblIp_MouseLeave(object sender, EventArgs e)
        {
            // Remove underline font style
            lblIp.Font = new Font(lblIp.Font, FontStyle.Bold);
        }

        private void imgEditIp_Click(object sender, EventArgs e)
        {
            // Same action as lblIp_Click
            OpenAssignIpForm(true);
        }

        /// <summary>
        /// Double clicks on the header or row header (index -1) are ignored.
        /// </summary>
        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Only handle double-click on rows (not header)
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
                
            // Get the selected device and open assign IP form
            OpenAssignIpForm(true);
        }

        /// <summary>
        /// Removes the row of an item from the UI thread, found by the same exact IP text match as
        /// the update path.
        /// </summary>
        private void RemoveDeviceFromGrid(DataItem item)
        {
            if (dataGridView1.InvokeRequired)
            {
                dataGridView1.Invoke(new Action(() => { RemoveDeviceFromGrid(item); }));
                return;
            }

            lock (_gridLock)
            {
                var row = FindRowByIpAddress(item.IPAddress);
                if (row != null)
                {
                    dataGridView1.Rows.Remove(row);
                }
            }
        }
       
        /// <summary>
        /// Selects only the row whose space-free IP equals the given address, scrolls it into view
        /// and refreshes the details panel; nothing changes when no row matches.
        /// </summary>
        public void SelectRowByIpAddress(IPAddress ipAddress)
        {
            if (ipAddress == null || dataGridView1 == null)
                return;

            string targetIp = ipAddress.ToString();
            DataGridViewRow selectedRow = null;

            // Find the row with matching IP address
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                string rowIp = row.Cells["colIp"].Value?.ToString();
                if (rowIp != null && rowIp.Replace(" ", "") == targetIp)
                {
                    selectedRow = row;
                    break;
                }
            }

            // Select the row if found and ensure it's visible
            if (selectedRow != null)
            {
                // Clear any existing selection
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    row.Selected = (row == selectedRow);
                }

                // Set current cell and ensure row is visible
                if (selectedRow.Cells.Count > 0)
                {
                    dataGridView1.CurrentCell = selectedRow.Cells[0];
                }

                // Make sure the row is visible
                try
                {
                    dataGridView1.FirstDisplayedScrollingRowIndex = selectedRow.Index;
                }
                catch
                {
                    // Ignore if scrolling fails
                }

                // Update the edit panel
                UpdateDetails();
            }
        }

        /// <summary>
        /// Uses the selected row's item so its known web port is tried first.
        /// </summary>
        private async void ContextMenuItemWeb_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DataItem item = dataGridView1.SelectedRows[0].Tag as DataItem;
                if (item != null)
                {
                    string ipNoSpaces = item.IPAddress.Replace(" ", "");
                    await OpenWebInterfaceAsync(ipNoSpaces, item.WebPort);
                }
            }
        }

        /// <summary>
        /// Starts the external telnet client for the selected row's device.
        /// </summary>
        private async void ContextMenuItemTelnet_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DataItem item = dataGridView1.SelectedRows[0].Tag as DataItem;
                if (item != null)
                {
                    string ipNoSpaces = item.IPAddress.Replace(" ", "");
                    await OpenTelnetAsync(ipNoSpaces);
                }
            }
        }

        /// <summary>
        /// The menu item is already disabled for unsupported devices, but the check is repeated
        /// here before asking for confirmation with No as the default button.
        /// </summary>
        private async void ContextMenuItemFactoryReset_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count == 0) return;
            var item = dataGridView1.SelectedRows[0].Tag as DataItem;
            if (item == null) return;
            if (!item.SupportsTelnetFactoryReset)
            {
                MessageBox.Show(this,
                    "Telnet factory reset is unavailable for WiFi devices or devices without a Lantronix MAC OUI.",
                    "Factory Reset Not Available", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string ipNoSpaces = item.IPAddress.Replace(" ", "");
            string macAddress = item.MACAddress;
            if (MessageBox.Show(this, $"This will restore factory defaults on {ipNoSpaces} and may change the IP address.\r\n\r\nContinue?",
                "Confirm Factory Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                await ResetDeviceToFactoryDefaultsAsync(ipNoSpaces, macAddress);
        }

        /// <summary>
        /// Only one reset at a time. The refresh timer is paused and the menu, grid and details
        /// panel are disabled; a snapshot is taken, the reset command is sent with a progress
        /// window, and the device is searched again by MAC. Every outcome is logged, and a final
        /// snapshot and the restored state come from finally.
        /// </summary>
        internal async Task ResetDeviceToFactoryDefaultsAsync(string host, string macAddress)
        {

            if (_factoryResetInProgress) return; // Prevent multiple simultaneous resets

            _factoryResetInProgress = true;
            // Stops automatic searches so they cannot clear the list during the reset; finally
            // restarts the timer.
            refreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            menuStrip1.Enabled = false;
            dataGridView1.Enabled = false;
            gbDetails.Enabled = false;

            // The same device and context text goes into both the before and the after snapshot.
            string diagnostics = ("Device IP: " + host + "\r\nDevice MAC: " + macAddress + "\r\n" +
                GetDiagnosticContext());
            try
            {
                await DiagnosticsService.CaptureNetworkSnapshotAsync(
                    "Before factory reset", diagnostics);
                string operation = "Factory-Reset";
                var context = new[]
                { new KeyValuePair<string, string>("Device IP", host),
                  new KeyValuePair<string, string>("Device MAC", macAddress),
                  new KeyValuePair<string, string>("Telnet port", TelnetFactoryResetService.TelnetPort.ToString()),
                  new KeyValuePair<string, string>("Selected local IP", GetSelectedNetworkInterfaceIP()?.ToString() ?? "Unknown"),
                  new KeyValuePair<string, string>("Selected gateway", GetSelectedNetworkInterfaceGateway()?.ToString() ?? "Unknown") };
                using (var operationLog = DeviceOperationLogger.Begin(operation, context))
                using (var cts = new CancellationTokenSource())
                using (var progressForm = new FactoryResetProgressForm(host))
                {
                    // The progress window's cancel button cancels the token used by the reset, the
                    // restart delay and the rediscovery loop.
                    progressForm.CancelRequested += delegate { cts.Cancel(); };
                    progressForm.CenterOn(this);
                    progressForm.Show(this);

                    try
                    {
                        progressForm.SetStatus("Connecting to device...");

                        var resetService = new TelnetFactoryResetService();
                        // Uses the selected local IP; an InvalidOperationException from here is
                        // reported as "not available" below.
                        await resetService.ResetToFactoryDefaultsAsync(host, cts.Token, GetSelectedNetworkInterfaceIP());

                        progressForm.SetStatus("Factory defaults are being restored. Waiting for the device to restart...");

                        // Wait for device to reboot (10 seconds)
                        await Task.Delay(10000, cts.Token);

                        // While _resetRediscovery is set, SearchDevicesCoreAsync searches even
                        // though a factory reset is in progress.
                        DataItem rediscovered;
                        _resetRediscovery = true;
                        try
                        {
                            rediscovered = await WaitForResetDeviceAsync(macAddress, progressForm, cts.Token);
                        }
                        finally
                        {
                            // Restore management state even if the operation
                            // was cancelled while discovery was still in progress.
                            _resetRediscovery = false;
                        }

                        // Not found within the 40 s window: the user is told the command was sent
                        // and is pointed to diagnostics.
                        if (rediscovered == null)
                        {
                            operationLog?.Write("Result", "Factory reset command sent, but device was not found within 40 seconds");
                            progressForm.Close();
                            MessageBox.Show(this, "The factory reset command was sent, but the device was not found again within 40 seconds. Export diagnostics before retrying.",
                                "Factory Reset", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // The device may come back at a different address, so the row is selected
                        // by the IP it was found at.
                        if (IPAddress.TryParse(rediscovered.IPAddress.Replace(" ", ""), out IPAddress foundIp))
                            SelectRowByIpAddress(foundIp);
                        progressForm.SetCompleted("Reset command sent. Device rediscovered at " + rediscovered.IPAddress.Replace(" ", "") + ".");
                        operationLog?.Write("Result", "Completed. Device found at " + rediscovered.IPAddress.Replace(" ", ""));
                    }
                    catch (OperationCanceledException)
                    {
                        operationLog?.Write("Result", "Cancelled by user");
                        progressForm.Close();
                    }
                    catch (InvalidOperationException ex)
                    {
                        operationLog?.WriteException("Factory reset is not available.", ex);
                        progressForm.Close();
                        DeviceLogger.Warning("FactoryReset", "Device IP=" + host + "; reset unavailable.", ex);
                        MessageBox.Show(this, ex.Message, "Factory Reset Not Available", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch (Exception ex)
                    {
                        operationLog?.WriteException("Factory reset failed.", ex);
                        progressForm.Close();
                        DeviceLogger.Error("FactoryReset", "Device IP=" + host + "; reset failed. Settings may have changed if a command was already sent.", ex);
                        MessageBox.Show(this, "The factory reset could not be completed. Device settings may have changed if a command was already sent.\r\n\r\n" +
                            ex.Message + "\r\n\r\nUse Settings > Export diagnostics before retrying.",
                            "Factory Reset Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            finally
            {
                // Runs for every outcome, including cancellation and errors.
                await DiagnosticsService.CaptureNetworkSnapshotAsync(
                    "After factory reset attempt", diagnostics);
                _factoryResetInProgress = false;
                _resetRediscovery = false;
                if (!IsDisposed && !Disposing)
                {
                    menuStrip1.Enabled = true;
                    dataGridView1.Enabled = true;
                    gbDetails.Enabled = true;
                    // Restarted with due time equal to the interval, so the next automatic search
                    // comes one period later; with -1 the timer stays stopped.
                    refreshTimer?.Change(refreshInterval, refreshInterval);
                }
            }
        }

        /// <summary>
        /// Runs manual searches until a stored item has the expected MAC or 40 s have passed. Each
        /// round takes about 5.8 s of search plus a 1 s pause, so about six rounds fit; the
        /// deadline is checked only before a round, so the last search may end after it.
        /// </summary>
        private async Task<DataItem> WaitForResetDeviceAsync(string macAddress, FactoryResetProgressForm progressForm, CancellationToken cancellationToken)
        {
            // Both sides are compared without separators and in upper case: "aa:bb:cc:dd:ee:ff"
            // and "AA-BB-CC-DD-EE-FF" both become "AABBCCDDEEFF".
            string expectedMac = macAddress.Replace("-", "").Replace(":", "").ToUpperInvariant();
            DateTime deadline = DateTime.UtcNow.AddSeconds(40);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progressForm.SetStatus("Searching for the device after restart...");
                await SearchDevicesAsync(false);

                var item = dataItems.Values.FirstOrDefault(candidate =>
                    candidate.MACAddress.Replace("-", "").Replace(":", "").ToUpperInvariant() == expectedMac);
                if (item != null) return item;

                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(1000, cancellationToken);
            }
            return null;
        }

        /// <summary>
        /// Copies the selected row's IP without spaces.
        /// </summary>
        private void ContextMenuItemCopyIp_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DataItem item = dataGridView1.SelectedRows[0].Tag as DataItem;
                if (item != null)
                {
                    string ipNoSpaces = item.IPAddress.Replace(" ", "");
                    Clipboard.SetText(ipNoSpaces);
                }
            }
        }

        /// <summary>
        /// Copies the stored MAC; an empty MAC is not copied.
        /// </summary>
        private void ContextMenuItemCopyMacDash_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DataItem item = dataGridView1.SelectedRows[0].Tag as DataItem;
                if (item != null && !string.IsNullOrEmpty(item.MACAddress))
                {
                    Clipboard.SetText(item.MACAddress);
                }
            }
        }

        /// <summary>
        /// Copies the MAC with colons instead of dashes.
        /// </summary>
        private void ContextMenuItemCopyMacColon_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                DataItem item = dataGridView1.SelectedRows[0].Tag as DataItem;
                if (item != null && !string.IsNullOrEmpty(item.MACAddress))
                {
                    Clipboard.SetText(item.MACAddress.Replace("-", ":"));
                }
            }
        }

        /// <summary>
        /// Same as clicking the IP label: the form opens filled from the current row.
        /// </summary>
        private void ContextMenuItemSetIp_Click(object sender, EventArgs e)
        {
            OpenAssignIpForm(true);
        }

        private void cmdFwUpdate_Click(object sender, EventArgs e)
        {
            OpenFirmwareUpdateForm();
        }

        private void ContextMenuItemFwUpdate_Click(object sender, EventArgs e)
        {
            OpenFirmwareUpdateForm();
        }

        /// <summary>
        /// The firmware actions depend on a fixed executable in a subfolder of the application
        /// directory; this check runs whenever the context menu opens or the details panel
        /// refreshes.
        /// </summary>
        private static bool IsFirmwareUploaderAvailable()
        {
            return System.IO.File.Exists(System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "LordeNia", "LordeNia.exe"));
        }

        /// <summary>
        /// Uses the selected row, or the current row when nothing is selected. After a successful
        /// upload the device's IP becomes the pending highlight and a manual search starts without
        /// being awaited, so the device's new row is selected and painted yellow when it answers.
        /// </summary>
        private void OpenFirmwareUpdateForm()
        {
            if (dataGridView1.SelectedRows.Count == 0 && dataGridView1.CurrentRow == null) return;
            var row = dataGridView1.SelectedRows.Count > 0 ? dataGridView1.SelectedRows[0] : dataGridView1.CurrentRow;
            if (!(row?.Tag is DataItem item)) return;

            string ipNoSpaces = item.IPAddress.Replace(" ", "");
            string mac = item.MACAddress ?? "";
            string info = item.Info ?? "";

            using (var fwForm = new FirmwareUpdateForm(this, ipNoSpaces, mac, info, item))
            {
                fwForm.ShowDialog(this);
                if (fwForm.UploadSucceeded)
                {
                    if (IPAddress.TryParse(ipNoSpaces, out IPAddress uploadedIp))
                        SetPendingHighlightIp(uploadedIp);

                    // Trigger a new search to refresh device list with new firmware info
                    _ = SearchDevicesAsync(false);
                }
            }
        }

        /// <summary>
        /// AddNewRow consumes it when a row with this address is added.
        /// </summary>
        public void SetPendingHighlightIp(IPAddress ip)
        {
            _pendingHighlightIp = ip;
        }

        private async Task OpenWebInterfaceAsync(string host, int? knownPort = null)
        {
            var portsToTry = new List<int>();
            if (knownPort.HasValue && knownPort.Value > 0)
                portsToTry.Add(knownPort.Value);
            foreach (var port in WEB_PORTS_TO_CHECK)
            {
                if (!portsToTry.Contains(port))
                    portsToTry.Add(port);
            }

            foreach (var port in portsToTry)
            {
                if (await IsHttpServerAsync(host, port))
                {
                    string url = $"http://{host}:{port}";
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    return;
                }
            }

            // Shown only after every port failed, which can take many seconds when the host does
            // not answer.
            MessageBox.Show($"No HTTP web server is available at {host} on the tested ports.", "Web Server Not Found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

    }
}
