/*
 * Clears a saved neighbor (ARP) mapping for one IPv4 address on one interface, but only after
 * several checks agree that the mapping names a device that now answers at another address.
 * InspectAsync builds a request when the target address has a persistent entry and no dynamic
 * active entry. RepairAsync later rechecks that state, then runs RunHelper either in-process when
 * already elevated or in a new elevated copy of the program. RunHelper revalidates the interface
 * and route, confirms by UDP broadcast that the device answers only at the source address, and
 * deletes the entries through RemoveConfirmedEntries. Inspection and repair both hold
 * ArpMismatchService.OperationLock, so they do not run at the same time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SolteRia
{
    internal static class TargetArpRepairService
    {
        /// <summary>
        /// Command-line switch placed before the Base64 request text when RepairAsync starts the
        /// elevated copy of the program.
        /// </summary>
        internal const string HelperArgument = "--repair-target-arp";

        /// <summary>
        /// Only DeviceIp and InterfaceIndex are read from the request. If the active entry can't be
        /// read, ActiveMac is null and ActiveStatic is false. PersistentMac is null when the
        /// persistent table has no key for the address string.
        /// </summary>
        internal static ArpEntryState ReadState(ArpRepairRequest request)
        {
            var activeReadable = Lantronix.ArpHelper.TryGetArpEntry(IPAddress.Parse(request.DeviceIp), request.InterfaceIndex, out var activeMac, out var activeStatic);
            var persistent = Lantronix.ArpHelper.GetPersistentEntries(request.InterfaceIndex);
            return new ArpEntryState
            {
                ActiveMac = activeReadable ? ArpMismatchService.FormatMac(activeMac) : null,
                ActiveStatic = activeReadable && activeStatic,
                PersistentMac = persistent.TryGetValue(request.DeviceIp, out var persistentMac) ? ArpMismatchService.FormatMac(persistentMac) : null
            };
        }

        internal static TargetArpRepairRequest CreateRequest(int index, string interfaceId, IPAddress localIp, IPAddress sourceIp, IPAddress targetIp, PhysicalAddress deviceMac, ArpEntryState state)
        {
            // A request is offered only for a persistent mapping whose active entry is missing or
            // static. For example, a persistent entry together with a dynamic active entry returns
            // null.
            if (state.PersistentMac == null || (state.ActiveMac != null && !state.ActiveStatic)) return null;
            var request = new TargetArpRepairRequest
            {
                SourceIp = sourceIp.ToString(),
                Mapping = new ArpRepairRequest
                {
                    InterfaceIndex = index,
                    InterfaceId = interfaceId,
                    LocalIp = localIp.ToString(),
                    DeviceIp = targetIp.ToString(),
                    DeviceMac = ArpMismatchService.FormatMac(deviceMac),
                    ActiveMac = state.ActiveMac,
                    PersistentMac = state.PersistentMac
                }
            };
            // The captured MACs are stored in the request so that Matches can compare against them
            // later. IsValid also rejects a source equal to the target and malformed MACs.
            return IsValid(request) ? request : null;
        }

        internal static async Task<TargetArpRepairRequest> InspectAsync(IPAddress localIp, IPAddress sourceIp, IPAddress targetIp, PhysicalAddress mac)
        {
            // Without both a local and a source address no request can be built, so null means no
            // repair is offered.
            if (localIp == null || sourceIp == null) return null;
            return await Task.Run(async () =>
            {
                // The interface lookup and the entry reads run on a pool thread under the shared
                // lock, so a repair in progress cannot change entries between the two reads.
                await ArpMismatchService.OperationLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    var index = Lantronix.ArpHelper.GetInterfaceIndex(targetIp, localIp);
                    // The target must be a direct target on the chosen interface and the source
                    // must not be; otherwise the result is null.
                    if (!Lantronix.ArpHelper.IsDirectTarget(targetIp, localIp, index)
                        || Lantronix.ArpHelper.IsDirectTarget(sourceIp, localIp, index)) return null;
                    // First throws when no interface reports this IPv4 index, and that exception
                    // leaves InspectAsync.
                    var nic = NetworkInterface.GetAllNetworkInterfaces().First(ni => ni.GetIPProperties().GetIPv4Properties()?.Index == index);
                    // This request carries only the address and index, which are all that
                    // ReadState uses.
                    var request = new ArpRepairRequest { DeviceIp = targetIp.ToString(), InterfaceIndex = index };
                    return CreateRequest(index, nic.Id, localIp, sourceIp, targetIp, mac, ReadState(request));
                }
                finally { ArpMismatchService.OperationLock.Release(); }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Used both when a request is built and when the helper decodes one, so text from the
        /// command line gets the same checks. The pattern match also returns false when Mapping is
        /// null.
        /// </summary>
        internal static bool IsValid(TargetArpRepairRequest request) =>
            request.Mapping is ArpRepairRequest m
            && m.InterfaceIndex > 0
            && Guid.TryParse(m.InterfaceId, out _)
            && IPAddress.TryParse(m.LocalIp, out var local) && IPv4NetworkValidator.IsIPv4(local)
            && IPAddress.TryParse(request.SourceIp, out var source) && IPv4NetworkValidator.IsIPv4(source)
            && IPAddress.TryParse(m.DeviceIp, out var target) && IPv4NetworkValidator.IsIPv4(target)
            && !source.Equals(target)
            && ValidMac(m.DeviceMac)
            && ValidMac(m.PersistentMac)
            && (m.ActiveMac == null || ValidMac(m.ActiveMac));

        /// <summary>
        /// The interface with the stored id must still exist with the same IPv4 index, and the
        /// direct-target tests must give the same answers as in InspectAsync. Throws otherwise. It
        /// is called before, during and after removal, so a route or adapter change between steps
        /// stops the repair.
        /// </summary>
        internal static void ValidateTarget(TargetArpRepairRequest request)
        {
            if (!IsValid(request)) throw new ArgumentException("Invalid target connection repair request.");
            var m = request.Mapping;
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni => ni.Id == m.InterfaceId);
            var local = IPAddress.Parse(m.LocalIp);
            if (nic == null
                || nic.GetIPProperties().GetIPv4Properties()?.Index != m.InterfaceIndex
                || !Lantronix.ArpHelper.IsDirectTarget(IPAddress.Parse(m.DeviceIp), local, m.InterfaceIndex)
                || Lantronix.ArpHelper.IsDirectTarget(IPAddress.Parse(request.SourceIp), local, m.InterfaceIndex))
                throw new InvalidOperationException("The selected interface or route changed. No repair was made.");
        }

        /// <summary>
        /// The persistent MACs must agree. If no active entry was recorded, none may exist now; if
        /// one was recorded, the current entry must be static with the same MAC. Example: recorded
        /// active null and a dynamic entry present now gives false.
        /// </summary>
        internal static bool Matches(TargetArpRepairRequest request, ArpEntryState state)
        {
            if (!ArpMismatchService.SameMac(request.Mapping.PersistentMac, state.PersistentMac)) return false;
            return request.Mapping.ActiveMac == null
                ? state.ActiveMac == null
                : state.ActiveStatic && ArpMismatchService.SameMac(request.Mapping.ActiveMac, state.ActiveMac);
        }

        /// <summary>
        /// Each removal step is followed by a read. The persistent entry is deleted first
        /// (delete(true)) and confirmed gone, then the target is revalidated, and only then is the
        /// active entry deleted (delete(false)). Any mismatch throws and leaves whatever has not
        /// yet been deleted in place.
        /// </summary>
        internal static void RemoveConfirmedEntries(TargetArpRepairRequest request, Func<ArpEntryState> read, Action<bool> delete, Action validate)
        {
            validate();
            if (!Matches(request, read())) throw new InvalidOperationException("The saved connection information changed. Nothing was removed.");
            delete(true);
            var afterPersistent = read();
            if (afterPersistent.PersistentMac != null) throw new InvalidOperationException("Persistent entry removal could not be verified.");
            validate();
            var afterTarget = read();
            // Checked again after revalidation, in case a persistent entry was created between the
            // two reads.
            if (afterTarget.PersistentMac != null) throw new InvalidOperationException("A persistent entry appeared during repair.");
            if (afterTarget.ActiveMac != null)
            {
                // An active entry is deleted only when one was recorded at inspection, it is still
                // static, and its MAC equals the recorded one. A new or dynamic entry throws
                // instead.
                if (!afterTarget.ActiveStatic || request.Mapping.ActiveMac == null || !ArpMismatchService.SameMac(request.Mapping.ActiveMac, afterTarget.ActiveMac))
                    throw new InvalidOperationException("The active connection information changed. It was not removed.");
                delete(false);
            }
            // Returning without an exception is the only success signal that RunHelper receives.
            var final = read();
            if (final.ActiveMac != null || final.PersistentMac != null) throw new InvalidOperationException("Connection entry removal could not be verified.");
        }

        /// <summary>
        /// Broadcasts a probe from the local address and collects replies for two seconds. Throws
        /// when anything answers at the device address, when a different MAC answers at the source
        /// address, or when DeviceMac answers at any other address. Also throws when no reply from
        /// the source carries the expected MAC.
        /// </summary>
        private static void VerifyDiscovery(TargetArpRepairRequest request)
        {
            var m = request.Mapping;
            var originalMacSeen = false;
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Parse(m.LocalIp), 0)))
            {
                client.EnableBroadcast = true;
                byte[] discovery = { 0, 0, 0, 0xf6 };
                client.Send(discovery, discovery.Length, new IPEndPoint(IPAddress.Broadcast, DeviceDiscoveryService.UDP_PORT));
                var deadline = DateTime.UtcNow.AddSeconds(2);
                while (DateTime.UtcNow < deadline)
                {
                    // The timeout is reset on each pass to the time left before the deadline, at
                    // least 1 ms, so a single Receive can't run past the window. A timeout ends
                    // the loop, while other socket errors propagate.
                    client.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data;
                    try { data = client.Receive(ref remote); }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut) { break; }
                    // Replies shorter than 30 bytes or without this four-byte header are skipped;
                    // the MAC is read from bytes 24 to 29.
                    if (data.Length < 30 || data[0] != 0 || data[1] != 0 || data[2] != 0 || data[3] != 0xf7) continue;
                    var mac = ArpMismatchService.FormatMac(new PhysicalAddress(data.Skip(24).Take(6).ToArray()));
                    if (remote.Address.ToString() == m.DeviceIp)
                        throw new InvalidOperationException("A device was discovered at the requested IP. Choose a different IP address.");
                    if (remote.Address.ToString() == request.SourceIp)
                    {
                        if (!ArpMismatchService.SameMac(mac, m.DeviceMac))
                            throw new InvalidOperationException("Multiple devices use the original IP address. No entry was removed.");
                        originalMacSeen = true;
                    }
                    else if (ArpMismatchService.SameMac(mac, m.DeviceMac))
                        throw new InvalidOperationException("The device IP changed. No entry was removed.");
                }
            }
            if (!originalMacSeen) throw new InvalidOperationException("The original device could not be confirmed. No entry was removed.");
        }

        /// <summary>
        /// Does the removal, either in this process or in the elevated copy, and returns 0 on
        /// success or 1 for any rejection or exception, with exceptions logged. The request arrives
        /// as Base64 JSON text, so it is size-limited, deserialized and fully revalidated before
        /// anything is deleted.
        /// </summary>
        internal static int RunHelper(string encoded)
        {
            try
            {
                // Text longer than 6000 characters, or a run without administrator rights, is
                // refused before decoding.
                if (encoded.Length > 6000 || !Lantronix.ArpHelper.IsRunningAsAdmin()) return 1;
                var request = JsonSerializer.Deserialize<TargetArpRepairRequest>(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
                if (request == null) return 1;
                ValidateTarget(request);
                // Discovery runs after the interface check and before any deletion, so a failed
                // confirmation removes nothing.
                VerifyDiscovery(request);
                RemoveConfirmedEntries(request,
                    () => ReadState(request.Mapping),
                    persistent => Lantronix.ArpHelper.DeleteNeighbor(IPAddress.Parse(request.Mapping.DeviceIp), request.Mapping.InterfaceIndex, persistent),
                    () => ValidateTarget(request));
                DeviceLogger.Info("ARP.TargetRepair", $"Removed confirmed target entry: {request.Mapping}; source IP={request.SourceIp}");
                return 0;
            }
            catch (Exception ex)
            {
                DeviceLogger.Error("ARP.TargetRepair", "Target connection repair failed.", ex);
                return 1;
            }
        }

        /// <summary>
        /// Entry point for the UI. It rechecks the request under the shared lock, records a network
        /// snapshot, runs the helper, then reads the entries again. Success needs exit code 0 and
        /// neither entry left, so a helper that exits 0 while an entry remains still reports
        /// failure. Exceptions become a false result carrying their message.
        /// </summary>
        internal static Task<(bool success, string message)> RepairAsync(TargetArpRepairRequest request)
        {
            return Task.Run(async () =>
            {
                await ArpMismatchService.OperationLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    ValidateTarget(request);
                    var before = ReadState(request.Mapping);
                    // If the entries changed since inspection, no snapshot is taken and no helper
                    // is started.
                    if (!Matches(request, before)) return (false, "The saved connection information changed. No repair was started.");
                    await DiagnosticsService.CaptureNetworkSnapshotAsync("Before confirmed target ARP repair", request.Mapping.ToString(), false).ConfigureAwait(false);
                    var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request)));
                    int exit;
                    // When already elevated the helper runs in-process. Otherwise the program is
                    // started again with the helper switch and the runas verb, which asks for
                    // administrator approval.
                    if (Lantronix.ArpHelper.IsRunningAsAdmin()) exit = RunHelper(encoded);
                    else
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = typeof(Program).Assembly.Location,
                            Arguments = HelperArgument + " " + encoded,
                            UseShellExecute = true,
                            Verb = "runas",
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        using (var process = Process.Start(psi))
                        {
                            if (process == null) throw new InvalidOperationException("The connection repair helper could not be started.");
                            // Waits up to 60 seconds while still holding the lock. On timeout the
                            // process is killed, kill errors are ignored, and the TimeoutException
                            // message is returned.
                            if (!process.WaitForExit(60000))
                            {
                                try { process.Kill(); } catch (Exception) { }
                                throw new TimeoutException("Connection repair timed out. Export diagnostics before retrying.");
                            }
                            exit = process.ExitCode;
                        }
                    }
                    // Revalidated after the helper returns; a changed interface or route throws
                    // and is reported as failure.
                    ValidateTarget(request);
                    var after = ReadState(request.Mapping);
                    var success = exit == 0 && after.PersistentMac == null && after.ActiveMac == null;
                    await DiagnosticsService.CaptureNetworkSnapshotAsync("After confirmed target ARP repair", $"{request.Mapping.DeviceIp}: success={success}", false).ConfigureAwait(false);
                    return (success, success ? "Saved connection information removed." : "Connection repair could not be completed. Export diagnostics for details.");
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    // A Win32Exception with the native code filtered above is reported as
                    // cancelled approval and is not logged.
                    return (false, "Administrator approval was cancelled. No repair was started.");
                }
                catch (Exception ex)
                {
                    DeviceLogger.Error("ARP.TargetRepair", "Target repair failed.", ex);
                    return (false, ex.Message);
                }
                finally { ArpMismatchService.OperationLock.Release(); }
            });
        }

        /// <summary>
        /// Accepts six hex pairs joined by colons or dashes in any case, even with mixed
        /// separators. It then rejects the all-zero address and addresses with the low bit of the
        /// first byte set. Example: 01:00:5e:00:00:01 fails on its first byte, 00:00:00:00:00:00
        /// fails as all zero, and 02:11:22:33:44:55 passes.
        /// </summary>
        internal static bool ValidMac(string value)
        {
            if (value == null || !Regex.IsMatch(value, "^(?:[0-9a-f]{2}[:-]){5}[0-9a-f]{2}$", RegexOptions.IgnoreCase)) return false;
            // Colons become dashes and letters become upper case, so PhysicalAddress.Parse gets
            // one form.
            var bytes = PhysicalAddress.Parse(value.Replace(":", "-").ToUpperInvariant()).GetAddressBytes();
            return (bytes[0] & 1) == 0 && bytes.Any(b => b != 0);
        }
    }
}
