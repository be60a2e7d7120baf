/*
 * Telnet jobs against a peer in the test that plays a device's setup menu on a loopback address:
 * the factory reset through Form1, identification through DataItem, the service's refusal of a
 * menu that is not a reset menu, and the per-host lock held for the external client.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SolteRia.Tests
{
    public class TelnetTests
    {
        /// <summary>
        /// The banner's first line holds the firmware name and its second holds the software
        /// version.
        /// </summary>
        private const string Banner = "*** Test firmware 6.1 ***\r\nSoftware version V6.10 (test)\r\n";
        /// <summary>
        /// Item 7 reads Defaults and the web port is 8080. The spaces at the end copy a real
        /// prompt's padding.
        /// </summary>
        private const string ResetMenu = "Internal WEB port : (8080)\r\n\r\nChange Setup:\r\n  0 Server\r\n  7 Defaults\r\n  8 Exit without save\r\n  9 Save and exit            ";

        [Fact]
        public void FactoryResetSendsEnterSevenAndNine()
        {
            // The form call takes no port, so the peer listens on 9999.
            var listener = Listen("127.0.0.2", 9999);
            string received = null;
            UiThread.Run(() =>
            {
                using (var form = new Form1())
                using (var context = new ApplicationContext())
                using (var timer = new System.Windows.Forms.Timer { Interval = 1 })
                {
                    // The timer is stopped first so the async handler runs once, on the message
                    // loop that Application.Run(context) starts.
                    timer.Tick += async delegate
                    {
                        timer.Stop();
                        // The peer is started before the reset, so the accept is already waiting
                        // when the form connects.
                        var peer = PlaySetupMenuAsync(listener, Banner, ResetMenu);
                        Task reset = form.ResetDeviceToFactoryDefaultsAsync("127.0.0.2", "00-20-4A-01-02-03");
                        received = (await peer).Received;
                        // The user closes the progress window with its close box while the device restarts.
                        ((Form)Application.OpenForms.OfType<FactoryResetProgressForm>().Single()).Close();
                        await reset;
                        // Exiting the context ends Application.Run, since the form was never
                        // passed to it.
                        context.ExitThread();
                    };
                    timer.Start();
                    Application.Run(context);
                }
            });
            listener.Stop();

            // Expected keystrokes: Enter to open setup, then 7 for defaults, then 9 to save and
            // exit, each ending in CRLF.
            Assert.Equal("\r\n7\r\n9\r\n", received);
        }

        [Fact]
        public async Task IdentificationReadsFirmwareWebPortAndSoftwareVersion()
        {
            var listener = Listen("127.0.0.3", 9999);
            var packet = new byte[30];
            // The MAC bytes go into the last six of the 30 bytes, offsets 24 to 29.
            new byte[] { 0x00, 0x20, 0x4A, 0x01, 0x02, 0x03 }.CopyTo(packet, 24);
            using (var item = new DataItem(packet, new IPEndPoint(IPAddress.Parse("127.0.0.3"), 30718)))
            {
                MethodInfo identify = typeof(DataItem).GetMethod("GetInfoFromTelnet", BindingFlags.NonPublic | BindingFlags.Instance);
                var peer = PlaySetupMenuAsync(listener, Banner, ResetMenu);
                // The firmware name is expected from the banner line with its asterisks stripped.
                string firmware = await (Task<string>)identify.Invoke(item, new object[] { "127.0.0.3", CancellationToken.None });
                await peer;
                // Without a firmware line, the same call is expected to return "Unknown" followed
                // by the version.
                peer = PlaySetupMenuAsync(listener, "Software version V6.10 (test)\r\n", ResetMenu);
                string version = await (Task<string>)identify.Invoke(item, new object[] { "127.0.0.3", CancellationToken.None });
                await peer;
                listener.Stop();

                Assert.Equal("Test firmware 6.1", firmware);
                // The web port is read from "Internal WEB port : (8080)" in the menu.
                Assert.Equal(8080, item.WebPort);
                Assert.Equal("Unknown V6.10", version);
            }
        }

        [Fact]
        public async Task MenuWithoutDefaultsGetsNoCommandFromTheBoundAddress()
        {
            // Port 0 takes a free port, which is then passed to the service explicitly.
            var listener = Listen("127.0.0.4", 0);
            // Item 7 here is Security, not Defaults, so the service must refuse to send it.
            var peer = PlaySetupMenuAsync(listener, Banner, "  7 Security\r\n  9 Save and exit ");
            await Assert.ThrowsAsync<InvalidOperationException>(() => new TelnetFactoryResetService().ResetToFactoryDefaultsAsync(
                "127.0.0.4", CancellationToken.None, IPAddress.Parse("127.0.0.5"), ((IPEndPoint)listener.LocalEndpoint).Port));
            var (received, from) = await peer;
            listener.Stop();

            // Only the first Enter was sent. No menu choice followed.
            Assert.Equal("\r\n", received);
            Assert.Equal(IPAddress.Parse("127.0.0.5"), from);
        }

        [Fact]
        public async Task ExternalClientReservationKeepsSessionsAway()
        {
            var listener = Listen("127.0.0.6", 9999);
            // The token cancels after 300 ms, which bounds the wait for the reserved host.
            using (var cancellation = new CancellationTokenSource(300))
            using (await TelnetSession.ReserveExternalClientAsync("127.0.0.6", CancellationToken.None))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TelnetSession.OpenAsync("127.0.0.6", 9999, cancellation.Token));
                // Nothing is pending at the listener, which shows OpenAsync never connected while
                // the reservation was held.
                Assert.False(listener.Pending());
            }
            // Once the reservation is disposed, opening succeeds. The listener's backlog completes
            // the connection without an accept, and the session is disposed at once.
            TelnetSession.OpenAsync("127.0.0.6", 9999, CancellationToken.None).Result.Dispose();
            listener.Stop();
        }

        private static TcpListener Listen(string address, int port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Plays one connection: the banner and setup prompt, then the menu after every line
        /// received until "9" (save and exit) or the client closes. Returns what the client sent
        /// and the address it came from.
        /// </summary>
        private static async Task<(string Received, IPAddress From)> PlaySetupMenuAsync(TcpListener listener, string banner, string menu)
        {
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            {
                NetworkStream stream = client.GetStream();
                var received = new StringBuilder();
                byte[] text = Encoding.ASCII.GetBytes(banner + "\r\nPress Enter for Setup Mode \r\n");
                await stream.WriteAsync(text, 0, text.Length);
                var buffer = new byte[256];
                int count;
                // The loop ends once the client has sent "9" and CRLF, or when a read returns 0
                // because the client closed.
                while (!received.ToString().EndsWith("9\r\n") && (count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    // The menu is sent again after each complete line except the final 9, as a
                    // device answers each choice.
                    if (received.ToString().EndsWith("\n") && !received.ToString().EndsWith("9\r\n"))
                    {
                        text = Encoding.ASCII.GetBytes(menu + "Your choice ? ");
                        await stream.WriteAsync(text, 0, text.Length);
                    }
                }
                // The remote address shows which local address the client bound to.
                return (received.ToString(), ((IPEndPoint)client.Client.RemoteEndPoint).Address);
            }
        }
    }
}
