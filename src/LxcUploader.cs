/*
 * SKELETON: runs the LordeNia uploader.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolteRia
{
    internal sealed class LxcUploader : IDisposable
    {
        public event Action<string, FwLogLevel> LogReceived;
        public event Action<int> ProgressChanged;
        public LxcUploader(string exePath = null) { LogReceived?.Invoke(null, FwLogLevel.Info); ProgressChanged?.Invoke(0); }
        public Task<string> GetFileInfoAsync(string filePath, CancellationToken cancellationToken = default) { throw new NotImplementedException(); }
        public Task<string> GetVersionAsync(CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public Task<ProbeResult> ProbeAsync(string ip, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public Task<UploadResponse> UploadAsync(string filePath, string targetIp, UploadOptions options, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public void Cancel() { }
        public void Dispose() { }
    }
}
