using SolteRia;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolteRia.Lantronix
{
    /// <summary>
    /// Assigns an IPv4 address to a Lantronix embedded module.
    ///
    /// - Discovery: UDP broadcast to port 30718 carrying the 4-byte probe
    ///   00 00 00 F6. The device replies with a frame starting 00 00 00 F7,
    ///   at least 30 bytes long. The MAC sits at offset 24..29.
    ///
    /// - IP set: the host
    ///     1) queries the device's configuration frame with 00 00 00 F8 and
    ///        expects a reply starting 00 00 00 F9 of at least 124 bytes,
    ///     2) patches bytes 0..3 with 00 00 00 FD, bytes 4..7 with the IP,
    ///        byte 10 with the number of host bits and bytes 16..19 with the gateway,
    ///     3) sends the patched frame to the device's current IP:30718 and
    ///        expects an acknowledgement starting 00 00 00 FB.
    ///
    /// - If the device's current IP is not reachable from the selected interface,
    ///   a temporary static ARP entry can be used to deliver the frame to the new IP.
    /// </summary>
    internal static class LantronixIpConfigurator
    {
        internal static PhysicalAddress CopyMac(PhysicalAddress mac)
            => new PhysicalAddress(mac.GetAddressBytes());

        private sealed class DeviceInfo
        {
            public PhysicalAddress Mac { get; set; }
            public IPAddress Ip { get; set; }
        }

        private sealed class SetIpResult
        {
            public SetIpStatus Status { get; set; }
            public string Message { get; set; }
        }

        private enum SetIpStatus
        {
            Failed,
            Confirmed,
            SentButNotVerifiable
        }

        private static readonly System.Threading.SemaphoreSlim ArpOperationLock = ArpMismatchService.OperationLock;

        private const int DiscoveryPort = 30718;
        private const int ConfigPort    = 30718;
        private const int MaxFrame      = 512;  // generous upper bound for any single datagram

        // Search query header sent as the broadcast discovery probe.
        private static readonly byte[] SearchQueryHeader =
            { 0x00, 0x00, 0x00, 0xF6 };

        // Reply header of a device-side F7 search reply.
        private static readonly byte[] SearchReplyHeader =
            { 0x00, 0x00, 0x00, 0xF7 };

        // IP config packet type bytes:
        //   FD new configuration send
        //   FB acknowledgement of the new configuration
        //   F8 configuration query
        //   F9 configuration query reply
        private static readonly byte[] SetIpSetHeader   = { 0x00, 0x00, 0x00, 0xFD };
        private static readonly byte[] SetIpSetAckHeader = { 0x00, 0x00, 0x00, 0xFB };
        private static readonly byte[] SetIpQueryHeader = { 0x00, 0x00, 0x00, 0xF8 };
        private static readonly byte[] SetIpQueryReplyHeader = { 0x00, 0x00, 0x00, 0xF9 };

        // Minimum size of the IP-config frame.
        private const int SetIpPacketSize = 124;

        // Minimum size of a search reply.
        private const int SearchReplySize = 30;

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static byte[] BuildDiscoveryProbe()
        {
            // Broadcast probe: just the search-header bytes. No body needed.
            return (byte[])SearchQueryHeader.Clone();
        }

        private static bool StartsWith(byte[] data, byte[] header)
        {
            if (data == null || header == null) return false;
            if (data.Length < header.Length) return false;
            for (int i = 0; i < header.Length; i++)
                if (data[i] != header[i]) return false;
            return true;
        }

        private static string ByteArrayToHex(byte[] data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            return string.Join("-", data.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Validates that the given IP address belongs to an active local network interface.
        /// Returns the validated IP or null if invalid.
        /// </summary>
        private static IPAddress ValidateLocalIp(IPAddress localIp)
        {
            if (localIp == null)
                return null;

            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;

                    var props = nic.GetIPProperties();
                    foreach (var ip in props.UnicastAddresses)
                    {
                        if (ip.Address.Equals(localIp))
                            return localIp;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Discovery
        // ------------------------------------------------------------------
        private static DeviceInfo ParseDiscoveryFrame(byte[] payload, IPAddress srcIp)
        {
            if (payload == null || payload.Length < SearchReplySize) return null;
            if (!StartsWith(payload, SearchReplyHeader)) return null;
            // Defensive size check - F7 reply should be >=30 bytes.
            if (payload.Length < SearchReplySize) return null;

            var macBytes = new byte[6];
            System.Buffer.BlockCopy(payload, 24, macBytes, 0, 6);
            return new DeviceInfo
            {
                Mac = new PhysicalAddress(macBytes),
                Ip  = srcIp
            };
        }

        /// <summary>
        /// Attempts to locate a device responding from its CURRENT IP by broadcasting on port
        /// 30718 and reading the reply within the given timeout.
        /// </summary>
        private static async Task<DeviceInfo> DiscoverDeviceByMacAsync(
            PhysicalAddress mac,
            TimeSpan timeout,
            int retries,
            IPAddress localIp = null)
        {
            if (mac == null) throw new ArgumentNullException(nameof(mac));

            var target = LantronixIpConfigurator.CopyMac(mac);
            var validatedLocalIp = ValidateLocalIp(localIp);

            try
            {
                using (var udp = new UdpClient(new IPEndPoint(validatedLocalIp ?? IPAddress.Any, 0)))
                {
                    udp.EnableBroadcast = true;
                    byte[] probe = BuildDiscoveryProbe();

                    for (int attempt = 0; attempt < retries; attempt++)
                    {
                        await udp.SendAsync(
                                probe, probe.Length,
                                new IPEndPoint(IPAddress.Broadcast, DiscoveryPort))
                            .ConfigureAwait(false);

                        var end = DateTime.UtcNow + timeout;
                        while (DateTime.UtcNow < end)
                        {
                            TimeSpan remaining = end - DateTime.UtcNow;
                            if (remaining <= TimeSpan.Zero) break;
                            udp.Client.ReceiveTimeout = (int)Math.Ceiling(remaining.TotalMilliseconds);
                            var ep = new IPEndPoint(IPAddress.Any, 0);
                            try
                            {
                                byte[] payload = udp.Receive(ref ep);
                                var dev = ParseDiscoveryFrame(payload, ep.Address);
                                if (dev == null) continue;
                                if (LantronixIpConfigurator.CopyMac(dev.Mac).Equals(target))
                                    return dev;
                            }
                            catch (SocketException) { break; }
                        }
                    }
                }
            }
            catch (SocketException)
            {
                return null;
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Query current IP configuration (unicast to current IP:30718)
        // ------------------------------------------------------------------
        private static async Task<byte[]> QuerySetIpConfigAsync(
            IPAddress hostIp, TimeSpan timeout, IPAddress localIp = null)
        {
            if (hostIp == null) throw new ArgumentNullException(nameof(hostIp));

            var validatedLocalIp = ValidateLocalIp(localIp);

            try
            {
                using (var udp = new UdpClient(new IPEndPoint(validatedLocalIp ?? IPAddress.Any, 0)))
                {
                    await udp.SendAsync(
                            SetIpQueryHeader, SetIpQueryHeader.Length,
                            new IPEndPoint(hostIp, ConfigPort))
                        .ConfigureAwait(false);

                    var end = DateTime.UtcNow + timeout;
                    while (DateTime.UtcNow < end)
                    {
                        TimeSpan remaining = end - DateTime.UtcNow;
                        if (remaining <= TimeSpan.Zero) break;
                        udp.Client.ReceiveTimeout = (int)Math.Ceiling(remaining.TotalMilliseconds);
                        var ep = new IPEndPoint(IPAddress.Any, 0);
                        try
                        {
                            byte[] payload = udp.Receive(ref ep);
                            if (!ep.Address.Equals(hostIp)) continue;
                            if (!StartsWith(payload, SetIpQueryReplyHeader)) continue;
                            if (payload.Length < SetIpPacketSize) continue;
                            return payload;
                        }
                        catch (SocketException) { break; }
                    }
                }
            }
            catch (SocketException)
            {
                return null;
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Build patched new-IP frame from the frame read from the device.
        // ------------------------------------------------------------------
        private static byte[] ModifyIpConfigFrame(
            byte[] existingFrame,
            IPAddress newIp,
            IPAddress subnetMask,
            IPAddress gateway)
        {
            if (existingFrame == null)     throw new ArgumentNullException(nameof(existingFrame));
            if (newIp == null)              throw new ArgumentNullException(nameof(newIp));
            if (subnetMask == null)        throw new ArgumentNullException(nameof(subnetMask));
            if (gateway == null)           throw new ArgumentNullException(nameof(gateway));

            var frame = new byte[existingFrame.Length];
            Buffer.BlockCopy(existingFrame, 0, frame, 0, existingFrame.Length);

            // char[0..3] = 00 00 00 FD (new config send)
            Buffer.BlockCopy(SetIpSetHeader, 0, frame, 0, 4);
            Buffer.BlockCopy(newIp.GetAddressBytes(), 0, frame, 4, 4);

            // Subnet mask -> number of host bits, stored at offset 10.
            // Counts the leading one bits of the mask.
            uint maskBits = BitConverter.ToUInt32(subnetMask.GetAddressBytes().Reverse().ToArray(), 0);
            int prefix = 0;
            for (int i = 31; i >= 0; i--)
            {
                if ((maskBits & (1u << i)) == 0) break;
                prefix++;
            }
            frame[10] = (byte)(32 - prefix);

            Buffer.BlockCopy(gateway.GetAddressBytes(), 0, frame, 16, 4);

            // All other bytes are preserved exactly as read from the device.
            return frame;
        }

        // ------------------------------------------------------------------
        // Send config directly to the device's current IP
        // ------------------------------------------------------------------
        private static async Task<SetIpResult> SetDeviceIpAsync(
            IPAddress hostIp,
            IPAddress newIp,
            IPAddress subnetMask,
            IPAddress gateway,
            TimeSpan timeout,
            bool newIpIsLocal,
            IPAddress localIp = null)
        {
            if (hostIp == null) throw new ArgumentNullException(nameof(hostIp));

            byte[] existing = await QuerySetIpConfigAsync(hostIp, TimeSpan.FromSeconds(2), localIp)
                .ConfigureAwait(false);
            if (existing == null)
            {
                return new SetIpResult
                {
                    Status = SetIpStatus.Failed,
                    Message =
                        "Nepodařilo se načíst konfiguraci zařízení. Nastavení nebylo změněno, aby nedošlo k přepsání neznámých parametrů zařízení."
                };
            }

            byte[] frame = ModifyIpConfigFrame(existing, newIp, subnetMask, gateway);

            var validatedLocalIp = ValidateLocalIp(localIp);
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(validatedLocalIp ?? IPAddress.Any, 0)))
                {
                    int sent = await udp.SendAsync(
                            frame, frame.Length, new IPEndPoint(hostIp, ConfigPort))
                        .ConfigureAwait(false);
                    if (sent != frame.Length)
                    {
                        return new SetIpResult
                        {
                            Status = SetIpStatus.Failed,
                            Message = "Konfigurační paket se nepodařilo celý odeslat."
                        };
                    }

                    var end = DateTime.UtcNow + timeout;
                    while (DateTime.UtcNow < end)
                    {
                        TimeSpan remaining = end - DateTime.UtcNow;
                        if (remaining <= TimeSpan.Zero) break;
                        udp.Client.ReceiveTimeout = (int)Math.Ceiling(remaining.TotalMilliseconds);
                        var ep = new IPEndPoint(IPAddress.Any, 0);
                        try
                        {
                            byte[] reply = udp.Receive(ref ep);
                            if (StartsWith(reply, SetIpSetAckHeader))
                            {
                                return new SetIpResult
                                {
                                    Status = SetIpStatus.Confirmed,
                                    Message = "IP adresa byla zařízením potvrzena."
                                };
                            }
                        }
                        catch (SocketException) { break; }
                    }

                    if (!newIpIsLocal)
                    {
                        // No ACK is not proof of failure when the new IP belongs to another
                        // subnet — the reply is correctly unroutable from this host. The
                        // device likely applied the change; the user can verify by
                        // connecting to the target network and re-scanning.
                        return new SetIpResult
                        {
                            Status = SetIpStatus.SentButNotVerifiable,
                            Message =
                                "Nastavení IP adresy bylo do zařízení odesláno. "
                                + "Zařízení nyní není z tohoto počítače dostupné, což je očekávané, "
                                + "protože nová IP adresa patří do jiné sítě. "
                                + "Pro ověření připojte počítač do cílové sítě a spusťte nové vyhledávání zařízení."
                        };
                    }
                }
            }
            catch (SocketException ex)
            {
                return new SetIpResult
                {
                    Status = SetIpStatus.Failed,
                    Message = "Nepodařilo se odeslat nastavení IP adresy: " + ex.Message
                };
            }

            return new SetIpResult
            {
                Status = SetIpStatus.Failed,
                Message = "Zařízení nepotvrdilo přijetí nového nastavení IP adresy."
            };
        }

        // ------------------------------------------------------------------
        // Local network interface helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Determines whether <paramref name="targetIp"/> is on the same subnet as the local interface.
        /// </summary>
        private static bool IsIpReachableLocally(IPAddress targetIp, IPAddress localIp, IPAddress localMask)
        {
            if (targetIp == null || localIp == null || localMask == null) return false;

            var targetBytes = targetIp.GetAddressBytes();
            var localBytes = localIp.GetAddressBytes();
            var maskBytes = localMask.GetAddressBytes();

            for (int i = 0; i < 4; i++)
            {
                if ((targetBytes[i] & maskBytes[i]) != (localBytes[i] & maskBytes[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets local network interface info for the given local IP.
        /// Validates that the local IP is still assigned to an active interface.
        /// </summary>
        /// <returns>Tuple of (localIp, localMask) or (null, null) if not found.</returns>
        private static (IPAddress localIp, IPAddress localMask) GetLocalNetworkInfo(IPAddress selectedLocalIp)
        {
            if (selectedLocalIp == null)
                return (null, null);

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        IPInterfaceProperties ipProps = ni.GetIPProperties();
                        foreach (UnicastIPAddressInformation ip in ipProps.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                if (ip.Address.Equals(selectedLocalIp))
                                    return (ip.Address, ip.IPv4Mask);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return (null, null);
        }

        /// <summary>
        /// Configures a Lantronix device IP address.
        ///
        /// Protocol:
        /// 1. Attempts configuration via the current unicast IP if it is on the local subnet.
        /// 2. Re-discovers device by MAC and tries again if first attempt failed.
        /// 3. Does NOT use ARP trick (that's handled elsewhere).
        /// </summary>
        public static async Task<(bool success, string message, bool sentButNotVerifiable)> ConfigureLantronixIpAsync(
            PhysicalAddress mac,
            IPAddress currentIp,
            IPAddress newIp,
            IPAddress subnetMask,
            IPAddress gateway,
            IPAddress localIp = null)
        {
            if (mac == null) throw new ArgumentNullException(nameof(mac));
            if (newIp == null) throw new ArgumentNullException(nameof(newIp));
            if (subnetMask == null) throw new ArgumentNullException(nameof(subnetMask));
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));

            var (routeLocalIp, routeLocalMask) = GetLocalNetworkInfo(localIp);
            if (routeLocalIp == null || routeLocalMask == null)
            {
                return (false, "Vybrané síťové rozhraní již není dostupné. Vyberte aktivní rozhraní a operaci opakujte.", false);
            }

            bool newIpIsLocal = IsIpReachableLocally(newIp, routeLocalIp, routeLocalMask);

            // Attempt 1: if currentIp is routable from the selected PC interface,
            // send directly. Otherwise use the normal MAC-based discovery path.
            bool currentIpIsLocal = currentIp != null
                                    && IsIpReachableLocally(currentIp, routeLocalIp, routeLocalMask);

            if (currentIpIsLocal)
            {
                SetIpResult result = await SetDeviceIpAsync(currentIp, newIp, subnetMask, gateway, TimeSpan.FromSeconds(2), newIpIsLocal, localIp).ConfigureAwait(false);
                if (result.Status != SetIpStatus.Failed)
                {
                    return (true, result.Message, result.Status == SetIpStatus.SentButNotVerifiable);
                }
                // Attempt 1 failed — device may have been moved to new IP by a previous
                // partially-confirmed attempt, so try discovery by MAC.
            }

            // Attempt 2: discover device by MAC and try again with its reported IP.
            DeviceInfo device = await DiscoverDeviceByMacAsync(mac, TimeSpan.FromSeconds(2), 2, localIp).ConfigureAwait(false);
            if (device != null)
            {
                if (IsIpReachableLocally(device.Ip, routeLocalIp, routeLocalMask))
                {
                    SetIpResult result = await SetDeviceIpAsync(device.Ip, newIp, subnetMask, gateway, TimeSpan.FromSeconds(2), newIpIsLocal, localIp).ConfigureAwait(false);
                    if (result.Status != SetIpStatus.Failed)
                    {
                        return (true, result.Message, result.Status == SetIpStatus.SentButNotVerifiable);
                    }
                }
                else
                {
                    // Device found but IP is not routable from PC - cannot configure without ARP trick.
                    return (false, "Device found but has IP outside local network. ARP trick required.", false);
                }
            }

            return (false, "IP address configuration failed (device not found or not reachable via unicast).", false);
        }

        // ------------------------------------------------------------------
        // Brute-force IP configuration (ARP trick)
        //
        // When the device's IP is outside the PC's subnet, a static ARP entry
        // mapping newIp to the device MAC makes newIp L2-reachable:
        // add a static ARP entry mapping newIp:deviceMac
        // send the config packet to newIp
        // confirm the device answers discovery from newIp
        // The temporary ARP entry is removed by ForceSetIpByMacAsync.
        // ------------------------------------------------------------------

        /// <summary>
        /// Forces a device IP address to a target IP by adding a temporary ARP entry,
        /// sending the configuration packet, and confirming via re-discovery.
        /// </summary>
        /// <param name="mac">Device MAC address.</param>
        /// <param name="newIp">Desired IP address for the device.</param>
        /// <param name="subnetMask">New subnet mask.</param>
        /// <param name="gateway">New gateway address.</param>
        /// <param name="sendRetries">Number of send attempts.</param>
        /// <param name="confirmTimeout">Max time to wait for device reconfirmation.</param>
        /// <param name="useElevation">Whether to request UAC elevation for ARP modifications.</param>
        /// <returns>Tuple of (success, message, ipWasForced).</returns>
        public static async Task<(bool success, string message, bool ipWasForced)> ForceSetIpByMacAsync(
            PhysicalAddress mac,
            IPAddress newIp,
            IPAddress subnetMask,
            IPAddress gateway,
            int sendRetries = 3,
            TimeSpan? confirmTimeout = null,
            bool useElevation = true,
            IPAddress localIp = null)
        {
            await ArpOperationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                int index = ArpHelper.GetInterfaceIndex(newIp, ValidateLocalIp(localIp));
                if (index == 0)
                    return (false, "The selected network interface is unavailable.", false);

                string context = $"Device MAC: {mac}\r\nRequested device IP: {newIp}\r\nPC local IP: {localIp}\r\nInterface index: {index}";
                await DiagnosticsService.CaptureNetworkSnapshotAsync("Before temporary ARP configuration", context, false).ConfigureAwait(false);
                try
                {
                    if (ArpHelper.GetPersistentEntries(index).ContainsKey(newIp.ToString()))
                        return (false, "The requested IP has a persistent ARP entry. No entry was overwritten.", false);
                    if (ArpHelper.TryGetArpEntry(newIp, index, out var existingMac, out var staticEntry))
                    {
                        string entryType = staticEntry ? "static" : "dynamic";
                        return (false,
                            $"The requested IP already has an ARP entry ({existingMac}, {entryType}). No entry was overwritten. Check for an IP conflict before retrying.",
                            false);
                    }
                }
                catch (Exception ex)
                {
                    DeviceLogger.Error("Lantronix.SetIP", "Cannot inspect the ARP table; no changes made.", ex);
                    return (false, "The ARP table could not be inspected. No changes were made.", false);
                }

                bool temporaryArpCleanupRequired = false;
                var result = (false, "", false);
                string cleanupError;
                try
                {
                    try
                    {
                        result = await ForceSetIpByMacCoreAsync(
                            mac, newIp, subnetMask, gateway, sendRetries, confirmTimeout,
                            useElevation, localIp,
                            beforeAdd: actualIndex =>
                            {
                                if (actualIndex != index ||
                                    localIp != null && ValidateLocalIp(localIp) == null)
                                {
                                    throw new InvalidOperationException(
                                        "The selected network interface changed. No ARP entry was added.");
                                }
                                if (ArpHelper.GetPersistentEntries(index).ContainsKey(newIp.ToString()) ||
                                    ArpHelper.TryGetArpEntry(newIp, index, out _, out _))
                                {
                                    throw new InvalidOperationException(
                                        "An ARP entry appeared before configuration. No entry was overwritten.");
                                }
                            },
                            trackCleanup: required => temporaryArpCleanupRequired = required).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DeviceLogger.Error("Lantronix.SetIP", "ARP configuration failed.", ex);
                        result = (false, "IP configuration failed: " + ex.Message, false);
                    }
                }
                finally
                {
                    try { cleanupError = CleanupTemporaryArp(mac, temporaryArpCleanupRequired, () =>
                    {
                        bool persistent = ArpHelper.GetPersistentEntries(index).ContainsKey(newIp.ToString());
                        var found = ArpHelper.TryGetArpEntry(newIp, index, out var foundMac, out bool isStatic)
                            ? foundMac
                            : (PhysicalAddress)null;
                        return (found, isStatic, persistent);
                    }, () => ArpHelper.DeleteArpEntry(newIp, index),
                       useElevation ? () => ArpHelper.DeleteArpEntryElevated(newIp, index, mac) : (Func<ArpResult>)null); }
                    catch (Exception ex) { cleanupError = ex.Message; }
                    DeviceLogger.Log(cleanupError == null ? DeviceLogger.LogLevel.Info : DeviceLogger.LogLevel.Error,
                        "Lantronix.SetIP",
                        $"ARP cleanup: device IP={newIp}; interface={index}; cleanup required={temporaryArpCleanupRequired}; result={cleanupError ?? "verified"}");
                    await DiagnosticsService.CaptureNetworkSnapshotAsync("After temporary ARP cleanup", context, false).ConfigureAwait(false);
                }
                if (cleanupError != null)
                    return (false, "Device settings may have changed, but temporary ARP cleanup failed: " + cleanupError + "\r\nExport diagnostics before changing the ARP table.", result.Item3);
                DeviceLogger.Info("Lantronix.SetIP", $"Device MAC={mac}, target IP={newIp}, success={result.Item1}: {result.Item2}");
                return result;
            }
            finally
            {
                ArpOperationLock.Release();
            }
        }

        internal static string CleanupTemporaryArp(
            PhysicalAddress expectedMac, bool cleanupRequired,
            Func<(PhysicalAddress Mac, bool IsStatic, bool PersistentPresent)> readState,
            Func<ArpResult> remove, Func<ArpResult> removeElevated)
        {
            if (!cleanupRequired) return null;
            var listed = readState();
            string changed = ChangedCleanupState(listed);
            if (changed != null) return changed;
            if (listed.Mac == null || !listed.IsStatic)
                return null;
            ArpResult current = remove();
            listed = readState();
            changed = ChangedCleanupState(listed);
            if (changed != null) return changed;
            if (listed.Mac == null || !listed.IsStatic) return null;
            if (removeElevated != null)
            {
                current = removeElevated();
                listed = readState();
                changed = ChangedCleanupState(listed);
                if (changed != null) return changed;
                if (listed.Mac == null || !listed.IsStatic) return null;
            }
            return current.Success ? "The temporary static ARP entry is still present." : current.Message;

            string ChangedCleanupState((PhysicalAddress Mac, bool IsStatic, bool PersistentPresent) state)
            {
                if (state.PersistentPresent) return "A persistent ARP entry appeared during configuration. It was not deleted.";
                if (state.Mac != null && !state.Mac.Equals(expectedMac)) return "The ARP mapping changed during configuration. It was not deleted.";
                return null;
            }
        }

        private static async Task<(bool success, string message, bool ipWasForced)> ForceSetIpByMacCoreAsync(
            PhysicalAddress mac,
            IPAddress newIp,
            IPAddress subnetMask,
            IPAddress gateway,
            int sendRetries,
            TimeSpan? confirmTimeout,
            bool useElevation,
            IPAddress localIp,
            Action<int> beforeAdd,
            Action<bool> trackCleanup)
        {
            if (mac == null) throw new ArgumentNullException(nameof(mac));
            if (newIp == null) throw new ArgumentNullException(nameof(newIp));
            if (subnetMask == null) throw new ArgumentNullException(nameof(subnetMask));
            if (gateway == null) throw new ArgumentNullException(nameof(gateway));

            TimeSpan actualConfirmTimeout = confirmTimeout ?? TimeSpan.FromSeconds(10);
            int arpInterfaceIndex = ArpHelper.GetInterfaceIndex(newIp, ValidateLocalIp(localIp));
            if (arpInterfaceIndex == 0)
                return (false, "Nepodařilo se určit síťové rozhraní pro dočasný ARP záznam.", false);

            byte[] existingConfig = null;
            DeviceInfo discoveredDevice = await DiscoverDeviceByMacAsync(mac, TimeSpan.FromSeconds(2), 2, localIp).ConfigureAwait(false);
            if (discoveredDevice != null)
            {
                existingConfig = await QuerySetIpConfigAsync(discoveredDevice.Ip, TimeSpan.FromSeconds(2), localIp).ConfigureAwait(false);
            }

            beforeAdd(arpInterfaceIndex);
            var arpResult = ArpHelper.AddStaticArpEntry(newIp, mac, arpInterfaceIndex);
            trackCleanup(arpResult.CleanupRequired);
            if (!arpResult.Success)
            {
                if (arpResult.ErrorCode == ArpErrorCode.AccessDenied && useElevation)
                {
                    arpResult = ArpHelper.AddStaticArpEntryElevated(newIp, mac, arpInterfaceIndex);
                    trackCleanup(arpResult.CleanupRequired);
                    if (!arpResult.Success)
                    {
                        if (arpResult.ErrorCode == ArpErrorCode.UserCancelled)
                            return (false, "Uživatel odmítl UAC dialog. Pro tuto operaci jsou potřeba administrátorská práva.", true);
                        return (false, "Nepodařilo se přidat ARP záznam: " + arpResult.Message, true);
                    }
                }
                else
                {
                    if (arpResult.ErrorCode == ArpErrorCode.AccessDenied)
                        return (false, "Pro nastavení IP pomocí ARP triku jsou potřeba administrátorská práva.", true);
                    return (false, "Nepodařilo se přidat ARP záznam: " + arpResult.Message, false);
                }
            }

            bool elevationWasUsed = arpResult.Message.Contains("elevated");
            if (!ArpHelper.TryGetArpEntry(newIp, arpInterfaceIndex, out var installedMac, out bool installedStatic) || !installedStatic || !installedMac.Equals(mac))
                return (false, "The temporary ARP mapping could not be verified. No configuration packet was sent.", elevationWasUsed);

            if (existingConfig == null)
            {
                existingConfig = await QuerySetIpConfigAsync(newIp, TimeSpan.FromSeconds(2), localIp).ConfigureAwait(false);
            }

            if (existingConfig == null)
            {
                return (false,
                    "Nepodařilo se načíst konfiguraci zařízení přes dočasný ARP záznam. Nastavení nebylo změněno, aby nedošlo k přepsání neznámých parametrů zařízení.",
                    elevationWasUsed);
            }

            byte[] frame = ModifyIpConfigFrame(existingConfig, newIp, subnetMask, gateway);

            // Send to device's NEW IP
            var validatedLocalIp = ValidateLocalIp(localIp);
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(validatedLocalIp ?? IPAddress.Any, 0)))
                {
                    for (int i = 0; i < sendRetries; i++)
                    {
                        try
                        {
                            await udp.SendAsync(frame, frame.Length, new IPEndPoint(newIp, ConfigPort)).ConfigureAwait(false);
                        }
                        catch (SocketException) { }
                        await Task.Delay(100).ConfigureAwait(false);
                    }
                }
            }
            catch (SocketException ex)
            {
                return (false, "Nepodařilo se vytvořit socket pro komunikaci: " + ex.Message, elevationWasUsed);
            }

            // Confirm: verify device is now at newIp
            DateTime deadline = DateTime.UtcNow + actualConfirmTimeout;
            while (DateTime.UtcNow < deadline)
            {
                var found = await DiscoverDeviceByMacAsync(mac, TimeSpan.FromSeconds(1), 1, localIp).ConfigureAwait(false);
                if (found != null && found.Ip.Equals(newIp))
                    return (true, "IP adresa úspěšně nastavena pomocí ARP triku.", elevationWasUsed);
                await Task.Delay(500).ConfigureAwait(false);
            }

            return (false, "Zařízení neodpovědělo z nové IP adresy v daném časovém limitu.", elevationWasUsed);
        }

        /// <summary>
        /// Overload that tries unicast first, then falls back to ARP trick if needed.
        ///
        /// Protocol:
        /// 1. Try ConfigureLantronixIpAsync (unicast).
        /// 2. If it fails and ARP trick is enabled, try ForceSetIpByMacAsync.
        /// 3. Only clean up the ARP entry if the ARP branch was actually used.
        /// </summary>
        /// <param name="mac">Device MAC address.</param>
        /// <param name="currentIp">Current device IP (or null if unknown).</param>
        /// <param name="newIp">Desired IP address.</param>
        /// <param name="subnetMask">New subnet mask.</param>
        /// <param name="gateway">New gateway address.</param>
        /// <param name="allowArpTrick">Whether ARP trick is allowed.</param>
        /// <param name="allowElevation">Whether UAC elevation is allowed.</param>
        /// <returns>Tuple of (success, message, ipWasForced, sentButNotVerifiable).</returns>
        public static async Task<(bool success, string message, bool ipWasForced, bool sentButNotVerifiable)>
            ConfigureLantronixIpWithFallbackAsync(
                PhysicalAddress mac,
                IPAddress currentIp,
                IPAddress newIp,
                IPAddress subnetMask,
                IPAddress gateway,
                bool allowArpTrick = true,
                bool allowElevation = true,
                IPAddress localIp = null)
        {
            var (routeLocalIp, routeLocalMask) = GetLocalNetworkInfo(localIp);
            if (routeLocalIp == null || routeLocalMask == null)
            {
                return (false, "Vybrané síťové rozhraní již není dostupné. Vyberte aktivní rozhraní a operaci opakujte.", false, false);
            }

            bool newIpIsLocal = IsIpReachableLocally(newIp, routeLocalIp, routeLocalMask);
            bool currentIpIsLocal = currentIp != null && IsIpReachableLocally(currentIp, routeLocalIp, routeLocalMask);

            // First try unicast configuration
            var unicastResult = await ConfigureLantronixIpAsync(
                mac, currentIp, newIp, subnetMask, gateway, localIp).ConfigureAwait(false);
            DeviceLogger.Info("Lantronix.SetIP", $"Device MAC={mac}, current device IP={currentIp}, requested device IP={newIp}, PC local IP={localIp}; standard method success={unicastResult.success}: {unicastResult.message}");

            if (unicastResult.success)
            {
                return (true, unicastResult.message, false, unicastResult.sentButNotVerifiable);
            }

            // Fallback to ARP trick only when:
            //   * unicast deliverability to the current IP is known to be broken
            //     (currentIp is null OR not on the local subnet),
            //   * the new IP is reachable on this host (so we can actually verify
            //     the result afterwards).
            // If the new IP is off-subnet we cannot prove success ever; return the
            // unicast message instead.
            bool shouldUseArpTrick = allowArpTrick
                                      && newIpIsLocal
                                      && !currentIpIsLocal;
            if (shouldUseArpTrick)
            {
                var arpResult = await ForceSetIpByMacAsync(
                    mac, newIp, subnetMask, gateway,
                    sendRetries: 5, confirmTimeout: TimeSpan.FromSeconds(15),
                    useElevation: allowElevation, localIp: localIp).ConfigureAwait(false);

                if (arpResult.success)
                {
                    return (true, arpResult.message, true, false);
                }
                return (false, arpResult.message, true, false);
            }

            // No fallback possible/desirable.
            if (!newIpIsLocal)
            {
                return (false,
                    "Nastavení IP adresy se nepodařilo potvrdit. "
                    + "ARP trik nelze v tomto případě použít, protože požadovaná IP adresa patří do jiné sítě "
                    + "než vybrané rozhraní počítače.",
                    false, false);
            }

            return (false, unicastResult.message, false, false);
        }
    }
}
