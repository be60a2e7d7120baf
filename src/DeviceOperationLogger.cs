/*
 * Writes one plain-text log file per operation under the local application data folder. Begin
 * first deletes files older than seven days, then opens a new timestamped file and writes a header
 * of environment details and the caller's key/value pairs. The caller then uses Write,
 * WriteMessage and WriteException and disposes the logger when done. Each method catches its own
 * errors, and Begin returns null when the file cannot be set up, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace SolteRia
{
    internal sealed class DeviceOperationLogger : IDisposable
    {
        private readonly StreamWriter _writer;
        private bool _disposed;
        private static readonly object CleanupLock = new object();
        private const int RetentionDays = 7;

        private DeviceOperationLogger(StreamWriter writer)
        {
            _writer = writer;
        }

        public static DeviceOperationLogger Begin(string operation, params KeyValuePair<string, string>[] details)
        {
            try
            {
                CleanupExpiredLogs();
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lordelin", "Device Finder", "Logs");
                Directory.CreateDirectory(root);
                // Invalid filename characters are removed, not replaced, so "a/b" becomes "ab"; a
                // blank name becomes "Operation".
                string safe = string.IsNullOrWhiteSpace(operation) ? "Operation" : string.Concat(operation.Split(Path.GetInvalidFileNameChars()));
                // The file is overwritten rather than appended to, and AutoFlush writes each line
                // to the file as soon as it is written.
                var logger = new DeviceOperationLogger(new StreamWriter(Path.Combine(root, $"DeviceFinder-{safe}-{DateTime.Now:yyyyMMdd_HHmmss_fff}.log"), false, new UTF8Encoding(false)) { AutoFlush = true });
                logger.Write("Operation", operation);
                logger.Write("Started", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                logger.Write("Device Finder version", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown");
                logger.Write("OS", Environment.OSVersion.ToString());
                logger.Write(".NET", Environment.Version.ToString());
                logger.Write("Computer", Environment.MachineName);
                logger.Write("Process architecture", Environment.Is64BitProcess ? "64-bit" : "32-bit");
                if (details != null) foreach (KeyValuePair<string, string> item in details) logger.Write(item.Key, item.Value);
                logger.WriteMessage("Operation started.");
                return logger;
            }
            catch (Exception) { return null; }
        }

        public void Write(string name, string value)
        {
            // A disposed logger or a blank name writes nothing, and a null value is written as
            // empty.
            if (_disposed || string.IsNullOrWhiteSpace(name)) return;
            try { _writer.WriteLine(name + ": " + (value ?? string.Empty)); } catch (Exception) { }
        }

        public void WriteMessage(string message)
        {
            if (_disposed) return;
            try { _writer.WriteLine($"[{DateTime.Now:O}] {message}"); } catch (Exception) { }
        }

        public void WriteException(string message, Exception exception)
        {
            WriteMessage(message);
            if (exception != null) WriteMessage(exception.ToString());
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before the writer is disposed, so later writes return early even if
            // Dispose throws.
            _disposed = true;
            try { _writer.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// The optional directory and clock let callers choose another folder or reference time.
        /// Files whose last write time is earlier than now minus seven days are deleted. For
        /// example, at noon a file last written seven days earlier at 11:59 is deleted, while one
        /// written at 12:01 stays.
        /// </summary>
        internal static void CleanupExpiredLogs(string logDirectory = null, DateTime? now = null)
        {
            try
            {
                // The lock keeps concurrent cleanups within this process from running at the same
                // time.
                lock (CleanupLock)
                {
                    string root = logDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lordelin", "Device Finder", "Logs");
                    if (!Directory.Exists(root)) return;
                    DateTime threshold = (now ?? DateTime.Now).AddDays(-RetentionDays);
                    // Any failure silently ends the whole pass and leaves the remaining files for
                    // a later call.
                    foreach (string file in Directory.GetFiles(root, "*.log"))
                        if (File.GetLastWriteTime(file) < threshold) File.Delete(file);
                }
            }
            catch (Exception) { }
        }
    }
}
