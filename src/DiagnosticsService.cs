/*
 * Keeps the application log and builds the diagnostics export. Write appends each DeviceLogger
 * line to a daily file in the per-user Logs folder that DeviceOperationLogger also uses, so the
 * same seven-day clean-up applies. CaptureNetworkSnapshotAsync adds a titled block to that log:
 * the caller's context and, when asked, the adapters (addresses, masks, gateways) with their
 * neighbor (ARP) entries as ArpHelper reads them. ExportAsync writes a ZIP with every log in the
 * folder, a fresh network snapshot and the caller's context.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SolteRia.Lantronix;

namespace SolteRia
{
    internal static class DiagnosticsService
    {
        private static readonly object WriteLock = new object();
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Read on each call, like DeviceOperationLogger, so the folder follows the current user
        /// profile (and XDG_DATA_HOME under Mono).
        /// </summary>
        private static string LogDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lordelin", "Device Finder", "Logs");

        /// <summary>
        /// Appends one already formatted line to today's application log. Never throws: a line
        /// that can't be written is lost.
        /// </summary>
        public static void Write(string line)
        {
            try
            {
                lock (WriteLock)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(Path.Combine(LogDirectory, $"DeviceFinder-Application-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine, Utf8);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes the title, the context and, if includeNetworkSnapshot, the adapters and ARP
        /// entries to the application log. Runs on a pool thread and swallows its own errors,
        /// since callers await it in finally blocks or discard it.
        /// </summary>
        public static Task CaptureNetworkSnapshotAsync(string title, string context, bool includeNetworkSnapshot = true)
        {
            return Task.Run(() =>
            {
                try
                {
                    var text = new StringBuilder();
                    text.AppendLine($"[{DateTime.Now:O}] === {title} ===");
                    if (!string.IsNullOrWhiteSpace(context)) text.AppendLine(context.TrimEnd());
                    if (includeNetworkSnapshot) text.Append(BuildNetworkSnapshot());
                    Write(text.ToString().TrimEnd());
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Writes zipPath (replacing it) with context.txt, network.txt and Logs/*.log. Errors
        /// propagate to the caller.
        /// </summary>
        public static Task ExportAsync(string zipPath, string context)
        {
            return Task.Run(() =>
            {
                string snapshot = BuildNetworkSnapshot();
                using (var zip = new ZipArchive(new FileStream(zipPath, FileMode.Create, FileAccess.Write), ZipArchiveMode.Create))
                {
                    AddText(zip, "context.txt", context ?? string.Empty);
                    AddText(zip, "network.txt", snapshot);
                    string[] logs = Directory.Exists(LogDirectory) ? Directory.GetFiles(LogDirectory, "*.log") : new string[0];
                    foreach (string file in logs)
                    {
                        // Operation logs still being written are open with FileShare.Read, so share write access too.
                        lock (WriteLock)
                        {
                            using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var target = zip.CreateEntry("Logs/" + Path.GetFileName(file)).Open())
                                source.CopyTo(target);
                        }
                    }
                }
            });
        }

        private static void AddText(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), Utf8))
                writer.Write(text);
        }

        /// <summary>
        /// Computer name, then each adapter with its IPv4 addresses, masks and gateways, followed by
        /// its persistent ARP entries and the active entry of each gateway and persistent address.
        /// An adapter whose ARP entries can't be read gets a line saying so.
        /// </summary>
        private static string BuildNetworkSnapshot()
        {
            var text = new StringBuilder();
            text.AppendLine("Computer: " + Environment.MachineName);
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = ni.GetIPProperties();
                text.AppendLine($"Adapter: {ni.Name} ({ni.Description}); type={ni.NetworkInterfaceType}; status={ni.OperationalStatus}; MAC={ni.GetPhysicalAddress()}; id={ni.Id}");
                foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                    text.AppendLine(address.Address.AddressFamily == AddressFamily.InterNetwork
                        ? $"  Address: {address.Address} mask {address.IPv4Mask}"
                        : $"  Address: {address.Address}");
                IPAddress[] gateways = properties.GatewayAddresses.Select(gateway => gateway.Address).ToArray();
                foreach (IPAddress gateway in gateways)
                    text.AppendLine($"  Gateway: {gateway}");

                int index;
                try { index = properties.GetIPv4Properties()?.Index ?? 0; }
                catch (NetworkInformationException) { continue; }
                if (index == 0) continue;
                try
                {
                    var persistent = ArpHelper.GetPersistentEntries(index);
                    foreach (var entry in persistent)
                        text.AppendLine($"  ARP persistent: {entry.Key} -> {entry.Value}");
                    foreach (IPAddress ip in gateways.Where(gateway => gateway.AddressFamily == AddressFamily.InterNetwork)
                        .Concat(persistent.Keys.Select(IPAddress.Parse)).Distinct())
                    {
                        if (ArpHelper.TryGetArpEntry(ip, index, out PhysicalAddress mac, out bool isStatic))
                            text.AppendLine($"  ARP active: {ip} -> {mac} ({(isStatic ? "static" : "dynamic")})");
                    }
                }
                catch (Exception ex)
                {
                    text.AppendLine("  ARP entries unavailable: " + ex.Message);
                }
            }
            return text.ToString();
        }
    }
}
