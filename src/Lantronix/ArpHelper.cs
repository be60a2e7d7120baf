/*
 * Reads and changes this computer's IPv4 neighbor (ARP) table for one interface, through Windows'
 * own "netsh interface ipv4 show|add|delete neighbors" with the interface index; "store=persistent"
 * reaches the persistent store, "store=active" the live table, where static entries have the type
 * "Permanent". The *Elevated variants start netsh with the "runas" verb, which asks for
 * administrator approval; they can't read netsh's output, so they go by its exit code. The
 * interface index, the on-link test and the local address come from .NET's NetworkInterface data.
 * All members are called on pool threads under ArpMismatchService.OperationLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolteRia.Lantronix
{
    internal static class ArpHelper
    {
        /// <summary>
        /// One row of "netsh ... show neighbors": address, MAC with dashes (empty while unresolved)
        /// and type (e.g. "Permanent", "Reachable", "Stale", "Unreachable").
        /// </summary>
        private static readonly Regex NeighborRow = new Regex(
            @"^[ \t]*(\d+\.\d+\.\d+\.\d+)[ \t]+((?:[0-9a-f]{2}-){5}[0-9a-f]{2})?[ \t]+(\w+)[ \t\r]*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public static bool IsRunningAsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// IPv4 index of the interface that holds localIp, or without localIp the interface whose
        /// subnet contains target. 0 when there is none.
        /// </summary>
        public static int GetInterfaceIndex(IPAddress target, IPAddress localIp)
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation address in IPv4Addresses(nic))
                    {
                        if (localIp != null ? address.Address.Equals(localIp) : OnSubnet(target, address))
                            return nic.GetIPProperties().GetIPv4Properties().Index;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// The persistent store of the interface, keyed by IP string. Throws when netsh fails.
        /// </summary>
        public static Dictionary<string, PhysicalAddress> GetPersistentEntries(int interfaceIndex)
        {
            var entries = new Dictionary<string, PhysicalAddress>();
            foreach (Match row in ShowNeighbors(interfaceIndex, "persistent"))
            {
                if (row.Groups[2].Success) entries[row.Groups[1].Value] = PhysicalAddress.Parse(row.Groups[2].Value.ToUpperInvariant());
            }
            return entries;
        }

        /// <summary>
        /// Reads the active entry for ip. False when there is none, it has no MAC yet, or the table
        /// can't be read.
        /// </summary>
        public static bool TryGetArpEntry(IPAddress ip, int interfaceIndex, out PhysicalAddress mac, out bool isStatic)
        {
            mac = null;
            isStatic = false;
            try
            {
                Match row = ShowNeighbors(interfaceIndex, "active").FirstOrDefault(item => item.Groups[1].Value == ip.ToString());
                if (row == null || !row.Groups[2].Success || row.Groups[2].Value == "00-00-00-00-00-00") return false;
                mac = PhysicalAddress.Parse(row.Groups[2].Value.ToUpperInvariant());
                isStatic = row.Groups[3].Value.Equals("Permanent", StringComparison.OrdinalIgnoreCase);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when target lies in the subnet of an IPv4 address (localIp, if given) of the
        /// interface with this index.
        /// </summary>
        public static bool IsDirectTarget(IPAddress target, IPAddress localIp, int interfaceIndex)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item =>
                item.Supports(NetworkInterfaceComponent.IPv4) && item.GetIPProperties().GetIPv4Properties()?.Index == interfaceIndex);
            return nic != null && nic.OperationalStatus == OperationalStatus.Up &&
                IPv4Addresses(nic).Any(address => (localIp == null || address.Address.Equals(localIp)) && OnSubnet(target, address));
        }

        /// <summary>
        /// Pings target once so that the neighbor is resolved, then waits up to 3 s for its entry.
        /// Null when no MAC turns up.
        /// </summary>
        public static PhysicalAddress ResolveNeighbor(IPAddress target, IPAddress localIp, int interfaceIndex)
        {
            try
            {
                using (var ping = new Ping()) ping.Send(target, 1000);
            }
            catch (Exception)
            {
            }
            DateTime end = DateTime.UtcNow.AddSeconds(3);
            while (true)
            {
                if (TryGetArpEntry(target, interfaceIndex, out PhysicalAddress mac, out _)) return mac;
                if (DateTime.UtcNow >= end) return null;
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Deletes the entry for ip from the persistent (true) or active (false) store. Throws
        /// when netsh fails.
        /// </summary>
        public static void DeleteNeighbor(IPAddress ip, int interfaceIndex, bool persistent)
        {
            if (RunNetsh(NeighborArguments("delete", ip, interfaceIndex, persistent ? "persistent" : "active"), out string output) != 0)
                throw new InvalidOperationException("netsh could not delete the neighbor entry: " + output.Trim());
        }

        /// <summary>
        /// Adds a static entry to the active store. AccessDenied when not elevated.
        /// </summary>
        public static ArpResult AddStaticArpEntry(IPAddress ip, PhysicalAddress mac, int interfaceIndex)
        {
            string arguments = NeighborArguments("add", ip, interfaceIndex, "active") + " neighbor=" + ArpMismatchService.FormatMac(mac);
            if (RunNetsh(arguments, out string output) == 0) return new ArpResult(true, "Static ARP entry added.", ArpErrorCode.None);
            if (IsAccessDenied(output)) return new ArpResult(false, output.Trim(), ArpErrorCode.AccessDenied);
            return new ArpResult(false, output.Trim(), ArpErrorCode.Failed, true);
        }

        public static ArpResult AddStaticArpEntryElevated(IPAddress ip, PhysicalAddress mac, int interfaceIndex)
        {
            string arguments = NeighborArguments("add", ip, interfaceIndex, "active") + " neighbor=" + ArpMismatchService.FormatMac(mac);
            return RunNetshElevated(arguments, "Static ARP entry added (elevated).");
        }

        public static ArpResult DeleteArpEntry(IPAddress ip, int interfaceIndex)
        {
            if (RunNetsh(NeighborArguments("delete", ip, interfaceIndex, "active"), out string output) == 0)
                return new ArpResult(true, "ARP entry deleted.", ArpErrorCode.None);
            return new ArpResult(false, output.Trim(), IsAccessDenied(output) ? ArpErrorCode.AccessDenied : ArpErrorCode.Failed);
        }

        /// <summary>
        /// Deletes the active entry through an elevated netsh, unless it now maps to another MAC.
        /// </summary>
        public static ArpResult DeleteArpEntryElevated(IPAddress ip, int interfaceIndex, PhysicalAddress expectedMac)
        {
            if (TryGetArpEntry(ip, interfaceIndex, out PhysicalAddress mac, out _) && !mac.Equals(expectedMac))
                return new ArpResult(false, "The ARP mapping changed. It was not deleted.", ArpErrorCode.Failed);
            return RunNetshElevated(NeighborArguments("delete", ip, interfaceIndex, "active"), "ARP entry deleted (elevated).");
        }

        private static IEnumerable<UnicastIPAddressInformation> IPv4Addresses(NetworkInterface nic) =>
            nic.GetIPProperties().UnicastAddresses.Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork && address.IPv4Mask != null);

        private static bool OnSubnet(IPAddress target, UnicastIPAddressInformation address)
        {
            byte[] t = target.GetAddressBytes(), a = address.Address.GetAddressBytes(), m = address.IPv4Mask.GetAddressBytes();
            if (t.Length != 4 || m.All(b => b == 0)) return false;
            for (int i = 0; i < 4; i++)
            {
                if ((t[i] & m[i]) != (a[i] & m[i])) return false;
            }
            return true;
        }

        private static string NeighborArguments(string verb, IPAddress ip, int interfaceIndex, string store) =>
            $"interface ipv4 {verb} neighbors interface={interfaceIndex} address={ip} store={store}";

        private static bool IsAccessDenied(string output) =>
            output.IndexOf("elevation", StringComparison.OrdinalIgnoreCase) >= 0 || output.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0;

        private static IEnumerable<Match> ShowNeighbors(int interfaceIndex, string store)
        {
            if (RunNetsh($"interface ipv4 show neighbors interface={interfaceIndex} store={store}", out string output) != 0)
                throw new InvalidOperationException("netsh could not read the neighbor table: " + output.Trim());
            return NeighborRow.Matches(output).Cast<Match>();
        }

        /// <summary>
        /// Runs netsh without a window and returns its exit code; output gets what it printed.
        /// </summary>
        private static int RunNetsh(string arguments, out string output)
        {
            var info = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs netsh with administrator approval. A declined prompt (Win32Exception 1223) gives
        /// UserCancelled; any other failure may have changed the table, so it asks for cleanup.
        /// </summary>
        private static ArpResult RunNetshElevated(string arguments, string successMessage)
        {
            var info = new ProcessStartInfo("netsh", arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            try
            {
                using (Process process = Process.Start(info))
                {
                    if (process == null) return new ArpResult(false, "netsh could not be started.", ArpErrorCode.Failed, true);
                    if (!process.WaitForExit(30000)) return new ArpResult(false, "netsh did not finish in time.", ArpErrorCode.Failed, true);
                    if (process.ExitCode == 0) return new ArpResult(true, successMessage, ArpErrorCode.None);
                    return new ArpResult(false, "netsh exited with code " + process.ExitCode + ".", ArpErrorCode.Failed, true);
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return new ArpResult(false, "Administrator approval was cancelled.", ArpErrorCode.UserCancelled);
            }
        }
    }
}
