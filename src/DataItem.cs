/*
 * Wraps one device that answered a UDP discovery broadcast: the constructor checks the packet,
 * reads the MAC and sender address, classifies the sender by checksum or MAC prefix and seeds
 * Info. InitializeAsync then runs GetDeviceDetailsAsync under a one-slot semaphore, which keeps
 * the packet text for checksum-valid devices and otherwise asks HTTP first (is.xml, is.cgi,
 * index.html, then a raw unitinfo.xml request) and Telnet on port 9999 second, falling back to a
 * MAC-prefix label. Each source has a priority (UDP 4, HTTP 3, Telnet 2, MAC OUI 1), and
 * IdentifiedBy, the Info setter and sticky flags use it so later, weaker results do not overwrite
 * stronger ones. Telnet can reveal a non-default web port, after which every HTTP probe uses that
 * port. Disposal disposes the semaphore and zeroes the packet.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace SolteRia
{
    /// <summary>
    /// Represents a network device discovered via UDP packet, with enhanced identification capabilities.
    /// </summary>
    public class DataItem : IDisposable
    {
        /// <summary>
        /// Timeouts in milliseconds for the raw TCP connect, the read deadline and the writes in
        /// GetXportFwVersionAsync; the read value both sets NetworkStream.ReadTimeout and arms a
        /// deadline that closes the client.
        /// </summary>
        private const int TCP_CONNECT_TIMEOUT_MS = 5000;
        private const int STREAM_READ_TIMEOUT_MS = 5000;
        private const int STREAM_WRITE_TIMEOUT_MS = 5000;
        private const int TELNET_WAIT_DELAY_MS = 1000;
        /// <summary>
        /// Port that GetInfoFromTelnet opens to reach the setup menu.
        /// </summary>
        private const int TELNET_PORT = 9999;
        /// <summary>
        /// Port that the URL builders leave out of the URL; any other WebPort value is appended as
        /// ':port'.
        /// </summary>
        private const int DEFAULT_HTTP_PORT = 80;
        private const int HTTP_BUFFER_SIZE = 1024;
        private const int TELNET_BUFFER_SIZE = 8192;
        /// <summary>
        /// Byte offsets into the discovery packet. The constructor requires at least 30 bytes, so
        /// the highest field read, the MAC at 24..29, always fits. For the product and piece
        /// numbers the LOW offset is the later byte, so each number is stored high byte first.
        /// </summary>
        private const int PACKET_CHECKSUM_OFFSET = 23;
        private const int PACKET_MAC_OFFSET = 24;
        private const int PACKET_MAC_LENGTH = 6;
        private const int PACKET_NAME_OFFSET = 9;
        private const int PACKET_NAME_LENGTH = 14;
        private const int PACKET_PRODUCT_NUM_OFFSET_LOW = 6;
        private const int PACKET_PRODUCT_NUM_OFFSET_HIGH = 5;
        private const int PACKET_PIECE_NUM_OFFSET_LOW = 8;
        private const int PACKET_PIECE_NUM_OFFSET_HIGH = 7;
        /// <summary>
        /// First three MAC bytes that make DetectDeviceType set IsLantronixDevice;
        /// HasLantronixMacOui compares against the same prefixes in BitConverter's dashed form such
        /// as '00-80-A3'.
        /// </summary>
        private static readonly byte[][] LANTRONIX_OUI_PREFIXES = new byte[][]
	    {
	        new byte[] { 0x00, 0x80, 0xA3 },
	        new byte[] { 0x00, 0x20, 0x4A }
	    };
        /// <summary>
        /// One client shared by every instance. Redirects are not followed, so a redirecting page
        /// yields a 3xx status that the probes treat as a miss, and each request is limited to five
        /// seconds.
        /// </summary>
        private static readonly HttpClient httpClient = CreateHttpClient();
        private string _info;
        /// <summary>
        /// Set when ParseXmlResponse sees a device or type attribute that
        /// FirmwareUploadPolicy.IsWifiDevice accepts, and never cleared, so IsWifiDevice stays true
        /// even if a later parse finds none.
        /// </summary>
        private bool _wifiTypeDetected;
        private bool _disposed;

        /// <summary>
        /// Identification steps. The internal constructor lets callers supply them; null falls back
        /// to GetInfoFromHttp and GetInfoFromTelnet.
        /// </summary>
        private readonly Func<string, Task<string>> _identifyHttp;
        private readonly Func<string, CancellationToken, Task<string>> _identifyTelnet;
        /// <summary>
        /// Starts at 80; GetInfoFromTelnet can change it from the setup menu, and the WebPort
        /// setter then keeps the non-default value.
        /// </summary>
        private int _webPort = DEFAULT_HTTP_PORT;

        /// <summary>
        /// Gets or sets the raw data packet received from the device.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets the network endpoint (IP and port) of the device.
        /// </summary>
        public IPEndPoint EndPoint { get; set; }

        /// <summary>
        /// Gets the IP address of the device.
        /// </summary>
        public string IPAddress { get; private set; }


        /// <summary>
        /// Gets the MAC address of the device.
        /// </summary>
        public string MACAddress { get; private set; }

        /// <summary>
        /// Gets the device information (e.g., model, serial number).
        /// Once the device is identified by Telnet or a higher priority method,
        /// bracketed lower priority values are rejected.
        /// </summary>
        public string Info
        {
            get => _info;
            private set
            {
                // Local copy of the ranking in IdentificationPriority; IdentifiedBy values outside
                // the four names, including null, rank 0.
                int GetIdentificationPriority(string method) =>
                    method switch
                    {
                        "UDP" => 4,
                        "HTTP" => 3,
                        "Telnet" => 2,
                        "MAC OUI" => 1,
                        _ => 0
                    };

                // Allow setting if this is a new identification or extension
                if (!IsInitialized || string.IsNullOrEmpty(_info))
                {
                    // Before the first successful InitializeAsync every assignment is taken as is,
                    // including the constructor's packet text or 'Identifying...'.
                    _info = value;
                    return;
                }

                // Check if the new value is a downgrade
                int currentPriority = GetIdentificationPriority(IdentifiedBy);

                // A value counts as lower priority when it contains both brackets and a space;
                // such values are refused once the current method ranks 2 or higher.
                // GetDeviceDetailsAsync sets IdentifiedBy before InitializeAsync assigns Info, so
                // the ranking here already reflects the method that produced the new value.
                // Example: with IdentifiedBy 'HTTP' (3), the value 'X [Y]' is dropped with a
                // warning, while 'X (Y)' passes.
                if (value != null && value.Contains("[") && value.Contains("]") &&
                    value.Contains(" ") &&
                    currentPriority >= GetIdentificationPriority("Telnet"))
                {
                    DeviceLogger.Warning("DataItem.Info", $"Blocked downgrade for {IPAddress}: current '{_info}' (by {IdentifiedBy}, priority {currentPriority}) " +
                        $"would be replaced by lower priority value '{value}'");
                    return;
                }

                // Equal values are skipped so the trace log records only real changes; null passes
                // this check and is stored.
                if (_info != value)
                {
                    DeviceLogger.Trace("DataItem.Info", $"Info for {IPAddress} updating from '{_info}' to '{value}' (identified by {IdentifiedBy})");
                    _info = value;
                }
            }
        }

        /// <summary>
        /// Port used by every HTTP probe URL and by the raw unitinfo.xml request.
        /// </summary>
        public int WebPort
        {
            get => _webPort;
            private set
            {
                // Don't revert a detected non-standard port back to port 80
                if (_webPort != DEFAULT_HTTP_PORT && value == DEFAULT_HTTP_PORT)
                {
                    // Skip setting to port 80 - keep the non-standard port we detected
                    return;
                }
                // Example: 80 to 8080 is logged and stored; 8080 back to 80 is dropped by the
                // check above; 8080 to 8081 is stored.
                if (_webPort != value)
                {
                    DeviceLogger.Info("DataItem.WebPort", $"Web port for {IPAddress} changed from {_webPort} to {value}");
                    _webPort = value;
                }
            }
        }

        /// <summary>
        /// Gets the method by which the device was identified (e.g., "UDP", "HTTP", "Telnet").
        /// </summary>
        public string IdentifiedBy { get; private set; }

        /// <summary>
        /// Gets whether the device has been initialized.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Gets whether the device is a Lordelin device (based on UDP packet).
        /// </summary>
        public bool IsLordelinDevice { get; private set; }

        /// <summary>
        /// Gets whether the device is a Lantronix device (based on the MAC OUI in the UDP packet).
        /// XPort and other Lantronix devices can respond to UDP discovery.
        /// </summary>
        public bool IsLantronixDevice { get; private set; }

        /// <summary>
        /// Gets the MAC OUI prefix of the Lantronix device (e.g., "00-20-4A").
        /// </summary>
        public string LantronixOuiInfo { get; private set; }

        /// <summary>
        /// Gets the Lantronix model information reported by HTTP or Telnet identification.
        /// </summary>
        public string LantronixModel { get; private set; }

        /// <summary>
        /// Gets the Lantronix discovery model extracted from UDP packet bytes 8-9.
        /// </summary>
        public string LantronixDiscoveryModel { get; private set; }

        /// <summary>
        /// The device or type attribute from the last parsed heartbeat element, or empty when it
        /// had neither; null until a heartbeat is parsed. Once it is non-null, IsWifiDevice stops
        /// examining Info.
        /// </summary>
        internal string DeviceTypeFromXml { get; private set; }

        /// <summary>
        /// MACAddress comes from BitConverter.ToString with dashes, and
        /// BitConverter.ToString(prefix) uses the same form, so a plain prefix match works. Unlike
        /// IsLantronixDevice, this also holds when a valid checksum made the device count as
        /// IsLordelinDevice.
        /// </summary>
        internal bool HasLantronixMacOui =>
            LANTRONIX_OUI_PREFIXES.Any(prefix =>
                MACAddress.StartsWith(BitConverter.ToString(prefix), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// True when a heartbeat attribute, the reported LantronixModel or, only while no heartbeat
        /// has been parsed, the Info text passes FirmwareUploadPolicy.IsWifiDevice.
        /// </summary>
        internal bool IsWifiDevice => _wifiTypeDetected ||
            FirmwareUploadPolicy.IsWifiDevice(LantronixModel) ||
            (DeviceTypeFromXml == null && FirmwareUploadPolicy.IsWifiDevice(Info));

        /// <summary>
        /// Telnet factory reset is offered only for the listed MAC prefixes and never for devices
        /// that IsWifiDevice accepts.
        /// </summary>
        internal bool SupportsTelnetFactoryReset => HasLantronixMacOui && !IsWifiDevice;

        /// <summary>
        /// Counts calls to ConnectWithTimeoutAsync that got past the host check. LastError holds
        /// the latest connect or initialization failure text and goes into the diagnostics
        /// snapshot.
        /// </summary>
        internal int ConnectionAttempts { get; private set; }
        internal string LastError { get; private set; }
        internal TimeSpan DetectionTime { get; private set; }

        /// <summary>
        /// Built once for the static field; the User-Agent header goes on every request.
        /// </summary>
        private static HttpClient CreateHttpClient() => new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(5),
            DefaultRequestHeaders = { { "User-Agent", "SolteRia" } }
        };

        /// <summary>
        /// Public entry point that uses the default HTTP and Telnet identification methods.
        /// </summary>
        public DataItem(byte[] data, IPEndPoint endPoint)
            : this(data, endPoint, null, null)
        {
        }

        /// <summary>
        /// Gets or sets the timestamp of when this device was last seen in discovery.
        /// </summary>
        public DateTime LastSeen { get; set; } = DateTime.Now;

        /// <summary>
        /// Lets only one InitializeAsync run at a time per instance, so overlapping calls run their
        /// probes in turn and the second one sees the state the first one left.
        /// </summary>
        private readonly SemaphoreSlim _initializeSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Logs and throws ArgumentNullException for a null packet or endpoint and
        /// ArgumentException for packets under 30 bytes. Address and MAC are derived before
        /// DetectDeviceType runs because its log lines use IPAddress.
        /// </summary>
        internal DataItem(
            byte[] data,
            IPEndPoint endPoint,
            Func<string, Task<string>> identifyHttp,
            Func<string, CancellationToken, Task<string>> identifyTelnet)
        {
            if (data == null)
            {
                DeviceLogger.Error("DataItem.Constructor", "data is null");
                throw new ArgumentNullException(nameof(data));
            }
            if (endPoint == null)
            {
                DeviceLogger.Error("DataItem.Constructor", "endPoint is null");
                throw new ArgumentNullException(nameof(endPoint));
            }
            if (data.Length < 30)
            {
                DeviceLogger.Error("DataItem.Constructor", $"data packet too short (length: {data.Length})");
                throw new ArgumentException("Data packet is too short", nameof(data));
            }

            Data = data;
            EndPoint = endPoint;
            _identifyHttp = identifyHttp ?? GetInfoFromHttp;
            _identifyTelnet = identifyTelnet ?? GetInfoFromTelnet;
            var (ipAddress, macAddress) = GetIpAndMac(Data, EndPoint);
            IPAddress = ipAddress;
            MACAddress = macAddress;
            DetectDeviceType(data);
            // IsInitialized is still false, so the Info setter accepts this value unconditionally.
            // Only checksum-valid packets get the packet text and IdentifiedBy 'UDP'; others keep
            // 'Identifying...' with IdentifiedBy null until InitializeAsync runs.
            Info = IsLordelinDevice ? GetInfoFromPacket(data) : "Identifying...";
            if (IsLordelinDevice) IdentifiedBy = "UDP";
            DeviceLogger.Info("DataItem.Constructor", $"Created device: IP={IPAddress}, MAC={MACAddress}, IsLordelin={IsLordelinDevice}, IsLantronix={IsLantronixDevice}");
        }

        /// <summary>
        /// Runs identification once, and again when forced or when the current result is only a
        /// MAC-prefix fallback or is incomplete. A failed run leaves IsInitialized unchanged,
        /// records LastError and rethrows; most probe failures are caught inside the HTTP and
        /// Telnet paths and come back as empty or '?' strings instead.
        /// </summary>
        public async Task InitializeAsync(bool forceReinitialize = false)
        {
            ThrowIfDisposed();

            await _initializeSemaphore.WaitAsync();
            try
            {
                // Example: Info 'Unknown 6.5' from Telnet is incomplete, so needsUpgrade is true
                // and the probes run again even without forceReinitialize.
                bool needsUpgrade = IsInitialized &&
                    (IdentifiedBy == "MAC OUI" || !IsCompleteIdentification(Info));

                if (IsInitialized && !forceReinitialize && !needsUpgrade)
                {
                    DeviceLogger.Trace("DataItem.InitializeAsync", $"Skipping initialization for {IPAddress} - already initialized with {IdentifiedBy}");
                    return;
                }
                if (needsUpgrade)
                {
                    DeviceLogger.Info("DataItem.InitializeAsync", $"Attempting to upgrade identification for {IPAddress} from {IdentifiedBy}");
                }

                using (DeviceLogger.BeginScope("DataItem.InitializeAsync", $"Initializing {IPAddress}"))
                {
                    try
                    {
                        // GetDeviceDetailsAsync may already have changed IdentifiedBy,
                        // LantronixModel or WebPort before Info is assigned below.
                        string info = await GetDeviceDetailsAsync(Data, EndPoint);
                        // Don't overwrite existing info with invalid values (nulls, questions marks, or failures)
                        if (!string.IsNullOrEmpty(info) && info != "?")
                        {
                            // Still goes through the Info setter's bracket check; empty results
                            // and '?' keep the previous Info.
                            Info = info;
                        }
                        // Set even when the probes found nothing, so the next call reruns only if
                        // Info is incomplete or came from MAC OUI.
                        IsInitialized = true;
                        DeviceLogger.Info("DataItem.InitializeAsync", $"Successfully initialized {IPAddress}: {Info} (identified by {IdentifiedBy})");
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.GetType().Name + ": " + ex.Message;
                        DeviceLogger.Error("DataItem.InitializeAsync", $"Initialization failed for {IPAddress}", ex);
                        throw;
                    }
                }
            }
            finally
            {
                _initializeSemaphore.Release();
            }
        }

        /// <summary>
        /// Rejects null, blank, '?' and '? Unknown', ignoring case and surrounding spaces; text
        /// such as 'Unknown 6.5' still counts as some identification.
        /// </summary>
        private static bool HasIdentification(string value) =>
            !string.IsNullOrWhiteSpace(value) &&
            value.Trim() != "?" &&
            !value.Trim().Equals("? Unknown", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stricter than HasIdentification: it also rejects 'Unknown', any 'Unknown ...' text and
        /// the two placeholders this class writes itself. Example: 'Unknown device' and
        /// 'Identifying...' are incomplete, while 'Model 6.5' is complete.
        /// </summary>
        internal static bool IsCompleteIdentification(string value)
        {
            if (!HasIdentification(value)) return false;
            string identification = value.Trim();
            return !identification.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                && !identification.StartsWith("Unknown ", StringComparison.OrdinalIgnoreCase)
                && !identification.Equals("Lantronix device - identification unavailable", StringComparison.OrdinalIgnoreCase)
                && !identification.Equals("Identifying...", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a connected client, or null after recording LastError for a blank host, a
        /// timeout or any connect failure; the caller owns a returned client and must close it.
        /// NetworkTask.WaitWithTimeoutAsync receives client.Close as a callback along with the
        /// deadline.
        /// </summary>
        private async Task<TcpClient> ConnectWithTimeoutAsync(string host, int port, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                LastError = "Host is null or empty";
                DeviceLogger.Warning("ConnectWithTimeoutAsync", LastError);
                return null;
            }

            // Counted only when a host is given.
            ConnectionAttempts++;
            DeviceLogger.Trace("ConnectWithTimeoutAsync", $"Attempting connection to {host}:{port} (attempt #{ConnectionAttempts})");

            TcpClient client = null;
            try
            {
                client = new TcpClient();
                if (!await NetworkTask.WaitWithTimeoutAsync(client.ConnectAsync(host, port), timeoutMs,
                        client.Close, $"Identification connect {host}:{port}"))
                {
                    LastError = $"Connection timeout to {host}:{port}";
                    DeviceLogger.Warning("ConnectWithTimeoutAsync", LastError);
                    try { client.Client.Close(); } catch { /* socket already closed */ }
                    try { client.Dispose(); } catch { /* socket already closed */ }
                    return null;
                }
                DeviceLogger.Trace("ConnectWithTimeoutAsync", $"Successfully connected to {host}:{port}");
                return client;
            }
            catch (SocketException ex)
            {
                LastError = $"Connection failed to {host}:{port}: {ex.Message}";
                DeviceLogger.Warning("ConnectWithTimeoutAsync", LastError, ex);
                client?.Dispose();
                return null;
            }
            catch (Exception ex)
            {
                LastError = $"Unexpected error connecting to {host}:{port}: {ex.Message}";
                DeviceLogger.Error("ConnectWithTimeoutAsync", LastError, ex);
                if (client != null)
                {
                    try { client.Close(); } catch { /* socket already closed */ }
                    try { client.Dispose(); } catch { /* socket already closed */ }
                }
                return null;
            }
        }

        /// <summary>
        /// Chooses Info by priority. Checksum-valid devices use the packet text unless a complete
        /// UDP result already exists. Otherwise a complete result ranked HTTP or above is kept; if
        /// not, HTTP is tried, then Telnet only when HTTP gave nothing complete, and the better
        /// result is taken only when it outranks the current method. When nothing usable comes back
        /// and nothing is held, a MAC-prefix label is returned. Sets IdentifiedBy as a side effect;
        /// the caller assigns Info.
        /// </summary>
        private async Task<string> GetDeviceDetailsAsync(byte[] packet, IPEndPoint endPoint)
        {
            StringBuilder infoBuilder = new StringBuilder();
            string ip = FormatIpAddress(endPoint.Address);

            // Track current identification priority to prevent downgrades
            int currentPriority = IsCompleteIdentification(Info) ? IdentificationPriority(IdentifiedBy) : 0;

            // Handle Lordelin device identification via UDP packet
            // UDP identification has highest priority and should never be downgraded
            if (IsLordelinDevice)
            {
                // Only use UDP packet if we don't have a higher or equal priority identification
                if (currentPriority < IdentificationPriority("UDP"))
                {
                    infoBuilder.Append(GetInfoFromPacket(packet));
                    IdentifiedBy = "UDP";
                    DeviceLogger.Info("GetDeviceDetailsAsync", $"{endPoint.Address}: Identified by UDP packet (Lordelin device)");
                }
                else
                {
                    // Keep existing identification, don't downgrade
                    DeviceLogger.Trace("GetDeviceDetailsAsync", $"{endPoint.Address}: Already identified by {IdentifiedBy}, keeping existing identification");
                    // Reached only when Info is complete and IdentifiedBy is 'UDP', so Info is
                    // returned unchanged.
                    return Info ?? GetInfoFromPacket(packet);
                }
                return infoBuilder.ToString();
            }

            // Devices without a valid checksum that already hold a complete HTTP result skip the
            // network probes.
            if (currentPriority >= IdentificationPriority("HTTP"))
            {
                DeviceLogger.Trace("GetDeviceDetailsAsync", $"{endPoint.Address}: Already identified by {IdentifiedBy}, skipping further detection");
                return Info ?? "?";
            }

            DeviceLogger.Info("GetDeviceDetailsAsync", "Starting HTTP identification before Telnet for " + ip);
            // The probes receive the plain dotted address, not the padded IPAddress text.
            string httpResult = await _identifyHttp(endPoint.Address.ToString());

            string telnetResult = "?";
            if (!IsCompleteIdentification(httpResult))
            {
                telnetResult = await _identifyTelnet(endPoint.Address.ToString(), CancellationToken.None);
            }

            // HTTP wins when it is complete, or when Telnet is not complete but HTTP has some
            // text. Example: HTTP '' with Telnet 'Unknown 6.5' chooses Telnet; HTTP 'Unknown 1.2'
            // with Telnet '?' chooses HTTP.
            bool useHttp =
                IsCompleteIdentification(httpResult) ||
                (!IsCompleteIdentification(telnetResult) && HasIdentification(httpResult));
            string detailsResult = useHttp ? httpResult : telnetResult;
            string method = useHttp ? "HTTP" : "Telnet";

            if (HasIdentification(detailsResult))
            {
                // A result is accepted only when its method outranks the current one, and an
                // incomplete result replaces only an Info that is itself incomplete. Example:
                // current priority 0 with Info 'Identifying...' and Telnet result 'Unknown 6.5'
                // gives IdentifiedBy 'Telnet' and that text.
                if (currentPriority < IdentificationPriority(method) &&
                    (IsCompleteIdentification(detailsResult) || !IsCompleteIdentification(Info)))
                {
                    IdentifiedBy = method;
                    // Results containing either of these words are also kept in LantronixModel,
                    // which IsWifiDevice examines.
                    if (detailsResult.Contains("Lantronix") || detailsResult.Contains("XPort"))
                    {
                        LantronixModel = detailsResult;
                    }
                    DeviceLogger.Info("GetDeviceDetailsAsync", $"{endPoint.Address}: Identified by {method}: {detailsResult}");
                    return detailsResult;
                }
            }

            // A complete identification at priority 1 or 2 survives when the new probes found
            // nothing better.
            if (currentPriority > 0)
            {
                DeviceLogger.Trace("GetDeviceDetailsAsync", $"{endPoint.Address}: Keeping existing identification: {IdentifiedBy}");
                return Info ?? "?";
            }

            if (currentPriority < IdentificationPriority("MAC OUI"))
            {
                DeviceLogger.Warning("GetDeviceDetailsAsync", "Both detection methods failed for " + ip + ", using MAC OUI fallback");

                // Both this fallback text and 'Unknown device' are incomplete, so InitializeAsync
                // probes again on its next call.
                string fallbackInfo = IsLantronixDevice && !string.IsNullOrEmpty(LantronixOuiInfo)
                    ? "Lantronix device - identification unavailable"
                    : "Unknown device";

                if (IsLantronixDevice)
                {
                    // Started without awaiting and the task is discarded, so its outcome neither
                    // delays nor affects identification.
                    _ = DiagnosticsService.CaptureNetworkSnapshotAsync(
                        "Lantronix identification unavailable",
                        $"Device IP: {endPoint.Address}\r\nDevice MAC: {MACAddress}\r\nLast connection error: {LastError}",
                        includeNetworkSnapshot: true);
                }

                infoBuilder.Append(fallbackInfo);
                IdentifiedBy = "MAC OUI";
                DeviceLogger.Info("GetDeviceDetailsAsync", $"{endPoint.Address}: Identified by MAC OUI - {(IsLantronixDevice ? LantronixOuiInfo : "Unknown OUI")}");
                return infoBuilder.ToString();
            }

            DeviceLogger.Trace("GetDeviceDetailsAsync", $"{endPoint.Address}: Both methods failed but keeping existing identification: {IdentifiedBy}");
            return Info ?? "?";
        }

        /// <summary>
        /// True for the Info that HTTP identification gives a device in its firmware loader.
        /// </summary>
        internal static bool IsFirmwareLoaderInfo(string info) =>
            string.Equals(info?.Trim(), "Firmware loader", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ranking shared in meaning with the Info setter; unknown or null method names rank 0.
        /// </summary>
        internal static int IdentificationPriority(string method) =>
            method switch
            {
                "UDP" => 4,
                "HTTP" => 3,
                "Telnet" => 2,
                "MAC OUI" => 1,
                _ => 0
            };

        /// <summary>
        /// Classifies the sender. A checksum match at offset 23 sets IsLordelinDevice. Failing
        /// that, a listed MAC prefix sets IsLantronixDevice and may record a two-character
        /// discovery model. Otherwise both flags are false. The result decides whether the packet
        /// text or the network probes identify the device.
        /// </summary>
        private void DetectDeviceType(byte[] packet)
        {
            if (packet == null || packet.Length < 30)
            {
                DeviceLogger.Warning("DetectDeviceType", "Packet too short for type detection");
                return;
            }

            // Step 1: Check if packet looks like a valid Lordelin UDP packet
            // Lordelin packets have a valid checksum at offset 23
            byte checksum = DeviceDiscoveryService.CalculateChecksum(packet, true, PACKET_CHECKSUM_OFFSET);
            byte expectedChecksum = packet[PACKET_CHECKSUM_OFFSET];

            if (checksum == expectedChecksum)
            {
                // Valid Lordelin UDP packet - checksum is correct
                IsLordelinDevice = true;
                IsLantronixDevice = false;
                LantronixOuiInfo = null;
                DeviceLogger.Info("DetectDeviceType", $"{IPAddress}: Detected as Lordelin device (valid UDP checksum)");
                return;
            }

            // Step 2: Check MAC OUI to detect Lantronix devices
            // Lantronix devices (like XPort) can answer discovery without a valid checksum
            // and are recognised by their MAC prefix (00:20:4A = Lantronix Inc.)
            byte[] macBytes = new byte[PACKET_MAC_LENGTH];
            // The MAC sits at bytes 24..29, the same slice that GetIpAndMac formats.
            Buffer.BlockCopy(packet, PACKET_MAC_OFFSET, macBytes, 0, PACKET_MAC_LENGTH);

            foreach (var prefix in LANTRONIX_OUI_PREFIXES)
            {
                // Only the first three bytes are compared, and the loop stops at the first
                // matching prefix.
                if (macBytes.Take(3).SequenceEqual(prefix))
                {
                    IsLordelinDevice = false;
                    IsLantronixDevice = true;
                    // Stored in dashed form, for example '00-80-A3' for the first prefix.
                    LantronixOuiInfo = BitConverter.ToString(prefix);

                    // Extract Lantronix discovery model (printable ASCII) from bytes 8-9
                    if (packet.Length >= 11)
                    {
                        byte[] modelBytes = new byte[2];
                        Buffer.BlockCopy(packet, 8, modelBytes, 0, 2);
                        // TakeWhile stops at the first non-printable byte, so both bytes must lie
                        // in 32..126 to pass the length check below. Example: bytes 0x41 0x42 give
                        // 'AB', while 0x41 0x00 give one character and no model is stored.
                        char[] modelChars = modelBytes
                            .TakeWhile(b => b >= 32 && b <= 126)
                            .Select(b => (char)b)
                            .ToArray();
                        if (modelChars.Length >= 2)
                        {
                            LantronixDiscoveryModel = new string(modelChars).TrimEnd();
                            DeviceLogger.Trace("DetectDeviceType", $"{IPAddress}: Lantronix model from discovery: {LantronixDiscoveryModel}");
                        }
                    }

                    DeviceLogger.Info("DetectDeviceType", $"{IPAddress}: Detected as Lantronix device (MAC OUI: {LantronixOuiInfo}, Model: {LantronixDiscoveryModel ?? "?"})");
                    return;
                }
            }

            // If we reach here, the device is neither recognized as Lordelin nor Lantronix
            IsLordelinDevice = false;
            IsLantronixDevice = false;
            LantronixOuiInfo = null;
            DeviceLogger.Trace("DetectDeviceType", $"{IPAddress}: Unknown device type (no valid checksum, no known Lantronix OUI)");
        }

        private static string GetLantronixOuiInfo(byte[] macBytes)
        {
            if (macBytes == null || macBytes.Length < 3)
            {
                return null;
            }

            foreach (var prefix in LANTRONIX_OUI_PREFIXES)
            {
                if (macBytes[0] == prefix[0] && macBytes[1] == prefix[1] && macBytes[2] == prefix[2])
                {
                    return $"{prefix[0]:X2}:{prefix[1]:X2}:{prefix[2]:X2}";
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the MAC from bytes 24..29 as dashed hex, for example '00-20-4A-01-02-03', and
        /// formats the sender address with space padding for IPAddress.
        /// </summary>
        private Tuple<string, string> GetIpAndMac(byte[] packet, IPEndPoint endPoint)
        {
            var macBytes = new byte[PACKET_MAC_LENGTH];
            Buffer.BlockCopy(packet, PACKET_MAC_OFFSET, macBytes, 0, PACKET_MAC_LENGTH);
            var macAddress = BitConverter.ToString(macBytes);
            var ip = FormatIpAddress(endPoint.Address, ' ');
            return new Tuple<string, string>(ip, macAddress);
        }

        /// <summary>
        /// Builds 'name (product/piece)'. The 14 name bytes at offset 9 are decoded as UTF-8 with
        /// trailing NULs removed. Each number is read from two bytes, with the byte at the lower
        /// offset as the high byte on a little-endian machine. Example: bytes 5..8 = 01 02 00 07
        /// give product 258 and piece 7, padded to '0007', so the result is 'Name (258/0007)'.
        /// </summary>
        private string GetInfoFromPacket(byte[] packet)
        {
            var nameBytes = new byte[PACKET_NAME_LENGTH];
            Buffer.BlockCopy(packet, PACKET_NAME_OFFSET, nameBytes, 0, PACKET_NAME_LENGTH);
            var deviceName = Encoding.UTF8.GetString(nameBytes).TrimEnd('\0');
            var productNumber = BitConverter.ToUInt16(new byte[]
            {
                packet[PACKET_PRODUCT_NUM_OFFSET_LOW],
                packet[PACKET_PRODUCT_NUM_OFFSET_HIGH]
            }, 0);
            var pieceNumber = BitConverter.ToUInt16(new byte[]
            {
                packet[PACKET_PIECE_NUM_OFFSET_LOW],
                packet[PACKET_PIECE_NUM_OFFSET_HIGH]
            }, 0);
            var pieceNumberString = pieceNumber.ToString().PadLeft(4, '0');
            return $"{deviceName} ({productNumber}/{pieceNumberString})";
        }

        /// <summary>
        /// Sends a GET and, on 401, disposes that response and repeats the request once with Basic
        /// credentials built from an empty user and password. The caller owns the returned response
        /// and must dispose it; the request messages are disposed here. Both requests ask the
        /// server to close the connection.
        /// </summary>
        private async Task<HttpResponseMessage> GetWithAuthFallbackAsync(string url)
        {
            HttpRequestMessage initialRequest = new HttpRequestMessage(HttpMethod.Get, url);
            try
            {
                initialRequest.Headers.ConnectionClose = true;
                HttpResponseMessage response = await httpClient.SendAsync(initialRequest);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    response.Dispose();

                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.ConnectionClose = true;
                        // Lantronix empty credentials: ":"
                        const string credentials = ":";
                        string credB64 = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(credentials));
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credB64);
                        response = await httpClient.SendAsync(request);
                    }
                }

                return response;
            }
            finally
            {
                initialRequest?.Dispose();
            }
        }

        /// <summary>
        /// Probes in order: /is.xml, /cgi-bin/is.cgi, /index.html, then the raw
        /// /secure/unitinfo.xml request. It returns at the first usable result and '' when none
        /// works. Only a complete heartbeat parse counts at the first two; the loader marker text
        /// yields 'Firmware loader', which IsFirmwareLoaderInfo recognises. HTTP errors and
        /// timeouts in the first three skip straight to the last step; a blank ip throws
        /// ArgumentException.
        /// </summary>
        private async Task<string> GetInfoFromHttp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                DeviceLogger.Warning("GetInfoFromHttp", "IP address is null or empty");
                throw new ArgumentException("IP address cannot be null or empty", nameof(ip));
            }

            DeviceLogger.Trace("GetInfoFromHttp", "Starting HTTP detection for " + ip);
            var portSuffix = WebPort == DEFAULT_HTTP_PORT ? "" : $":{WebPort}";
            var url = "http://" + ip + portSuffix + "/is.xml";

            try
            {
                using (HttpResponseMessage response = await GetWithAuthFallbackAsync(url))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string content = await response.Content.ReadAsStringAsync();
                        string parsedInfo = ParseXmlResponse(content);
                        if (IsCompleteIdentification(parsedInfo)) return parsedInfo;
                    }
                }

                // Try alternative path for some firmware versions
                var cgiUrl = "http://" + ip + portSuffix + "/cgi-bin/is.cgi";
                using (HttpResponseMessage cgiResponse = await GetWithAuthFallbackAsync(cgiUrl))
                {
                    if (cgiResponse.StatusCode == HttpStatusCode.OK)
                    {
                        string cgiContent = await cgiResponse.Content.ReadAsStringAsync();
                        string parsedInfo = ParseXmlResponse(cgiContent);
                        if (IsCompleteIdentification(parsedInfo)) return parsedInfo;
                    }
                }

                // Check for LantronixXPort firmware loader
                var indexUrl = "http://" + ip + portSuffix + "/index.html";
                using (HttpResponseMessage indexResponse = await GetWithAuthFallbackAsync(indexUrl))
                {
                    if (indexResponse.StatusCode == HttpStatusCode.OK)
                    {
                        string content = await indexResponse.Content.ReadAsStringAsync();
                        // Case-insensitive through ToLower. The returned text passes
                        // IsCompleteIdentification, so GetDeviceDetailsAsync accepts it as an HTTP
                        // identification.
                        if (content.ToLower().Contains("loader for zilog")) return "Firmware loader";
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                DeviceLogger.Warning("HTTP.Identify", $"Device IP={ip}; request failed: {ex.Message}");
            }
            catch (TaskCanceledException ex)
            {
                DeviceLogger.Warning("HTTP.Identify", $"Device IP={ip}; request timed out: {ex.Message}");
            }

            // Try XPort unitinfo.xml as last step
            try
            {
                // Uses empty credentials and the current WebPort. Any exception here is swallowed,
                // so the method returns '' rather than failing.
                string xPortInfo = await GetXportFwVersionAsync(ip, "", "", WebPort);
                if (!string.IsNullOrEmpty(xPortInfo)) return xPortInfo;
            }
            catch (Exception) { }

            return "";
        }

        /// <summary>
        /// Finds the first element named heartbeat, ignoring case and namespace, and reads device
        /// (or type when device is blank) and location (or loc). Returns '? Unknown' for empty
        /// input, XML errors, no heartbeat, or neither attribute present. Examples: device 'A' with
        /// loc 'Lab' gives 'A (Lab)'; only location 'Lab' gives 'Lab'.
        /// </summary>
        private string ParseXmlResponse(string xmlData)
        {
            if (string.IsNullOrWhiteSpace(xmlData))
            {
                DeviceLogger.Warning("ParseXmlResponse", "XML data is null or empty");
                return "? Unknown";
            }

            try
            {
                var doc = XDocument.Parse(xmlData);
                var heartbeat = doc.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, "heartbeat", StringComparison.OrdinalIgnoreCase));

                if (heartbeat != null)
                {
                    var deviceAttr = heartbeat.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, "device", StringComparison.OrdinalIgnoreCase))?.Value;
                    var typeAttr = heartbeat.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, "type", StringComparison.OrdinalIgnoreCase))?.Value;
                    var deviceInfo = !string.IsNullOrWhiteSpace(deviceAttr) ? deviceAttr : typeAttr;
                    var locationAttr = heartbeat.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, "location", StringComparison.OrdinalIgnoreCase))?.Value ??
                                       heartbeat.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, "loc", StringComparison.OrdinalIgnoreCase))?.Value;

                    // Recorded before the return checks, so even a heartbeat with no usable
                    // attributes sets DeviceTypeFromXml to empty and stops IsWifiDevice from
                    // reading Info.
                    DeviceTypeFromXml = deviceInfo ?? string.Empty;
                    // The OR-assignment keeps an earlier positive result.
                    _wifiTypeDetected |=
                        FirmwareUploadPolicy.IsWifiDevice(deviceAttr) ||
                        FirmwareUploadPolicy.IsWifiDevice(typeAttr);

                    // Handle cases where device and location may be missing
                    if (string.IsNullOrEmpty(deviceInfo) && string.IsNullOrEmpty(locationAttr))
                    {
                        return "? Unknown";
                    }
                    if (string.IsNullOrEmpty(deviceInfo) || string.IsNullOrEmpty(locationAttr))
                    {
                        return string.IsNullOrEmpty(deviceInfo) ? locationAttr : deviceInfo;
                    }
                    return $"{deviceInfo} ({locationAttr})";
                }
            }
            catch (XmlException)
            {
            }
            catch (Exception)
            {
            }

            return "? Unknown";
        }

        /// <summary>
        /// Sends a hand-written HTTP/1.1 GET for /secure/unitinfo.xml over a raw TCP connection and
        /// reads until the peer closes. When the body holds an XML document with an FW element, it
        /// returns the name from TryResolveDeviceNameAsync followed by the FW value, or 'Unknown'
        /// plus the FW value when no name is found. Argument errors throw; network and parse
        /// failures return empty.
        /// </summary>
        private async Task<string> GetXportFwVersionAsync(string ip, string username = "", string password = "", int port = DEFAULT_HTTP_PORT)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new ArgumentException("IP address cannot be null or empty", nameof(ip));
            }

            if (port <= 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
            }

            TcpClient client = await ConnectWithTimeoutAsync(ip, port, TCP_CONNECT_TIMEOUT_MS);
            // Connect failures are already logged and recorded in LastError.
            if (client == null) return string.Empty;

            try
            {
                // Empty username and password still produce a header, since the encoded text is
                // just ':'.
                var credB64 = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));

                using (NetworkStream stream = client.GetStream())
                {
                    stream.ReadTimeout = STREAM_READ_TIMEOUT_MS;
                    stream.WriteTimeout = STREAM_WRITE_TIMEOUT_MS;

                    // If the exchange runs past the read timeout, the registration closes the
                    // client. The pending read then ends with an exception that the handlers below
                    // turn into an empty result instead of waiting indefinitely.
                    using (CancellationTokenSource readDeadline = new CancellationTokenSource(STREAM_READ_TIMEOUT_MS))
                    using (CancellationTokenRegistration closeOnTimeout = readDeadline.Token.Register(() => client.Close()))
                    {
                        StringBuilder requestBuilder = new StringBuilder();
                        requestBuilder.AppendLine($"GET /secure/unitinfo.xml HTTP/1.1");
                        requestBuilder.AppendLine($"Host: {ip}");
                        requestBuilder.AppendLine($"Authorization: Basic {credB64}");
                        requestBuilder.AppendLine("Connection: close");
                        requestBuilder.AppendLine();

                        byte[] requestBytes = Encoding.ASCII.GetBytes(requestBuilder.ToString());
                        await stream.WriteAsync(requestBytes, 0, requestBytes.Length);

                        byte[] buffer = new byte[HTTP_BUFFER_SIZE];
                        StringBuilder responseBuilder = new StringBuilder();

                        // Connection: close makes the device end the stream after its response,
                        // and that end is what stops this loop.
                        while (true)
                        {
                            int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                            if (read <= 0) break;

                            string chunk = Encoding.ASCII.GetString(buffer, 0, read);
                            responseBuilder.Append(chunk);
                        }

                        // Disarms the deadline before parsing so the close callback cannot fire
                        // during the name lookup below.
                        readDeadline.CancelAfter(Timeout.Infinite);
                        stream.Close();
                        client.Close();

                        string response = responseBuilder.ToString();
                        // HTTP headers before the XML declaration are skipped; a response without
                        // a declaration is ignored.
                        int xmlStart = response.IndexOf("<?xml");
                        if (xmlStart >= 0)
                        {
                            string xmlPortion = response.Substring(xmlStart);
                            try
                            {
                                var xmlDoc = XDocument.Parse(xmlPortion);
                                // Lookup is by exact element name, unlike the case-insensitive
                                // heartbeat search.
                                var fwElement = xmlDoc.Descendants("FW").FirstOrDefault();

                                if (fwElement != null)
                                {
                                    string fwValue = fwElement.Value;
                                    var deviceName = await TryResolveDeviceNameAsync(ip);
                                    return string.IsNullOrEmpty(deviceName)
                                        ? $"Unknown {fwValue}"
                                        : $"{deviceName} {fwValue}";
                                }
                            }
                            catch (XmlException) { }
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                DeviceLogger.Warning("HTTP.XPort", $"Device IP={ip}; I/O failure: {ex.Message}");
            }
            catch (SocketException ex)
            {
                DeviceLogger.Warning("HTTP.XPort", $"Device IP={ip}; socket error={ex.SocketErrorCode}: {ex.Message}");
            }
            catch (Exception) { }
            finally
            {
                // Runs on every path, including after the successful return above.
                if (client != null)
                {
                    try { client.Close(); } catch { /* socket already closed */ }
                    try { client.Dispose(); } catch { /* socket already closed */ }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up a display name, first from the converter variable in /lordelin-version.js
        /// (trimmed and upper-cased), then from the title of /secure/ltx_conf.htm with runs of
        /// whitespace collapsed; returns null when neither works. Example: var converter = 'ab12'
        /// gives 'AB12'; the title '  Device   Setup ' gives 'Device Setup'.
        /// </summary>
        private async Task<string> TryResolveDeviceNameAsync(string ip)
        {
            var portSuffix = WebPort == DEFAULT_HTTP_PORT ? "" : $":{WebPort}";

            try
            {
                using (HttpResponseMessage response = await GetWithAuthFallbackAsync("http://" + ip + portSuffix + "/lordelin-version.js"))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string script = await response.Content.ReadAsStringAsync();
                        // Only single-quoted values match; an empty or blank value falls through
                        // to the second page.
                        var match = Regex.Match(script, @"var\s+converter\s*=\s*'([^']*)'");
                        if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                        {
                            return match.Groups[1].Value.Trim().ToUpper();
                        }
                    }
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }

            try
            {
                using (HttpResponseMessage response = await GetWithAuthFallbackAsync("http://" + ip + portSuffix + "/secure/ltx_conf.htm"))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string html = await response.Content.ReadAsStringAsync();
                        var match = Regex.Match(html, @"<title>\s*(.*?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                        {
                            var title = match.Groups[1].Value.Trim();
                            return Regex.Replace(title, @"\s{2,}", " ");
                        }
                    }
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }

            return null;
        }

        /// <summary>
        /// Pads each address byte to three characters with padChar and joins them with dots; an
        /// IPv6 address gives sixteen groups.
        /// </summary>
        private string FormatIpAddress(IPAddress ipAddress, char padChar = '0') => string.Join(".", ipAddress.GetAddressBytes().Select(b => b.ToString().PadLeft(3, padChar)));

        /// <summary>
        /// Opens port 9999, waits for the setup prompt, sends a line break, then collects text up
        /// to the menu prompt, each read allowed 5000 ms. If that text shows a web port other than
        /// 80, HTTP is retried on it. Otherwise it returns the firmware banner text, or, for
        /// IsLantronixDevice, a software version with a resolved name. Returns '?' when nothing is
        /// found or anything fails; only a blank address throws.
        /// </summary>
        private async Task<string> GetInfoFromTelnet(string ipAddress, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                throw new ArgumentException("IP address cannot be null or empty", nameof(ipAddress));
            }

            try
            {
                using (TelnetSession session = await TelnetSession.OpenAsync(
                           ipAddress,
                           TELNET_PORT,
                           cancellationToken,
                           discardPrivilegedNoticeAndScreen: false,
                           writeTimeoutMs: 3000))
                {
                    string response = await session.ReadUntilAsync(
                        TelnetSession.SetupPrompt,
                        5000,
                        "identification setup prompt");

                    await session.WriteAsync("\r\n", "enter setup for identification");

                    response += await session.ReadUntilAsync(
                        TelnetSession.MenuPrompt,
                        5000,
                        "identification menu");
                    // Closed here so the connection is released before the HTTP retry below; the
                    // using block disposes it again at its end.
                    session.Dispose();

                    // Clean the response by removing empty lines
                    response = string.Join(
                        "\n",
                        response.Split(new[] { "\n\r" }, StringSplitOptions.None)
                            .Where(line => !string.IsNullOrWhiteSpace(line)));

                    // Try to extract firmware version
                    string firmwarePattern = @"\*{3,6} (.*)\ \*{3,6}";
                    // Captures the text between two runs of 3 to 6 asterisks on one line; for
                    // example, '*** Model V6.5 ***' gives 'Model V6.5'.
                    var firmwareMatch = Regex.Match(response, firmwarePattern, RegexOptions.Multiline);

                    // Try to extract web port
                    string portPattern = @"Internal WEB port\s*:\s*\((\d+)\)";
                    // Example: 'Internal WEB port : (8080)' sets WebPort to 8080; a number too
                    // large for int throws and ends in '?'.
                    var portMatch = Regex.Match(response, portPattern, RegexOptions.Multiline);

                    if (portMatch.Success)
                    {
                        // The setter ignores 80 once a different port is known, so the check below
                        // reads the value that was kept.
                        WebPort = int.Parse(portMatch.Groups[1].Value);

                        if (WebPort != DEFAULT_HTTP_PORT)
                        {
                            // Any non-empty HTTP text wins over the Telnet banner, including the
                            // 'Unknown' plus FW form.
                            var httpInfo = await GetInfoFromHttp(ipAddress);
                            if (!string.IsNullOrEmpty(httpInfo))
                            {
                                return httpInfo;
                            }
                        }
                    }

                    if (firmwareMatch.Success)
                    {
                        return firmwareMatch.Groups[1].Value;
                    }

                    // Try to extract software version without device section
                    string softwarePattern = @"Software version\s+(\S+)";
                    var softwareMatch = Regex.Match(response, softwarePattern, RegexOptions.IgnoreCase);
                    // Used only for devices with a listed MAC prefix; other devices without a
                    // banner return '?'.
                    if (softwareMatch.Success && IsLantronixDevice)
                    {
                        string version = softwareMatch.Groups[1].Value;
                        var deviceName = await TryResolveDeviceNameAsync(ipAddress);
                        return string.IsNullOrEmpty(deviceName)
                            ? $"Unknown {version}"
                            : $"{deviceName} {version}";
                    }

                    return "?";
                }
            }
            catch (IOException ex)
            {
                DeviceLogger.Warning("Telnet.Identify", $"Device IP={ipAddress}; I/O failure: {ex.Message}");
                return "?";
            }
            catch (SocketException ex)
            {
                DeviceLogger.Warning("Telnet.Identify", $"Device IP={ipAddress}; socket error={ex.SocketErrorCode}: {ex.Message}");
                return "?";
            }
            catch (Exception ex)
            {
                // Any other exception is logged at Info level and treated as no result.
                DeviceLogger.Info("Telnet.Identify", $"Device IP={ipAddress}; detection ended: {ex.GetType().Name}: {ex.Message}");
                return "?";
            }
        }

        /// <summary>
        /// Standard dispose pattern; SuppressFinalize skips the finalizer once managed cleanup has
        /// run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls do nothing because of _disposed. Managed cleanup disposes the semaphore,
        /// zeroes the packet bytes before dropping the reference, and drops the endpoint. IPAddress
        /// stays readable for the log line and for the message from ThrowIfDisposed. When called
        /// from the finalizer, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                try
                {
                    _initializeSemaphore?.Dispose();
                }
                catch (Exception ex)
                {
                    DeviceLogger.Warning("DataItem.Dispose", $"Error disposing semaphore: {ex.Message}");
                }
                if (Data != null)
                {
                    Array.Clear(Data, 0, Data.Length);
                    Data = null;
                }
                EndPoint = null;
                DeviceLogger.Trace("DataItem.Dispose", $"Disposed device: {IPAddress}");
            }
            _disposed = true;
        }

        ~DataItem()
        {
            Dispose(false);
        }

        private void ThrowIfDisposed()
        {
            // Called at the start of InitializeAsync, before it waits on the semaphore that
            // Dispose disposes.
            if (_disposed) throw new ObjectDisposedException(nameof(DataItem), "Cannot access disposed DataItem for " + IPAddress);
        }
    }
}
