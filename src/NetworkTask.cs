/*
 * SKELETON: time limits for network tasks.
 */
using System;
using System.Threading.Tasks;

namespace SolteRia
{
    internal static class NetworkTask
    {
        public static Task<bool> WaitWithTimeoutAsync(Task task, int timeoutMs, Action onTimeout, string operation) { throw new NotImplementedException(); }
        public static void ObserveCompletion(Task task, string operation) { }
    }
}
