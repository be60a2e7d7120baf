/*
 * Application-wide logger. Log drops messages below MinimumLevel and formats the rest as
 * "[HH:mm:ss.fff] [LVL] [category] message", adding the exception type, message and stack trace
 * when given. It passes each entry to DiagnosticsService.Write with an extra ISO 8601 timestamp,
 * and Error and Critical entries also go to the console. The level helpers and LogScope all route
 * through Log.
 */
using System;
using System.Timers;

namespace SolteRia
{
    public static class DeviceLogger
    {
        // Úroveň logování v celé aplikaci
        public enum LogLevel
        {
            Trace = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            Critical = 4
        }

        /// <summary>
        /// Defaults to Trace, the zero value, so everything is logged until it is raised. If it is
        /// set to Warning, for example, Trace and Info calls return at once.
        /// </summary>
        public static LogLevel MinimumLevel { get; set; }

        /// <summary>
        /// Základní metoda pro logování s plnou kontrolou vlastní zprávou
        /// </summary>
        public static void Log(LogLevel level, string category, string message, Exception ex = null)
        {
            if (level < MinimumLevel)
                return;

            string timeStr = DateTime.Now.ToString("HH:mm:ss.fff");
            string lvlStr = GetLevelString(level);

            string fullOut = $"[{timeStr}] [{lvlStr}] [{category}] {message}";

            if (ex != null)
            {
                // Exception details are added on new lines, so one entry can span several lines.
                fullOut += $"\n  Exception: {ex.GetType().Name}: {ex.Message}";
                if (ex.StackTrace != null)
                {
                    fullOut += $"\n  StackTrace: {ex.StackTrace}";
                }
            }

            DiagnosticsService.Write($"[{DateTime.Now:O}] {fullOut}");
            if (level >= LogLevel.Error)
                Console.WriteLine(fullOut);
        }

        // Convenience metody podle levels
        public static void Trace(string category, string message)
            => Log(LogLevel.Trace, category, message);

        public static void Info(string category, string message)
            => Log(LogLevel.Info, category, message);

        public static void Warning(string category, string message, Exception ex = null)
            => Log(LogLevel.Warning, category, message, ex);

        public static void Error(string category, string message, Exception ex = null)
            => Log(LogLevel.Error, category, message, ex);

        public static void Critical(string category, string message, Exception ex = null)
            => Log(LogLevel.Critical, category, message, ex);

        /// <summary>
        /// Using IDisposable Pattern pro časové vymezeni operace (Profiling log: Start -> Kód -> Stop Time in ms)
        /// </summary>
        public static IDisposable BeginScope(string category, string operation)
        {
            // Meant for a using block: the Info start line is written on creation, and the
            // completion line with elapsed milliseconds on Dispose. Both are dropped if
            // MinimumLevel is above Info.
            return new LogScope(category, operation);
        }

        private class LogScope : IDisposable
        {
            private readonly string _category;
            private readonly string _operation;
            private readonly System.Diagnostics.Stopwatch _stopwatch;

            public LogScope(string category, string operation)
            {
                _category = category;
                _operation = operation;
                _stopwatch = System.Diagnostics.Stopwatch.StartNew();
                DeviceLogger.Info(category, $"Starting: {operation}");
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                DeviceLogger.Info(_category, $"Completed: {_operation} (took {_stopwatch.ElapsedMilliseconds}ms)");
            }
        }

        /// <summary>
        /// Překladač enum -> string hezký pro správny log pohled a logy files.
        /// </summary>
        private static string GetLevelString(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace: return "TRC";
                case LogLevel.Info: return "INF";
                case LogLevel.Warning: return "WRN";
                case LogLevel.Error: return "ERR";
                case LogLevel.Critical: return "CRT";
                // Values outside the enum, such as a cast integer, print as ???.
                default: return "???";
            }
        }
    }
}
