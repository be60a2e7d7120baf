/*
 * Runs the LordeNia uploader (LordeNia\LordeNia.exe beside the program) as one process per
 * operation, with a verb each: "info <file>", "version", "probe <ip>" and
 * "upload <file> <ip> [--force-xpico] [--force-msp] [--skip-pn-check]". While it runs, the
 * uploader writes one item per line on standard output: "log <level> <text>", "progress <percent>"
 * and, last, "result <JSON object>" with snake_case names. The exit code is the result code.
 * Log and progress lines are raised as events on the reading thread, not the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolteRia
{
    internal sealed class LxcUploader : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        private readonly string _exePath;
        private readonly object _processLock = new object();
        /// <summary>
        /// The uploader process of the operation now running, or null between operations.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Sticky: after Cancel every running and later operation ends in OperationCanceledException.
        /// </summary>
        private bool _cancelled;

        public event Action<string, FwLogLevel> LogReceived;
        public event Action<int> ProgressChanged;

        public LxcUploader(string exePath = null)
        {
            _exePath = exePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LordeNia", "LordeNia.exe");
        }

        /// <summary>
        /// Returns the package's metadata as JSON text, or null when the package has none.
        /// </summary>
        public async Task<string> GetFileInfoAsync(string filePath, CancellationToken cancellationToken = default)
        {
            UploaderRun run = await RunAsync(cancellationToken, "info", filePath);
            ThrowIfFailed(run, "info");
            return run.Result;
        }

        public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
        {
            UploaderRun run = await RunAsync(cancellationToken, "version");
            ThrowIfFailed(run, "version");
            if (run.Result == null)
                return null;
            using (JsonDocument document = JsonDocument.Parse(run.Result))
                return document.RootElement.GetProperty("version").GetString();
        }

        /// <summary>
        /// Returns null when the uploader printed no result.
        /// </summary>
        public async Task<ProbeResult> ProbeAsync(string ip, CancellationToken cancellationToken)
        {
            UploaderRun run = await RunAsync(cancellationToken, "probe", ip);
            ThrowIfFailed(run, "probe");
            return run.Result == null ? null : JsonSerializer.Deserialize<ProbeResult>(run.Result, JsonOptions);
        }

        /// <summary>
        /// Never returns null. Code is the result's result_code, else the exit code; an exit code
        /// that says the process could not be loaded also becomes the message.
        /// </summary>
        public async Task<UploadResponse> UploadAsync(string filePath, string targetIp, UploadOptions options, CancellationToken cancellationToken)
        {
            var arguments = new List<string> { "upload", filePath, targetIp };
            if (options?.ForceXpico == true)
                arguments.Add("--force-xpico");
            if (options?.ForceMsp == true)
                arguments.Add("--force-msp");
            if (options?.SkipPnCheckWhenUnknown == true)
                arguments.Add("--skip-pn-check");

            UploaderRun run = await RunAsync(cancellationToken, arguments.ToArray());
            UploadResponse response = run.Result == null
                ? new UploadResponse()
                : JsonSerializer.Deserialize<UploadResponse>(run.Result, JsonOptions);
            response.ExitCode = run.ExitCode;
            response.Code = (FwUploadResult)(response.ResultCode ?? run.ExitCode);

            string loaderFailure = FirmwareUploadPolicy.DescribeLoaderFailure(run.ExitCode);
            if (loaderFailure != null)
                response.Message = response.ErrorMessage = loaderFailure;
            return response;
        }

        /// <summary>
        /// Kills the running uploader process; the awaited operation then throws
        /// OperationCanceledException.
        /// </summary>
        public void Cancel()
        {
            lock (_processLock)
            {
                _cancelled = true;
                KillProcess();
            }
        }

        public void Dispose()
        {
            Cancel();
        }

        private Task<UploaderRun> RunAsync(CancellationToken cancellationToken, params string[] arguments)
        {
            if (!File.Exists(_exePath))
                throw new FileNotFoundException("LordeNia.exe was not found.", _exePath);
            return Task.Run(() => Run(arguments, cancellationToken), cancellationToken);
        }

        private UploaderRun Run(string[] arguments, CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo(_exePath, string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                CreateNoWindow = true
            };

            string result = null;
            using (var process = new Process { StartInfo = startInfo })
            using (cancellationToken.Register(Cancel))
            {
                lock (_processLock)
                {
                    if (_cancelled)
                        throw new OperationCanceledException(cancellationToken);
                    process.Start();
                    _process = process;
                }

                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (line.StartsWith("result ", StringComparison.Ordinal))
                        result = line.Substring("result ".Length);
                    else
                        HandleOutputLine(line);
                }
                process.WaitForExit();

                lock (_processLock)
                {
                    _process = null;
                    if (_cancelled)
                        throw new OperationCanceledException(cancellationToken);
                }
                return new UploaderRun(process.ExitCode, result);
            }
        }

        /// <summary>
        /// "progress 40" raises ProgressChanged(40); "log warning text" raises LogReceived with
        /// Warning; any other line is passed on as Info text.
        /// </summary>
        private void HandleOutputLine(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 3);
            if (parts[0] == "progress" && parts.Length == 2 && int.TryParse(parts[1], out int percent))
            {
                ProgressChanged?.Invoke(percent);
            }
            else if (parts[0] == "log" && parts.Length == 3 && Enum.TryParse(parts[1], true, out FwLogLevel level))
            {
                LogReceived?.Invoke(parts[2], level);
            }
            else
            {
                LogReceived?.Invoke(line, FwLogLevel.Info);
            }
        }

        private void KillProcess()
        {
            try
            {
                _process?.Kill();
            }
            catch (InvalidOperationException)
            {
                // The process has already exited.
            }
        }

        /// <summary>
        /// Only an upload turns its exit code into a result; the other verbs must exit with 0.
        /// </summary>
        private static void ThrowIfFailed(UploaderRun run, string verb)
        {
            if (run.ExitCode != 0)
                throw new InvalidOperationException(FirmwareUploadPolicy.DescribeLoaderFailure(run.ExitCode)
                    ?? $"LordeNia {verb} failed with exit code {run.ExitCode}.");
        }

        private sealed class UploaderRun
        {
            public UploaderRun(int exitCode, string result)
            {
                ExitCode = exitCode;
                Result = result;
            }

            public int ExitCode { get; }
            /// <summary>
            /// The JSON text of the "result" line, or null when there was none.
            /// </summary>
            public string Result { get; }
        }
    }
}
