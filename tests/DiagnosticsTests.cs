/*
 * The diagnostics export, the application log it carries, and the time limit on network tasks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace SolteRia.Tests
{
    /// <summary>
    /// Tests three diagnostics paths. The first checks that a logged line, a context string and
    /// network details all reach the exported zip. The second checks that
    /// NetworkTask.WaitWithTimeoutAsync returns false and runs its close callback when the awaited
    /// task never finishes. The third checks that a refused connection inside the time limit
    /// returns no client and leaves the error on the DataItem. The static constructor runs before
    /// the first test of the class and only fills XDG_DATA_HOME when nothing has set it.
    /// </summary>
    public class DiagnosticsTests
    {
        static DiagnosticsTests()
        {
            // tests/run gives every run its own data folder; keep a bare `dotnet test` out of the user's too.
            if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null)
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "solteria-tests-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public async Task ExportHoldsLoggedLinesAndContext()
        {
            // A fresh GUID per run lets the zip search match this run's log line and not lines
            // that earlier runs left in the same log.
            string marker = Guid.NewGuid().ToString("N");
            DeviceLogger.Info("Test", "logged " + marker);
            string zipPath = Path.Combine(Path.GetTempPath(), marker + ".zip");
            try
            {
                await DiagnosticsService.ExportAsync(zipPath, "context " + marker);

                using (var zip = new ZipArchive(File.OpenRead(zipPath)))
                {
                    string Read(ZipArchiveEntry entry) { using (var reader = new StreamReader(entry.Open())) return reader.ReadToEnd(); }
                    // The logged line is expected in the form "[Test] logged <marker>". It may sit
                    // in any entry under Logs/, so the assertion passes as soon as one entry
                    // contains it.
                    Assert.Contains(zip.Entries, entry => entry.FullName.StartsWith("Logs/") && Read(entry).Contains("[Test] logged " + marker));
                    Assert.Contains("context " + marker, Read(zip.GetEntry("context.txt")));
                    Assert.Contains("Computer: ", Read(zip.GetEntry("network.txt")));
                }
            }
            finally
            {
                // This runs even when an assertion fails. File.Delete does not throw if the export
                // never created the file.
                File.Delete(zipPath);
            }
        }

        [Fact]
        public async Task WaitGivesUpAfterTheTimeout()
        {
            // Nothing ever completes this source, so only the 50 ms limit can end the wait.
            var never = new TaskCompletionSource<bool>();
            bool closed = false;

            Assert.False(await NetworkTask.WaitWithTimeoutAsync(never.Task, 50, () => closed = true, "test"));
            Assert.True(closed);
        }

        [Fact]
        public async Task ConnectFaultInTimeReachesDataItem()
        {
            // Binding to port 0 makes the system pick a free port. Stopping the listener at once
            // leaves that port closed, so a connect to it is refused well before the 5000 passed
            // below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The 30 zero bytes and port 30718 serve only to build an item. The connect target
            // comes from the invoke arguments.
            var item = new DataItem(new byte[30], new IPEndPoint(IPAddress.Loopback, 30718));
            MethodInfo connect = typeof(DataItem).GetMethod("ConnectWithTimeoutAsync", BindingFlags.NonPublic | BindingFlags.Instance);

            // Invoke returns the method's task as object, so it is cast before awaiting. A failure
            // is expected to come back as a null client, not as a thrown exception.
            var client = await (Task<TcpClient>)connect.Invoke(item, new object[] { "127.0.0.1", closedPort, 5000 });

            Assert.Null(client);
            Assert.StartsWith("Connection failed", item.LastError);
        }
    }
}
