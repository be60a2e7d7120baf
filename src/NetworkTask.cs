/*
 * Time limits for network tasks that have no time-out of their own (TcpClient.ConnectAsync and
 * stream reads and writes). WaitWithTimeoutAsync gives up on a task after a time-out and lets the
 * caller close its socket; ObserveCompletion logs a background task that ends in a fault.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolteRia
{
    internal static class NetworkTask
    {
        /// <summary>
        /// Waits up to timeoutMs for task. On time-out calls onTimeout (which should close the
        /// socket the task uses), observes the abandoned task's fault and returns false. When the
        /// task ends in time, returns true, or rethrows its exception if it failed.
        /// </summary>
        public static async Task<bool> WaitWithTimeoutAsync(Task task, int timeoutMs, Action onTimeout, string operation)
        {
            if (await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false) != task)
            {
                DeviceLogger.Trace("NetworkTask", $"{operation}: timed out after {timeoutMs} ms");
                onTimeout?.Invoke();
                _ = task.ContinueWith(abandoned => abandoned.Exception, CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return false;
            }
            await task.ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Logs an error when a task nobody awaits ends in a fault.
        /// </summary>
        public static void ObserveCompletion(Task task, string operation)
        {
            _ = task.ContinueWith(completed => DeviceLogger.Error("NetworkTask", $"{operation} failed.", completed.Exception.GetBaseException()),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
