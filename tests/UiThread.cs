/*
 * Runs the tests' windows on one long-lived thread. Mono's WinForms hands every await
 * continuation of a window to the thread that made the first window of the process, so windows
 * made on other threads (xunit moves between pool threads) would wait forever for theirs.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace SolteRia.Tests
{
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static UiThread()
        {
            var thread = new Thread(() =>
            {
                foreach (Action action in Work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs action on the window thread and waits for it; what it throws is thrown here.
        /// </summary>
        public static void Run(Action action)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            failure?.Throw();
        }
    }
}
