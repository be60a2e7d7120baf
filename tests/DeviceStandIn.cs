/*
 * Runs stubs/device.py, the device stand-in, in the device namespace "<prefix>-dev" (prefix from
 * $SOLTERIA_NS, default "solteria") for the length of a test, and stops it on Dispose. Tests that
 * use it run inside "<prefix>-pc" and belong to the "Device stand-ins" collection, which runs
 * alone, so that no two tests put devices on the shared network at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SolteRia.Tests
{
    [CollectionDefinition(DeviceStandIn.Collection, DisableParallelization = true)]
    public class DeviceStandInCollection
    {
    }

    internal sealed class DeviceStandIn : IDisposable
    {
        public const string Collection = "Device stand-ins";

        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        /// <summary>
        /// Starts device.py with these arguments (e.g. "--lordelin", "MAC,IP/PREFIX,NAME,PRODUCT,PIECE")
        /// and returns once its devices answer.
        /// </summary>
        public DeviceStandIn(params string[] arguments)
        {
            string prefix = Environment.GetEnvironmentVariable("SOLTERIA_NS");
            if (string.IsNullOrEmpty(prefix))
                prefix = "solteria";
            string script = Path.Combine(RepositoryRoot, "stubs", "device.py");
            var info = new ProcessStartInfo("ip", $"netns exec {prefix}-dev python3 -u \"{script}\" "
                + string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var ready = new ManualResetEventSlim();
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (sender, e) =>
            {
                Record(e.Data);
                if (e.Data == "ready")
                    ready.Set();
            };
            _process.ErrorDataReceived += (sender, e) => Record(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (!ready.Wait(10000))
            {
                Dispose();
                throw new InvalidOperationException("device.py did not start:\n" + Output);
            }
        }

        /// <summary>
        /// What the stand-in has logged so far.
        /// </summary>
        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>
        /// The folder holding stubs/, found by walking up from the test assembly.
        /// </summary>
        public static string RepositoryRoot
        {
            get
            {
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "stubs", "device.py")))
                    folder = folder.Parent ?? throw new DirectoryNotFoundException("stubs/device.py not found");
                return folder.FullName;
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // SIGTERM lets the stand-in remove its interfaces; Process.Kill would not.
                using (var kill = Process.Start("kill", "-TERM " + _process.Id))
                    kill.WaitForExit();
                _process.WaitForExit(5000);
            }
            _process.Dispose();
        }

        private void Record(string line)
        {
            if (line != null)
                lock (_output) _output.AppendLine(line);
        }
    }
}
