/*
 * ARP jobs against this namespace's neighbor table (eth0 = 192.168.50.1/24 from stubs/netns.sh),
 * reached through ArpHelper and the netsh stand-in in stubs/ (put on PATH here when missing).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using SolteRia.Lantronix;
using Xunit;

namespace SolteRia.Tests
{
    public class ArpTests
    {
        /// <summary>
        /// LocalIp must belong to an adapter on this machine; the static constructor finds the
        /// adapter by it, and First throws when none has it, which fails every test in the class.
        /// </summary>
        static readonly IPAddress LocalIp = IPAddress.Parse("192.168.50.1");
        static readonly NetworkInterface Adapter;
        static readonly int Index;

        static ArpTests()
        {
            // The stubs folder lies four levels above the test output folder; putting it first on
            // PATH makes its netsh win over any other netsh.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Adapter = NetworkInterface.GetAllNetworkInterfaces().First(nic => nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(LocalIp)));
            // Index is the IPv4 interface index, the number both netsh and ArpHelper use to name
            // the adapter.
            Index = Adapter.GetIPProperties().GetIPv4Properties().Index;
        }

        static void Netsh(string verb, string ip, string store, string mac = null)
        {
            string neighbor = mac == null ? "" : " neighbor=" + mac;
            using (var process = Process.Start(new ProcessStartInfo("netsh", $"interface ipv4 {verb} neighbors interface={Index} address={ip}{neighbor} store={store}") { UseShellExecute = false, RedirectStandardOutput = true }))
                process.WaitForExit();
        }

        [Fact]
        public void InspectFlagsAStaticEntryThatDisagreesWithDiscoveryAndLeavesAMatchingOne()
        {
            // The static entry for .20 (MAC ...99) disagrees with what discovery saw (...20),
            // while .21 agrees. So exactly one request, for .20, is expected. Its PersistentMac
            // should be null because the entry added here is expected only in the active store.
            var seen = PhysicalAddress.Parse("02-00-00-00-00-20");
            var same = PhysicalAddress.Parse("02-00-00-00-00-21");
            Assert.True(ArpHelper.AddStaticArpEntry(IPAddress.Parse("192.168.50.20"), PhysicalAddress.Parse("02-00-00-00-00-99"), Index).Success);
            Assert.True(ArpHelper.AddStaticArpEntry(IPAddress.Parse("192.168.50.21"), same, Index).Success);
            try
            {
                var requests = ArpMismatchService.Inspect(new[]
                {
                    new DiscoveryObservation(IPAddress.Parse("192.168.50.20"), seen, DateTime.UtcNow),
                    new DiscoveryObservation(IPAddress.Parse("192.168.50.21"), same, DateTime.UtcNow)
                }, Adapter, LocalIp);

                var request = Assert.Single(requests);
                Assert.Equal("192.168.50.20", request.DeviceIp);
                Assert.Equal("02-00-00-00-00-99", request.ActiveMac);
                Assert.Null(request.PersistentMac);
            }
            finally
            {
                // Both entries are deleted even when an assertion fails, so the next run starts
                // without them.
                Netsh("delete", "192.168.50.20", "active");
                Netsh("delete", "192.168.50.21", "active");
            }
        }

        [Fact]
        public void HelperRunsRejectARequestWhoseInterfaceIdIsNotAGuid()
        {
            // On this namespace Adapter.Id is the interface name, not a GUID, so both helpers must
            // refuse the same mapping with exit code 1.
            var mapping = new ArpRepairRequest { InterfaceId = Adapter.Id, InterfaceIndex = Index, LocalIp = "192.168.50.1", DeviceIp = "192.168.50.22", DeviceMac = "02-00-00-00-00-22", ActiveMac = "02-00-00-00-00-99", PersistentMac = "02-00-00-00-00-99" };
            var target = new TargetArpRepairRequest { SourceIp = "10.9.8.7", Mapping = mapping };

            Assert.Equal(1, ArpMismatchService.RunHelper(ArpMismatchService.EncodeRequests(new[] { mapping })));
            // The target helper takes Base64 of the UTF-8 JSON of a TargetArpRepairRequest, built
            // here by hand.
            Assert.Equal(1, TargetArpRepairService.RunHelper(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(target)))));
        }

        [Fact]
        public void TargetRepairRemovesThePersistentAndTheActiveEntry()
        {
            // A persistent entry with the wrong MAC ...99 stands in the way of .23. The mapping
            // below uses a braced random GUID ("B" format), so the interface id check passes.
            Netsh("add", "192.168.50.23", "persistent", "02-00-00-00-00-99");
            var ip = IPAddress.Parse("192.168.50.23");
            var request = new TargetArpRepairRequest
            {
                SourceIp = "10.9.8.7",
                Mapping = new ArpRepairRequest { InterfaceId = Guid.NewGuid().ToString("B"), InterfaceIndex = Index, LocalIp = "192.168.50.1", DeviceIp = "192.168.50.23", DeviceMac = "02-00-00-00-00-23", ActiveMac = "02-00-00-00-00-99", PersistentMac = "02-00-00-00-00-99" }
            };
            try
            {
                // RemoveConfirmedEntries gets a state reader, a delete callback whose bool picks
                // the persistent store, and a final action that does nothing here. Afterwards
                // neither store may hold a MAC for .23.
                TargetArpRepairService.RemoveConfirmedEntries(request, () => TargetArpRepairService.ReadState(request.Mapping),
                    persistent => ArpHelper.DeleteNeighbor(ip, Index, persistent), () => { });

                var after = TargetArpRepairService.ReadState(request.Mapping);
                Assert.Null(after.PersistentMac);
                Assert.Null(after.ActiveMac);
            }
            finally
            {
                // Both stores are cleaned, since a failed removal could leave either entry behind.
                Netsh("delete", "192.168.50.23", "persistent");
                Netsh("delete", "192.168.50.23", "active");
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ArpTrickRemovesItsTemporaryEntryWhenNoDeviceAnswers()
        {
            // No device answers for this MAC, so the forced set must fail with the configurator's
            // message. The temporary neighbor entry it added for .77 must be gone afterwards.
            var newIp = IPAddress.Parse("192.168.50.77");
            var result = await LantronixIpConfigurator.ForceSetIpByMacAsync(PhysicalAddress.Parse("00-80-A3-00-00-77"), newIp,
                IPAddress.Parse("255.255.255.0"), IPAddress.Any, localIp: LocalIp);

            Assert.False(result.success);
            Assert.StartsWith("Nepodařilo se načíst konfiguraci", result.message);
            Assert.False(ArpHelper.TryGetArpEntry(newIp, Index, out _, out _));
        }
    }
}
