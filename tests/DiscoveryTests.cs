/*
 * Device search and Set IP through the main window, against device stand-ins (stubs/device.py)
 * answering in the device namespace. Rows are read as "IP MAC Info", the IP without its padding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SolteRia.Tests
{
    [Collection(DeviceStandIn.Collection)]
    public class DiscoveryTests
    {
        [Fact]
        public void SearchShowsEachDeviceWithItsIpMacAndInfo()
        {
            string[] rows = null;
            using (new DeviceStandIn(
                "--lordelin", "02-10-00-00-00-01,192.168.50.41/24,Pump 3,1234,7",
                "--lantronix", "00-80-A3-00-00-01,192.168.50.42/24,XPort,Hall"))
            {
                // The wait holds until both rows exist and neither info cell still ends in
                // "Identifying...", so the info read over the network has arrived.
                RunMainWindow(async form =>
                    rows = await WaitForRowsAsync(form, found => found.Length == 2 && !found.Any(row => row.EndsWith("Identifying..."))));
            }

            // Product "1234" and piece "7" are expected as "(1234/0007)", with the piece padded to
            // four digits.
            Assert.Contains("192.168.50.41 02-10-00-00-00-01 Pump 3 (1234/0007)", rows);
            // The XPort name with its "Hall" field is expected as "XPort (Hall)".
            Assert.Contains("192.168.50.42 00-80-A3-00-00-01 XPort (Hall)", rows);
        }

        [Fact]
        public void SetIpMovesLordelinDeviceAndTheListFollows()
        {
            string[] rows = null;
            using (new DeviceStandIn("--lordelin", "02-10-00-00-00-02,192.168.50.43/24,Valve,1234,1"))
            {
                RunMainWindow(async form =>
                {
                    // The device must first be listed at its old address before its move is
                    // requested.
                    await WaitForRowsAsync(form, found => found.Any(row => row.StartsWith("192.168.50.43 ")));
                    var result = await form.SendUDPSetBroadcast(form.udpClient, PhysicalAddress.Parse("02-10-00-00-00-02"),
                        IPAddress.Parse("192.168.50.44"), IPAddress.Parse("255.255.255.0"));
                    // On failure, the returned message becomes the assertion text.
                    Assert.True(result.success, result.message);
                    await form.SearchDevicesAsync(false);
                    // Exactly one row at .44 is required, so a leftover row for .43 fails the
                    // wait.
                    rows = await WaitForRowsAsync(form, found => found.Length == 1 && found[0].StartsWith("192.168.50.44 "));
                });
            }

            Assert.Equal(new[] { "192.168.50.44 02-10-00-00-00-02 Valve (1234/0001)" }, rows);
        }

        [Fact]
        public void IdleListenerReportsNoSocketError()
        {
            var errors = new List<string>();
            using (var service = new DeviceDiscoveryService())
            {
                service.SocketError += errors.Add;
                // The service binds to loopback with interface name "lo". Initialize must report
                // true before the idle period starts.
                Assert.True(service.Initialize(IPAddress.Loopback, "lo"));
                // Sleeping one second past the receive timeout lets at least one receive time out
                // with no traffic. That timeout must not show up in errors.
                Thread.Sleep(DeviceDiscoveryService.UDP_RECEIVE_TIMEOUT + 1000);
            }

            // Checked after Dispose, so anything raised while the service shut down is counted
            // too.
            Assert.Empty(errors);
        }

        private static void RunMainWindow(Func<Form1, Task> body)
        {
            UiThread.Run(() =>
            {
                Exception failure = null;
                using (var form = new Form1())
                {
                    // The handler is async void, so anything thrown after its first await would
                    // land in the message loop. The try keeps it in failure instead.
                    form.Shown += async delegate
                    {
                        try
                        {
                            await body(form);
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        // Closing the form in every case ends Application.Run, so a failing body
                        // cannot hang the test.
                        form.Close();
                    };
                    Application.Run(form);
                }
                // The exception is rethrown outside the loop with its original stack trace kept,
                // so the test fails with the body's own exception.
                if (failure != null)
                    ExceptionDispatchInfo.Capture(failure).Throw();
            });
        }

        /// <summary>
        /// Reads the device list every 200 ms until <paramref name="done"/> holds or 20 s pass.
        /// </summary>
        private static async Task<string[]> WaitForRowsAsync(Form1 form, Func<string[], bool> done)
        {
            // The search covers child controls. Indexing [0] throws if the grid is missing.
            var grid = (DataGridView)form.Controls.Find("dataGridView1", true)[0];
            string[] rows = null;
            // 100 reads at 200 ms apart give the 20 s limit.
            for (int i = 0; i < 100; i++)
            {
                // Spaces are removed from the IP cell only, so padded IPs compare as plain dotted
                // text. The MAC and info cells are kept as they are.
                rows = grid.Rows.Cast<DataGridViewRow>()
                    .Select(row => $"{row.Cells[0].Value?.ToString().Replace(" ", "")} {row.Cells[1].Value} {row.Cells[2].Value}")
                    .ToArray();
                if (done(rows))
                    break;
                await Task.Delay(200);
            }
            // If the condition never held, the last read is returned anyway, and the caller's
            // assertion then fails showing those rows.
            return rows;
        }
    }
}
