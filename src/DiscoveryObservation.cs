/*
 * Finds and removes wrong ARP mappings for devices found by UDP discovery on an IPv4 interface.
 * Inspect groups recent discovery observations by IP, reads the active and persistent ARP entries
 * through ReadState, and lets CreateRequest decide whether a conflicting static or persistent
 * entry can be offered for repair. RepairAsync holds OperationLock, checks each request again and
 * captures a network snapshot. It then either calls RunHelper in-process when already elevated, or
 * relaunches its own executable with HelperArgument and a Base64 JSON batch. RunHelper decodes and
 * validates the batch, confirms the device by a fresh discovery broadcast, and deletes entries
 * through RemoveConfirmedEntries. RepairAsync afterwards checks every request against the ARP
 * table and a fresh neighbor resolution.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;

namespace SolteRia
{
    /// <summary>
    /// Holds one discovery answer; Inspect compares LastSeen with DateTime.UtcNow, so it is
    /// expected in UTC.
    /// </summary>
    sealed class DiscoveryObservation
    {
        internal IPAddress Address { get; }
        internal PhysicalAddress Mac { get; }
        internal DateTime LastSeen { get; }
        internal DiscoveryObservation(IPAddress address, PhysicalAddress mac, DateTime lastSeen)
        { Address = address; Mac = mac; LastSeen = lastSeen; }
    }

    /// <summary>
    /// MAC strings come from FormatMac; a null field means there is no entry of that kind.
    /// </summary>
    sealed class ArpEntryState
    {
        internal string ActiveMac { get; set; }
        internal bool ActiveStatic { get; set; }
        internal string PersistentMac { get; set; }
    }

    sealed class ArpRepairRequest
    {
        /// <summary>
        /// Joins six fields with "/", and null MACs add nothing between their separators; the
        /// property is left out of the JSON sent to the helper.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Key => InterfaceId + "/" + LocalIp + "/" + DeviceIp + "/" + DeviceMac + "/" + ActiveMac + "/" + PersistentMac;
        public string InterfaceId { get; set; } = "";
        public string LocalIp { get; set; } = "";
        public string DeviceIp { get; set; } = "";
        public string DeviceMac { get; set; } = "";
        /// <summary>
        /// Must be positive and still equal the IPv4 index of the adapter named by InterfaceId, or
        /// ValidateTarget rejects the request.
        /// </summary>
        public int InterfaceIndex { get; set; }
        /// <summary>
        /// Set only for a static active entry that points to another MAC; PersistentMac likewise
        /// only for a stored entry that differs, and IsValidRequest needs at least one of the two.
        /// </summary>
        public string ActiveMac { get; set; }
        public string PersistentMac { get; set; }
        public override string ToString() =>
            DeviceIp + ": discovered " + DeviceMac + "; ARP " + (ActiveMac ?? "unchanged") + "; persistent " + (PersistentMac ?? "none");
    }

    sealed class ArpRepairResult
    {
        internal ArpRepairRequest Request { get; }
        internal bool Success { get; }
        internal string Message { get; }
        internal ArpRepairResult(ArpRepairRequest request, bool success, string message) { Request = request; Success = success; Message = message; }
    }

    static class ArpMismatchService
    {
        internal const string HelperArgument = "--repair-arp";
        /// <summary>
        /// One slot, so only one repair batch runs at a time in this process.
        /// </summary>
        internal static readonly SemaphoreSlim OperationLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// True if any observation is 30 seconds old or older, the same age at which Inspect drops
        /// observations; an empty array gives false.
        /// </summary>
        internal static bool NeedsDiscoveryRefresh(DiscoveryObservation[] observations, DateTime now) =>
            observations.Any(item => now - item.LastSeen >= TimeSpan.FromSeconds(30));

        /// <summary>
        /// Returns null when nothing should be repaired. Example: discovered 00-11-22-33-44-55,
        /// static active 00-11-22-33-44-66, no persistent entry: active becomes ...66, persistent
        /// stays null, and a request is built.
        /// </summary>
        internal static ArpRepairRequest CreateRequest(int index, string interfaceId, IPAddress localIp, IPAddress deviceIp, PhysicalAddress deviceMac, ArpEntryState state, bool collision)
        {
            string discovered = FormatMac(deviceMac);
            if (collision || !IsUnicastMac(discovered)) return null;
            // A dynamic entry for another MAC may belong to a second device on the same IP, so no
            // repair is offered for it.
            if (state.ActiveMac != null && !SameMac(state.ActiveMac, discovered) && !state.ActiveStatic) return null;
            string active = state.ActiveStatic && state.ActiveMac != null && !SameMac(state.ActiveMac, discovered) ? state.ActiveMac : null;
            string persistent = state.PersistentMac != null && !SameMac(state.PersistentMac, discovered) ? state.PersistentMac : null;
            if (active == null && persistent == null) return null;
            return new ArpRepairRequest { InterfaceIndex = index, InterfaceId = interfaceId, LocalIp = localIp.ToString(), DeviceIp = deviceIp.ToString(), DeviceMac = discovered, ActiveMac = active, PersistentMac = persistent };
        }

        internal static ArpRepairRequest[] Inspect(DiscoveryObservation[] observations, NetworkInterface adapter, IPAddress localIp)
        {
            // The persistent table is read once here and shared by every address in this pass.
            int index = adapter.GetIPProperties().GetIPv4Properties().Index;
            Dictionary<string, PhysicalAddress> persistent = Lantronix.ArpHelper.GetPersistentEntries(index);
            List<ArpRepairRequest> requests = new List<ArpRepairRequest>();
            foreach (var group in observations.Where(item => DateTime.UtcNow - item.LastSeen < TimeSpan.FromSeconds(30)).GroupBy(item => item.Address.ToString()))
            {
                DiscoveryObservation observed = group.First();
                // True when the group holds at least two distinct MACs, because Skip(1) leaves
                // something only in that case.
                bool collision = group.Select(item => item.Mac.ToString()).Distinct().Skip(1).Any();
                if (collision)
                {
                    DeviceLogger.Warning("ARP.Check", $"Possible IP conflict: {observed.Address} has multiple discovery MAC addresses. No repair offered.");
                    continue;
                }
                // Addresses that IsDirectTarget does not accept for this interface and local IP
                // are skipped with no log.
                if (!Lantronix.ArpHelper.IsDirectTarget(observed.Address, localIp, index)) continue;
                var state = ReadState(observed.Address, index, persistent);
                // Only logged here; CreateRequest returns null in this same case.
                if (state.ActiveMac != null && !state.ActiveStatic && !SameMac(state.ActiveMac, FormatMac(observed.Mac)))
                    DeviceLogger.Warning("ARP.Check", $"Possible IP conflict: {observed.Address}; discovery MAC={observed.Mac}; dynamic ARP MAC={state.ActiveMac}. No repair offered.");
                var request = CreateRequest(index, adapter.Id, localIp, observed.Address, observed.Mac, state, collision);
                if (request != null) { requests.Add(request); DeviceLogger.Warning("ARP.Check", request.ToString()); }
            }
            return requests.ToArray();
        }

        /// <summary>
        /// Without a persistent dictionary, the table is queried again on each call, which lets the
        /// repair path see the effect of deletions.
        /// </summary>
        static ArpEntryState ReadState(IPAddress ip, int index, Dictionary<string, PhysicalAddress> persistent = null)
        {
            var state = new ArpEntryState();
            if (Lantronix.ArpHelper.TryGetArpEntry(ip, index, out PhysicalAddress active, out bool isStatic)) { state.ActiveMac = FormatMac(active); state.ActiveStatic = isStatic; }
            if ((persistent ?? Lantronix.ArpHelper.GetPersistentEntries(index)).TryGetValue(ip.ToString(), out PhysicalAddress stored)) state.PersistentMac = FormatMac(stored);
            return state;
        }

        /// <summary>
        /// Checks that the system still looks as it did when the user confirmed the request. A
        /// confirmed active MAC must still be static and the same; if none was confirmed, any
        /// active entry must point to the device. Example: the request has ActiveMac X, but X is
        /// now dynamic, so the result is false.
        /// </summary>
        internal static bool MatchesConfirmedState(ArpRepairRequest request, ArpEntryState state)
        {
            if (request.ActiveMac != null && (!state.ActiveStatic || !SameMac(request.ActiveMac, state.ActiveMac))) return false;
            if (request.ActiveMac == null && state.ActiveMac != null && !SameMac(state.ActiveMac, request.DeviceMac)) return false;
            // SameMac is false when state.PersistentMac is null, so an entry that has already gone
            // also fails this check.
            if (request.PersistentMac != null && !SameMac(request.PersistentMac, state.PersistentMac)) return false;
            if (request.PersistentMac == null && state.PersistentMac != null && !SameMac(state.PersistentMac, request.DeviceMac)) return false;
            return true;
        }

        /// <summary>
        /// Clean means each entry either does not exist or points to the discovered device MAC.
        /// </summary>
        internal static bool IsClean(ArpRepairRequest request, ArpEntryState state)
        {
            return (state.ActiveMac == null || SameMac(state.ActiveMac, request.DeviceMac)) && (state.PersistentMac == null || SameMac(state.PersistentMac, request.DeviceMac));
        }

        /// <summary>
        /// Reading, deleting and target checks come in as delegates; delete(true) removes the
        /// persistent entry and delete(false) the active one. The persistent entry goes first and
        /// must be verified as gone before the active entry is touched, and the target is checked
        /// again between the two steps.
        /// </summary>
        internal static void RemoveConfirmedEntries(ArpRepairRequest request, Func<ArpEntryState> readState, Action<bool> delete, Action validateTarget)
        {
            validateTarget();
            if (!MatchesConfirmedState(request, readState()))
                throw new InvalidOperationException("The confirmed ARP mapping changed. Nothing was deleted.");
            if (request.PersistentMac != null)
            {
                delete(true);
                if (readState().PersistentMac != null) throw new InvalidOperationException("Persistent ARP removal could not be verified.");
            }
            validateTarget();
            ArpEntryState current = readState();
            // An active entry that is missing or already points to the device is left alone.
            if (current.ActiveMac != null && !SameMac(current.ActiveMac, request.DeviceMac))
            {
                // With no confirmed ActiveMac, this accepts a static active entry that carries the
                // persistent MAC just removed; any other wrong entry aborts without deletion.
                if (!current.ActiveStatic || !SameMac(current.ActiveMac, request.ActiveMac ?? request.PersistentMac))
                    throw new InvalidOperationException("The active ARP mapping changed. It was not deleted.");
                delete(false);
            }
            // Reread after all deletions, so a failed deletion or a new wrong entry ends in an
            // exception.
            if (!IsClean(request, readState())) throw new InvalidOperationException("ARP removal could not be verified.");
        }

        /// <summary>
        /// The caller's stillObserved callback decides whether discovery still reports the request.
        /// Results cover every input request: precheck failures come first, then one verified
        /// result for each request that was sent to the helper.
        /// </summary>
        internal static Task<ArpRepairResult[]> RepairAsync(ArpRepairRequest[] requests, Func<ArpRepairRequest, bool> stillObserved)
        {
            return Task.Run(async () =>
            {
                // Awaited inside Task.Run; the finally block releases it on every path, including
                // the early return below.
                await OperationLock.WaitAsync().ConfigureAwait(false);
                try
                {
                var results = new List<ArpRepairResult>();
                var ready = new List<ArpRepairRequest>();
                foreach (var request in requests)
                {
                    try
                    {
                        ValidateTarget(request);
                        // A request that fails here gets a failed result and is never passed to
                        // the helper.
                        if (!stillObserved(request) || !MatchesConfirmedState(request, ReadState(IPAddress.Parse(request.DeviceIp), request.InterfaceIndex)))
                            throw new InvalidOperationException("Discovery or ARP mapping changed. No repair was made.");
                        ready.Add(request);
                    }
                    catch (Exception ex) { results.Add(new ArpRepairResult(request, false, ex.Message)); }
                }
                // With nothing ready, no snapshot is taken and no elevation is asked for.
                if (ready.Count == 0) return results.ToArray();
                string before = string.Join(Environment.NewLine, ready.Select(request => request.ToString()));
                await DiagnosticsService.CaptureNetworkSnapshotAsync("Before confirmed ARP repair", before, false).ConfigureAwait(false);
                string helperError = null;
                try
                {
                    if (Lantronix.ArpHelper.IsRunningAsAdmin())
                    {
                        if (RunHelper(EncodeRequests(ready.ToArray())) != 0) helperError = "ARP repair was not fully completed. See diagnostics.";
                    }
                    else
                    {
                        // Relaunches its own assembly with the runas verb, which needs
                        // UseShellExecute to be true; the batch travels as one command-line
                        // argument.
                        var info = new ProcessStartInfo { FileName = typeof(Program).Assembly.Location, Arguments = HelperArgument + " " + EncodeRequests(ready.ToArray()), UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                        using (Process process = Process.Start(info))
                        {
                            if (process == null) throw new InvalidOperationException("The ARP repair helper could not be started.");
                            // The wait grows with the batch, at 60,000 ms per request: three
                            // requests wait up to 180 s. Kill errors are ignored, and the
                            // TimeoutException lands in helperError through the catch below.
                            if (!process.WaitForExit(60000 * ready.Count))
                            {
                                try { process.Kill(); } catch (Exception) { }
                                throw new TimeoutException("ARP repair timed out. The result must be checked.");
                            }
                            if (process.ExitCode != 0) helperError = "ARP repair was not fully completed. See diagnostics.";
                        }
                    }
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { helperError = "Administrator approval was cancelled. No repair was started."; }
                catch (Exception ex) { helperError = ex.Message; }
                // Each request is checked on its own whatever the helper reported; helperError is
                // shown only when the entry is still wrong.
                foreach (var request in ready)
                {
                    try
                    {
                        ValidateTarget(request);
                        IPAddress deviceIp = IPAddress.Parse(request.DeviceIp);
                        ArpEntryState afterCleanup = ReadState(deviceIp, request.InterfaceIndex);
                        if (!IsClean(request, afterCleanup)) throw new InvalidOperationException(helperError ?? "The incorrect ARP entry is still present.");
                        // The resolved MAC must equal the discovered one, and the table is checked
                        // again afterwards in case the resolution brought back a wrong entry.
                        PhysicalAddress resolved = Lantronix.ArpHelper.ResolveNeighbor(deviceIp, IPAddress.Parse(request.LocalIp), request.InterfaceIndex);
                        if (!SameMac(FormatMac(resolved), request.DeviceMac) || !IsClean(request, ReadState(deviceIp, request.InterfaceIndex)))
                            throw new InvalidOperationException("The ARP MAC does not match discovery after repair. Check for an IP conflict.");
                        results.Add(new ArpRepairResult(request, true, "ARP mapping verified."));
                    }
                    catch (Exception ex) { results.Add(new ArpRepairResult(request, false, ex.Message)); }
                }
                // The after-snapshot lists every result, including the precheck failures.
                await DiagnosticsService.CaptureNetworkSnapshotAsync("After confirmed ARP repair", string.Join(Environment.NewLine, results.Select(result => $"{result.Request.DeviceIp}: {result.Success}; {result.Message}")), false).ConfigureAwait(false);
                return results.ToArray();
                }
                finally { OperationLock.Release(); }
            });
        }

        internal static string EncodeRequests(ArpRepairRequest[] requests)
        {
            // A batch holds 1 to 32 requests; DecodeRequests applies the same limits.
            if (requests.Length == 0 || requests.Length > 32) throw new ArgumentException("Invalid ARP repair batch size.");
            string value = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(requests)));
            // The Base64 text of the UTF-8 JSON is capped at 24000 characters because it is passed
            // as a single command-line argument.
            if (value.Length > 24000) throw new ArgumentException("The ARP repair batch is too large.");
            return value;
        }

        internal static ArpRepairRequest[] DecodeRequests(string encoded)
        {
            // Bad Base64 or JSON throws from the library calls; RunHelper catches this and returns
            // 1.
            if (encoded.Length > 24000) throw new ArgumentException("Invalid ARP repair request.");
            var requests = JsonSerializer.Deserialize<ArpRepairRequest[]>(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
            // Also rejects any null or invalid item and any repeat of the same interface index and
            // device IP pair.
            if (requests == null || requests.Length == 0 || requests.Length > 32 || requests.Any(request => request == null || !IsValidRequest(request)) || requests.Select(request => $"{request.InterfaceIndex}/{request.DeviceIp}").Distinct().Count() != requests.Length)
                throw new ArgumentException("Invalid ARP repair request.");
            return requests;
        }

        internal static bool IsValidRequest(ArpRepairRequest request)
        {
            // Needs a positive index, a GUID interface id, IPv4 local and device addresses, a
            // unicast device MAC, and at least one other MAC that is unicast and differs from the
            // device MAC.
            return request.InterfaceIndex > 0 && Guid.TryParse(request.InterfaceId, out _) &&
                IPAddress.TryParse(request.LocalIp, out var local) && IPv4NetworkValidator.IsIPv4(local) &&
                IPAddress.TryParse(request.DeviceIp, out var device) && IPv4NetworkValidator.IsIPv4(device) &&
                IsUnicastMac(request.DeviceMac) &&
                (request.ActiveMac == null || (IsUnicastMac(request.ActiveMac) && !SameMac(request.ActiveMac, request.DeviceMac))) &&
                (request.PersistentMac == null || (IsUnicastMac(request.PersistentMac) && !SameMac(request.PersistentMac, request.DeviceMac))) &&
                (request.ActiveMac != null || request.PersistentMac != null);
        }

        static void ValidateTarget(ArpRepairRequest request)
        {
            if (!IsValidRequest(request)) throw new ArgumentException("Invalid ARP repair request.");
            // A missing adapter or missing IPv4 properties give a null index, which never equals
            // InterfaceIndex and so throws.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni => ni.Id == request.InterfaceId);
            int? index = adapter?.GetIPProperties().GetIPv4Properties()?.Index;
            if (index != request.InterfaceIndex || !Lantronix.ArpHelper.IsDirectTarget(IPAddress.Parse(request.DeviceIp), IPAddress.Parse(request.LocalIp), request.InterfaceIndex))
                throw new InvalidOperationException("The selected interface or route changed. No repair was made.");
        }

        /// <summary>
        /// Returns 0 only when every request succeeded; it returns 1 when decoding fails, when the
        /// process is not elevated, or when any request fails, and it goes on with the remaining
        /// requests after a failure.
        /// </summary>
        internal static int RunHelper(string encoded)
        {
            try
            {
                var requests = DecodeRequests(encoded);
                if (!Lantronix.ArpHelper.IsRunningAsAdmin()) return 1;
                int status = 0;
                foreach (var request in requests)
                {
                    try
                    {
                        ValidateTarget(request);
                        IPAddress ip = IPAddress.Parse(request.DeviceIp);
                        // A fresh broadcast just before deletion, so a device that has gone or a
                        // second device now on the IP stops the repair.
                        VerifyDiscovery(request);
                        RemoveConfirmedEntries(request,
                            () => ReadState(ip, request.InterfaceIndex),
                            persistent => Lantronix.ArpHelper.DeleteNeighbor(ip, request.InterfaceIndex, persistent),
                            () => ValidateTarget(request));
                        DeviceLogger.Info("ARP.Repair", $"Removed confirmed incorrect mapping: {request}");
                    }
                    catch (Exception ex) { status = 1; DeviceLogger.Error("ARP.Repair", "Repair failed for " + request.DeviceIp, ex); }
                }
                return status;
            }
            catch (Exception ex) { DeviceLogger.Error("ARP.Repair", "Invalid or failed elevated ARP repair.", ex); return 1; }
        }

        /// <summary>
        /// BitConverter gives uppercase, dash-separated text: bytes 00 1A 2B 3C 4D 5E become
        /// "00-1A-2B-3C-4D-5E".
        /// </summary>
        internal static string FormatMac(PhysicalAddress mac) => BitConverter.ToString(mac.GetAddressBytes());

        private static void VerifyDiscovery(ArpRepairRequest request)
        {
            // Binding to LocalIp sends the broadcast out of the chosen interface; port 0 lets the
            // system pick the local port.
            using (var client = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Parse(request.LocalIp), 0)))
            {
                client.EnableBroadcast = true;
                byte[] discoveryProbe = new byte[] { 0, 0, 0, 0xF6 };
                client.Send(discoveryProbe, discoveryProbe.Length, new IPEndPoint(IPAddress.Broadcast, DeviceDiscoveryService.UDP_PORT));
                var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                DateTime end = DateTime.UtcNow.AddSeconds(2);
                while (DateTime.UtcNow < end)
                {
                    // The receive timeout is the time left in the 2-second window, at least 1 ms;
                    // a timeout ends collection.
                    client.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        byte[] response = client.Receive(ref remote);
                        // Only replies from the device IP that are at least 30 bytes long and
                        // carry the expected four-byte header count; the MAC is read from bytes 24
                        // to 29.
                        if (remote.Address.ToString() != request.DeviceIp || response.Length < 30 || response[0] != 0 || response[1] != 0 || response[2] != 0 || response[3] != 0xF7)
                            continue;
                        byte[] mac = new byte[6];
                        Array.Copy(response, 24, mac, 0, mac.Length);
                        found.Add(FormatMac(new PhysicalAddress(mac)));
                    }
                    catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut) { break; }
                }
                // Exactly one MAC must be seen and it must be the confirmed one; no reply or two
                // different replies both fail.
                if (found.Count != 1 || !found.Contains(request.DeviceMac))
                    throw new InvalidOperationException("The device could not be uniquely confirmed by discovery. Check for an IP conflict.");
            }
        }

        /// <summary>
        /// Treats colon and dash forms as equal and ignores case; a null on either side never
        /// matches, not even null against null.
        /// </summary>
        internal static bool SameMac(string first, string second) =>
            first != null && second != null && first.Replace(":", "-").Equals(second.Replace(":", "-"), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts six hex pairs split by colons or dashes. It rejects group addresses, whose first
        /// byte has its low bit set (for example "01-02-03-04-05-06"), and the all-zero address.
        /// </summary>
        private static bool IsUnicastMac(string mac)
        {
            if (mac == null || !Regex.IsMatch(mac, "^(?:[0-9a-f]{2}[:-]){5}[0-9a-f]{2}$", RegexOptions.IgnoreCase)) return false;
            byte[] bytes = PhysicalAddress.Parse(mac.Replace(":", "-").ToUpperInvariant()).GetAddressBytes();
            return (bytes[0] & 1) == 0 && bytes.Any(value => value != 0);
        }
    }
}
