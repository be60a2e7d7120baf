/*
 * One Telnet connection to a device's setup port (TCP 9999). The device has a single setup
 * session, so each connection to a host, and the external Telnet client started by Open Telnet,
 * first takes that host's lock; a session keeps it until it is disposed. Reads collect text until a
 * prompt appears and drop Telnet option negotiation (IAC) bytes. A connect, read or write that runs
 * out of time throws TimeoutException, a connection the device closes throws IOException, and a
 * host whose lock stays taken throws InvalidOperationException (the setup port is not available).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolteRia
{
    internal sealed class TelnetSession : IDisposable
    {
        /// <summary>
        /// Printed by the device when the connection opens; Enter then shows the setup menu.
        /// </summary>
        public static readonly string SetupPrompt = "Press Enter for Setup Mode";

        /// <summary>
        /// Ends every listing of the setup menu.
        /// </summary>
        public static readonly string MenuPrompt = "Your choice ?";

        private const int ConnectTimeoutMilliseconds = 5000;

        /// <summary>
        /// How long a connection or reservation waits for another one to the same host to end before
        /// the setup port counts as not available. One identification or reset fits in it.
        /// </summary>
        private const int HostLockTimeoutMilliseconds = 15000;

        /// <summary>
        /// How long the device may take to store the settings and close the connection after 9.
        /// </summary>
        private const int SaveTimeoutMilliseconds = 10000;

        private static readonly Dictionary<string, SemaphoreSlim> HostLocks = new Dictionary<string, SemaphoreSlim>();

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _hostLock;
        private readonly CancellationToken _cancellationToken;
        private readonly int _writeTimeoutMs;
        private readonly StringBuilder _received = new StringBuilder();
        private readonly byte[] _buffer = new byte[1024];
        private bool _discardPrivilegedNoticeAndScreen;
        /// <summary>
        /// Position in a Telnet command: 0 text, 1 after IAC, 2 before the option byte of
        /// WILL/WONT/DO/DONT, 3 inside a subnegotiation, 4 after IAC inside a subnegotiation.
        /// </summary>
        private int _telnetCommandState;
        private bool _disposed;

        private TelnetSession(TcpClient client, SemaphoreSlim hostLock, CancellationToken cancellationToken, bool discardPrivilegedNoticeAndScreen, int writeTimeoutMs)
        {
            _client = client;
            _stream = client.GetStream();
            _hostLock = hostLock;
            _cancellationToken = cancellationToken;
            _discardPrivilegedNoticeAndScreen = discardPrivilegedNoticeAndScreen;
            _writeTimeoutMs = writeTimeoutMs;
        }

        /// <summary>
        /// Takes the host's lock and connects, from localIp when given. With
        /// discardPrivilegedNoticeAndScreen the first read returns only its prompt, without the
        /// notice and screen the device shows before it; identification keeps them to parse them.
        /// The cancellation token also ends every later read and write.
        /// </summary>
        public static async Task<TelnetSession> OpenAsync(string host, int port, CancellationToken cancellationToken, bool discardPrivilegedNoticeAndScreen = false, IPAddress localIp = null, int writeTimeoutMs = 3000)
        {
            SemaphoreSlim hostLock = await AcquireHostLockAsync(host, cancellationToken);
            var client = localIp == null ? new TcpClient(AddressFamily.InterNetwork) : new TcpClient(new IPEndPoint(localIp, 0));
            try
            {
                await WithTimeoutAsync(client.ConnectAsync(host, port), ConnectTimeoutMilliseconds, client, cancellationToken, "connect to " + host + ":" + port);
                return new TelnetSession(client, hostLock, cancellationToken, discardPrivilegedNoticeAndScreen, writeTimeoutMs);
            }
            catch
            {
                client.Close();
                hostLock.Release();
                throw;
            }
        }

        /// <summary>
        /// Holds the host's lock, so no session opens while the external client uses the device's
        /// setup session. Dispose the result when the client has exited.
        /// </summary>
        public static async Task<IDisposable> ReserveExternalClientAsync(string host, CancellationToken cancellationToken)
        {
            return new Reservation(await AcquireHostLockAsync(host, cancellationToken));
        }

        /// <summary>
        /// Returns the text received up to and including the prompt; later text stays for the next
        /// read. The time-out covers the whole read.
        /// </summary>
        public async Task<string> ReadUntilAsync(string prompt, int timeoutMs, string step)
        {
            var stopwatch = Stopwatch.StartNew();
            int index;
            while ((index = _received.ToString().IndexOf(prompt, StringComparison.Ordinal)) < 0)
            {
                int count = await ReadAsync(Math.Max(1, timeoutMs - (int)stopwatch.ElapsedMilliseconds), step);
                if (count == 0)
                    throw new IOException("The device closed the Telnet connection (" + step + ").");
                Append(count);
            }

            int length = index + prompt.Length;
            string text = _received.ToString(0, length);
            _received.Remove(0, length);
            if (_discardPrivilegedNoticeAndScreen)
            {
                _discardPrivilegedNoticeAndScreen = false;
                text = prompt;
            }
            return text;
        }

        public async Task WriteAsync(string text, string step)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            await WithTimeoutAsync(_stream.WriteAsync(bytes, 0, bytes.Length), _writeTimeoutMs, _client, _cancellationToken, step);
        }

        /// <summary>
        /// Returns once the device, having taken "9" (save and exit), closes the connection to
        /// restart; what it prints meanwhile is dropped.
        /// </summary>
        public async Task WaitForSaveAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                while (await ReadAsync(Math.Max(1, SaveTimeoutMilliseconds - (int)stopwatch.ElapsedMilliseconds), "save and exit") > 0)
                {
                }
            }
            catch (IOException)
            {
                // A device that restarts may reset the connection instead of closing it.
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _client.Close();
            _hostLock.Release();
        }

        private static async Task<SemaphoreSlim> AcquireHostLockAsync(string host, CancellationToken cancellationToken)
        {
            SemaphoreSlim hostLock;
            lock (HostLocks)
            {
                if (!HostLocks.TryGetValue(host, out hostLock))
                    HostLocks.Add(host, hostLock = new SemaphoreSlim(1, 1));
            }
            if (!await hostLock.WaitAsync(HostLockTimeoutMilliseconds, cancellationToken))
                throw new InvalidOperationException("The Telnet setup port of " + host + " is in use by another Telnet session. Close it and try again.");
            return hostLock;
        }

        private async Task<int> ReadAsync(int timeoutMs, string step)
        {
            Task<int> read = _stream.ReadAsync(_buffer, 0, _buffer.Length);
            await WithTimeoutAsync(read, timeoutMs, _client, _cancellationToken, step);
            return read.Result;
        }

        /// <summary>
        /// Adds the received bytes as text, without Telnet commands (IAC sequences); IAC IAC is a
        /// data byte 255.
        /// </summary>
        private void Append(int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte b = _buffer[i];
                switch (_telnetCommandState)
                {
                    case 0:
                        if (b == 255) _telnetCommandState = 1;
                        else _received.Append((char)b);
                        break;
                    case 1:
                        if (b == 255) _received.Append((char)b);
                        _telnetCommandState = b >= 251 && b <= 254 ? 2 : b == 250 ? 3 : 0;
                        break;
                    case 2:
                        _telnetCommandState = 0;
                        break;
                    case 3:
                        if (b == 255) _telnetCommandState = 4;
                        break;
                    case 4:
                        _telnetCommandState = b == 240 ? 0 : 3;
                        break;
                }
            }
        }

        /// <summary>
        /// Waits for the operation through NetworkTask; when the time runs out or the token is
        /// cancelled, closes the connection (which ends the operation) and throws TimeoutException
        /// or OperationCanceledException. A fault of the operation itself is rethrown.
        /// </summary>
        private static async Task WithTimeoutAsync(Task operation, int timeoutMs, TcpClient client, CancellationToken cancellationToken, string step)
        {
            using (cancellationToken.Register(client.Close))
            {
                bool inTime;
                try
                {
                    inTime = await NetworkTask.WaitWithTimeoutAsync(operation, timeoutMs, client.Close, step);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (!inTime)
                    throw new TimeoutException("The device did not answer within " + timeoutMs + " ms (" + step + ").");
            }
        }

        private sealed class Reservation : IDisposable
        {
            private SemaphoreSlim _hostLock;

            public Reservation(SemaphoreSlim hostLock)
            {
                _hostLock = hostLock;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _hostLock, null)?.Release();
            }
        }
    }
}
