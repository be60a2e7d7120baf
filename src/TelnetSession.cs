/*
 * SKELETON: one Telnet connection to a device's setup port.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace SolteRia
{
    internal sealed class TelnetSession : IDisposable
    {
        public static readonly string SetupPrompt = "Press Enter";
        public static readonly string MenuPrompt = "Your choice ?";
        public static Task<TelnetSession> OpenAsync(string host, int port, CancellationToken cancellationToken, bool discardPrivilegedNoticeAndScreen = false, IPAddress localIp = null, int writeTimeoutMs = 3000) { throw new NotImplementedException(); }
        public static Task<IDisposable> ReserveExternalClientAsync(string host, CancellationToken cancellationToken) { throw new NotImplementedException(); }
        public Task<string> ReadUntilAsync(string prompt, int timeoutMs, string step) { throw new NotImplementedException(); }
        public Task WriteAsync(string text, string step) { throw new NotImplementedException(); }
        public Task WaitForSaveAsync() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
