/*
 * SKELETON: application log, network snapshots and the diagnostics export.
 */
using System;
using System.Threading.Tasks;

namespace SolteRia
{
    internal static class DiagnosticsService
    {
        public static void Write(string line) { }
        public static Task CaptureNetworkSnapshotAsync(string title, string context, bool includeNetworkSnapshot = true) { return Task.CompletedTask; }
        public static Task ExportAsync(string zipPath, string context) { throw new NotImplementedException(); }
    }
}
