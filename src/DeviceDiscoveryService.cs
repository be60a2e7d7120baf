/*
 * Finds devices on the local network over UDP port 30718 and sets their addresses. Initialize
 * binds a UdpClient to the chosen local address and starts ListenUdpReplies on a background task,
 * and SendSearchBroadcast and SendSetIpBroadcastAsync send broadcasts whose replies that listener
 * handles. Discovery replies are recorded in _observations and passed to the host through the
 * GetDeviceByIp and TryAddOrUpdateDevice delegates and the DeviceDiscovered event. Set-IP
 * acknowledgements complete _ipAssignmentTcs, which SendSetIpBroadcastAsync awaits. Close stops
 * the listener and frees the port, and Initialize calls it before binding again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace SolteRia
{
    public class DeviceDiscoveryService : IDisposable
    {
        // Constants
        public const int UDP_PORT = 30718;
        /// <summary>
        /// Also limits how long the blocking Receive in ListenUdpReplies waits. With no traffic it
        /// throws a TimedOut SocketException every 6000 ms, which the loop ignores, so the
        /// cancellation flag is checked again at least that often.
        /// </summary>
        public const int UDP_RECEIVE_TIMEOUT = 6000;
        public const int TCP_CONNECT_TIMEOUT = 5000;

        // Private fields
        private readonly object _observationLock = new object();
        /// <summary>
        /// Keyed by "address/MAC", so each pair keeps one entry holding its latest time. One IP
        /// that answers with two MACs gets two entries, which IsStillObserved treats as ambiguous.
        /// SendSearchBroadcast clears it and the listener thread fills it, so all access goes
        /// through _observationLock.
        /// </summary>
        private readonly Dictionary<string, DiscoveryObservation> _observations = new Dictionary<string, DiscoveryObservation>();
        private UdpClient _udpClient;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _udpListeningTask;
        private bool _disposed = false;

        // State tracking for IP assignment responses
        private TaskCompletionSource<(bool success, string message)> _ipAssignmentTcs;
        private PhysicalAddress _expectedMacAddress;
        private IPAddress _expectedIpAddress;

        // Dependencies assigned via properties
        public Func<IPAddress> GetSelectedNetworkInterfaceIP { get; set; }
        public Func<string, DataItem> GetDeviceByIp { get; set; }
        public Func<DataItem, bool> TryAddOrUpdateDevice { get; set; }
        public UdpClient UdpClient => _udpClient;

        internal DiscoveryObservation[] GetDiscoveryObservations()
        {
            lock (_observationLock)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while the
                // listener keeps recording.
                return _observations.Values.ToArray();
            }
        }

        /// <summary>
        /// True only when exactly one reply for request.DeviceIp arrived in the last 30 seconds and
        /// its MAC matches request.DeviceMac. No recent reply, or several MACs for that IP, gives
        /// false.
        /// </summary>
        internal bool IsStillObserved(ArpRepairRequest request)
        {
            DiscoveryObservation[] matches = GetDiscoveryObservations()
                .Where(item => item.Address.ToString() == request.DeviceIp
                    && DateTime.UtcNow - item.LastSeen < TimeSpan.FromSeconds(30))
                .ToArray();
            return matches.Length == 1
                && ArpMismatchService.SameMac(ArpMismatchService.FormatMac(matches[0].Mac), request.DeviceMac);
        }

        /// <summary>
        /// Reads the sender's MAC from bytes 24–29 of a discovery reply, so packet must be at least
        /// 30 bytes; the listener checks this before calling. A repeat reply from the same address
        /// and MAC overwrites the entry with a new timestamp.
        /// </summary>
        internal void RecordObservation(IPAddress address, byte[] packet)
        {
            byte[] macBytes = new byte[6];
            Array.Copy(packet, 24, macBytes, 0, macBytes.Length);
            PhysicalAddress mac = new PhysicalAddress(macBytes);
            lock (_observationLock)
                _observations[address + "/" + mac] = new DiscoveryObservation(address, mac, DateTime.UtcNow);
        }

        // Public events
        public event Action<DataItem, bool> DeviceDiscovered; // bool isUpdate
        public event Action<string> SocketError; // string errorMessage

        /// <summary>
        /// Initializes the UDP client and binds to the selected interface.
        /// </summary>
        /// <param name="localIpAddress">The selected IP address to bind to.</param>
        /// <param name="interfaceName">The selected network interface name.</param>
        /// <returns>True if bound successfully, false otherwise.</returns>
        public bool Initialize(IPAddress localIpAddress, string interfaceName)
        {
            if (localIpAddress == null)
            {
                throw new ArgumentNullException(nameof(localIpAddress), "Selected IP address cannot be null.");
            }

            // Disposes any earlier client and token source, so the old listener exits and the port
            // is released before it is bound again.
            Close(); // Cleanup previous resources if any

            _cancellationTokenSource = new CancellationTokenSource();
            
            var localEp = new IPEndPoint(localIpAddress, UDP_PORT);
            try
            {
                // Binds to the chosen interface address rather than Any. If the bind throws a
                // SocketException, the method returns false, keeps the new token source and starts
                // no listener.
                _udpClient = new UdpClient(localEp);
            }
            catch (SocketException)
            {
                return false;
            }

            _udpClient.Client.ReceiveTimeout = UDP_RECEIVE_TIMEOUT;

            // Start listening asynchronously
            var client = _udpClient;
            // The client and token are copied into locals, so the listener keeps the instance it
            // started with even after Close sets _udpClient to null.
            var token = _cancellationTokenSource.Token;
            _udpListeningTask = Task.Run(() => ListenUdpReplies(client, token));
            NetworkTask.ObserveCompletion(_udpListeningTask, "UDP discovery listener");
            
            return true;
        }

        /// <summary>
        /// Sends the broadcast search request (4-byte packet)
        /// </summary>
        public void SendSearchBroadcast(string debugMessage = null)
        {
            // Does nothing before a successful Initialize or after Close.
            if (_udpClient == null) return;
            // Clearing first means the observations reflect only replies to this search.
            lock (_observationLock)
                _observations.Clear();

            byte[] searchPacket = new byte[] { 0x00, 0x00, 0x00, 0xF6 };
            _udpClient.EnableBroadcast = true;
            _udpClient.Send(searchPacket, searchPacket.Length, new IPEndPoint(IPAddress.Broadcast, UDP_PORT));
        }

        /// <summary>
        /// Assigns a static IP address to a device given its MAC address using a UDP broadcast packet.
        /// Returns (Success, Message).
        /// </summary>
        public async Task<(bool success, string message)> SendSetIpBroadcastAsync(PhysicalAddress mac, IPAddress ip, IPAddress mask)
        {
            if (_udpClient == null) return (false, "UDP client not initialized.");

            // Setup state
            _expectedMacAddress = mac;
            // Set before the completion source and the send, so the listener can match a reply
            // that arrives immediately.
            _expectedIpAddress = ip;

            // Layout: bytes 0–4 header, 5–10 MAC, 11–14 IPv4 address, 15–18 mask, 19 checksum. A
            // 6-byte MAC and an IPv4 address and mask are expected to fit it.
            byte[] packet = new byte[20];
            packet[0] = 0x00;
            packet[1] = 0x00;
            packet[2] = 0x01; // Code for set IP
            packet[3] = 0xF8;
            packet[4] = 0x01;

            byte[] macBytes = mac.GetAddressBytes();
            Array.Copy(macBytes, 0, packet, 5, macBytes.Length);

            byte[] ipBytes = ip.GetAddressBytes();
            Array.Copy(ipBytes, 0, packet, 11, ipBytes.Length);

            byte[] maskBytes = mask.GetAddressBytes();
            Array.Copy(maskBytes, 0, packet, 15, maskBytes.Length);

            // Byte 19 is still zero here, so the checksum over all 20 bytes equals the checksum
            // over bytes 0–18.
            packet[19] = CalculateChecksum(packet);

            _udpClient.EnableBroadcast = true;
            
            // Setup TCS to wait for response from ListenUdpReplies
            _ipAssignmentTcs = new TaskCompletionSource<(bool success, string message)>();
            
            // The completion source is created before this send so a fast reply is not missed. A
            // second call replaces it, and the listener then completes only the newest one.
            await _udpClient.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, UDP_PORT));

            // Wait 10s for a response, else timeout and return error
            var delayTask = Task.Delay(10000);
            // Whichever finishes first decides the result, and the delay is not cancelled when a
            // reply wins.
            var completedTask = await Task.WhenAny(_ipAssignmentTcs.Task, delayTask);
            
            if (completedTask == _ipAssignmentTcs.Task)
            {
                // Reading Result does not block here because the task has already completed.
                return _ipAssignmentTcs.Task.Result;
            }
            else
            {
                // This class only ever sets a success result, so a missing or non-matching reply
                // always ends here after 10 seconds.
                return (false, "Timeout waiting for response. The device may have disabled IP address changes after 5 minutes since power-up.");
            }
        }

        /// <summary>
        /// Configures the IP address of a Lantronix device.
        /// </summary>
        public async Task<(bool success, string message, bool usedTrick, bool looksLikeReboot)> SendLantronixSetIpAsync(
            System.Net.NetworkInformation.PhysicalAddress mac,
            System.Net.IPAddress ip,
            System.Net.IPAddress mask,
            System.Net.IPAddress gateway = null,
            System.Net.IPAddress currentIp = null,
            bool allowArpFallback = true,
            bool allowElevation = true)
        {
            if (mac == null) throw new ArgumentNullException(nameof(mac));
            if (ip == null) throw new ArgumentNullException(nameof(ip));
            if (mask == null) throw new ArgumentNullException(nameof(mask));
            // A missing gateway is sent as 0.0.0.0.
            if (gateway == null) gateway = IPAddress.Parse("0.0.0.0");

            // Hands the whole operation to the configurator, passing the selected interface
            // address, or null if GetSelectedNetworkInterfaceIP is unset.
            return await Lantronix.LantronixIpConfigurator.ConfigureLantronixIpWithFallbackAsync(
                mac, currentIp, ip, mask, gateway, allowArpFallback, allowElevation,
                GetSelectedNetworkInterfaceIP?.Invoke()).ConfigureAwait(false);
        }

        /// <summary>
        /// Calculates the checksum for the UDP packet.
        /// </summary>
        public static byte CalculateChecksum(byte[] data, bool skipByte = false, int skipByteIndex = -1)
        {
            // The byte sum wraps modulo 256, and the result is 0xFF minus that sum. For example,
            // bytes 0x01 and 0x02 sum to 0x03, which gives 0xFC. With skipByte and no index the
            // last byte is left out, so a checksum stored at the end can be checked against the
            // rest.
            byte sum = 0;
            if (skipByte && skipByteIndex == -1) skipByteIndex = data.Length - 1;

            for (int i = 0; i < data.Length; i++)
            {
                if (skipByte && i == skipByteIndex) continue;
                sum += data[i];
            }
            return (byte)(0xFF - sum);
        }

        /// <summary>
        /// Calculates the prefix length (leading one bits) of the subnet mask.
        /// </summary>
        public static byte CalculatePrefixLength(IPAddress mask)
        {
            if (mask == null) return 24;

            byte[] maskBytes = mask.GetAddressBytes();
            Array.Reverse(maskBytes);
            uint maskBits = BitConverter.ToUInt32(maskBytes, 0);

            int prefixLength = 0;
            for (int i = 31; i >= 0; i--)
            {
                if ((maskBits & (1 << i)) == 0) break;
                prefixLength++;
            }
            return (byte)prefixLength;
        }

        // --- Internal Methods ---

        private void ListenUdpReplies(UdpClient client, CancellationToken cancellationToken)
        {
            // Reused for every Receive, which overwrites it with the sender of each datagram.
            var remoteEp = new IPEndPoint(IPAddress.Any, UDP_PORT);
            var localIpBind = GetSelectedNetworkInterfaceIP?.Invoke();

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Blocks until a datagram arrives, the receive timeout runs out or Close shuts
                    // the socket.
                    byte[] data = client.Receive(ref remoteEp);
                    
                    // Drops a datagram that arrived while Close was running.
                    if (cancellationToken.IsCancellationRequested) break;

                    // Check for response to IP assignment (12 bytes, type 2)
                    if (data.Length == 12 && data[3] == 0xF8 && data[4] == 0x02)
                    {
                        if (data.Length >= 12)
                        {
                            byte checksum = CalculateChecksum(data, skipByte: true, skipByteIndex: 11);
                            if (checksum == data[11])
                            {
                                if (_ipAssignmentTcs != null && !_ipAssignmentTcs.Task.IsCompleted)
                                {
                                    byte[] respMac = new byte[6];
                                    Array.Copy(data, 5, respMac, 0, 6);
                                    var responseMacAddress = new PhysicalAddress(respMac);

                                    if (responseMacAddress.Equals(_expectedMacAddress))
                                    {
                                        _ipAssignmentTcs.TrySetResult((true, "Address assigned successfully."));
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    // Lantronix confirmation packet: 0x0000 0x00FB <MAC> 0x000000000000
                    if (data.Length >= 12 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00 && data[3] == 0xFB)
                    {
                        if (_ipAssignmentTcs != null && !_ipAssignmentTcs.Task.IsCompleted)
                        {
                            byte[] respMac = new byte[6];
                            System.Array.Copy(data, 4, respMac, 0, 6);
                            var responseMacAddress = new PhysicalAddress(respMac);
                            if (responseMacAddress.Equals(_expectedMacAddress))
                            {
                                _ipAssignmentTcs.TrySetResult((true, "Lantronix device acknowledged IP configuration."));
                                continue;
                            }
                        }
                    }
                    // Check if it's a discovery response (at least 30 bytes, type 0xF7)
                    else if (data.Length >= 30 && data[3] == 0xF7)
                    {
                        RecordObservation(remoteEp.Address, data);
                        string ipString = remoteEp.Address.ToString();
                        var existingItem = GetDeviceByIp?.Invoke(ipString);

                        if (existingItem != null)
                        {
                            byte[] responseMac = new byte[6];
                            Array.Copy(data, 24, responseMac, 0, responseMac.Length);
                            // When a known IP answers with a different MAC, only a warning is
                            // logged, and the stored device keeps its identity and data.
                            if (!ArpMismatchService.SameMac(existingItem.MACAddress, BitConverter.ToString(responseMac)))
                            {
                                DeviceLogger.Warning("Discovery", $"Possible IP conflict at {ipString}: multiple MAC addresses. Existing identification retained.");
                                continue;
                            }

                            // Refreshes the raw reply and timestamp and notifies handlers on this
                            // listener thread. It then starts full initialization without awaiting
                            // it, so the receive loop is not held up.
                            existingItem.Data = data;
                            existingItem.LastSeen = DateTime.Now;
                            DeviceDiscovered?.Invoke(existingItem, true);
                            Task.Run(() => InitializeDiscoveredDeviceAsync(existingItem));
                        }
                        else
                        {
                            var newItem = new DataItem(data, remoteEp);
                            // A new device is announced and initialized only when the host accepts
                            // it; with no delegate set it is dropped.
                            if (TryAddOrUpdateDevice?.Invoke(newItem) == true)
                            {
                                DeviceDiscovered?.Invoke(newItem, true);
                                Task.Run(() => InitializeDiscoveredDeviceAsync(newItem));
                            }
                        }
                    }
                }
                catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
                {
                    // Close cancels first and then shuts down the socket, so the exceptions this
                    // causes end the loop instead of being reported.
                    break;
                }
                catch (SocketException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (SocketException ex)
                {
                    // Receive timeouts are the normal idle case. Other socket errors are reported,
                    // and the loop keeps listening.
                    if (ex.SocketErrorCode != System.Net.Sockets.SocketError.TimedOut)
                        SocketError?.Invoke(ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread, and nothing awaits it, so failures are logged rather than
        /// rethrown. The DeviceDiscovered call with false, which also runs on that thread, follows
        /// a completed initialization.
        /// </summary>
        private async Task InitializeDiscoveredDeviceAsync(DataItem item)
        {
            try
            {
                await item.InitializeAsync(false);
                DeviceDiscovered?.Invoke(item, false); // Signal manual refresh UI
            }
            catch (Exception ex)
            {
                DeviceLogger.Error("DeviceDiscoveryService.InitializeDiscoveredDeviceAsync",
                    $"Device initialization failed for {item.IPAddress}.", ex);
            }
        }

        public void Close()
        {
            // Cancelling first makes the listener treat the exceptions from the shutdown below as
            // a stop request.
            _cancellationTokenSource?.Cancel();
            
            // Explicitly close and dispose UDP client to unblock blocking Receive()
            if (_udpClient != null)
            {
                try
                {
                    if (_udpClient.Client != null)
                    {
                        // Shutdown and Close unblock a Receive in progress. Each step swallows its
                        // own errors, so Close can run repeatedly or on a partly torn-down client.
                        try { _udpClient.Client.Shutdown(SocketShutdown.Both); } catch { }
                    }
                }
                catch { }

                try { _udpClient.Close(); } catch { }
                try { _udpClient.Dispose(); } catch { }
                _udpClient = null;
            }

            if (_cancellationTokenSource != null)
            {
                try { _cancellationTokenSource.Dispose(); } catch { }
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Call after Close to wait until the listener has exited. Any exception from the listener
        /// is swallowed.
        /// </summary>
        public async Task WaitForListeningTaskAsync()
        {
            if (_udpListeningTask != null)
            {
                try
                {
                    await _udpListeningTask;
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // _disposed makes repeated Dispose calls do nothing, though Close can still be called
            // directly at any time.
            if (!_disposed)
            {
                if (disposing)
                {
                    Close();
                }
                _disposed = true;
            }
        }
    }
}
