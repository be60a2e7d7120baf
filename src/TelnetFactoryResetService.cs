/*
 * Restores a device's factory defaults over its Telnet setup menu in a fixed sequence: wait for
 * the setup prompt, press Enter, read the menu, send option 7, read the menu again, send option 9,
 * then wait for the save. Each menu is checked for the expected option text before the next
 * command is sent, so an unrecognized menu ends the sequence with an exception.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolteRia
{
    internal sealed class TelnetFactoryResetService
    {
        internal const int TelnetPort = 9999;
        /// <summary>
        /// Limits each prompt read, not the whole reset.
        /// </summary>
        private const int PromptTimeoutMilliseconds = 10000;

        public async Task ResetToFactoryDefaultsAsync(string host, CancellationToken cancellationToken, IPAddress localIp = null, int port = TelnetPort)
        {
            DeviceLogger.Info("FactoryReset", $"Starting: device IP={host}; PC local IP={localIp}; port={port}");
            using (var session = await TelnetSession.OpenAsync(host, port, cancellationToken, true, localIp, 3000))
            {
                await session.ReadUntilAsync(TelnetSession.SetupPrompt, PromptTimeoutMilliseconds, "factory reset setup prompt");
                await session.WriteAsync("\r\n", "enter setup for factory reset");
                var menu = await session.ReadUntilAsync(TelnetSession.MenuPrompt, PromptTimeoutMilliseconds, "factory reset menu");
                ValidateResetMenu(menu);

                await session.WriteAsync("7\r\n", "restore factory defaults");
                var afterDefaults = await session.ReadUntilAsync(TelnetSession.MenuPrompt, PromptTimeoutMilliseconds, "menu after factory defaults");
                // After defaults are restored, the menu must still list option 9 as Save and Exit
                // before 9 is sent.
                if (!Regex.IsMatch(afterDefaults, @"(?:^|[\r\n])\s*9\s*[:.)-]?\s*save\s+and\s+exit", RegexOptions.IgnoreCase))
                    throw new InvalidOperationException("The device did not offer Save and Exit after restoring defaults. Export diagnostics before retrying.");

                await session.WriteAsync("9\r\n", "save defaults and exit");
                await session.WaitForSaveAsync();
            }
        }

        /// <summary>
        /// Each option must start a line: the digit, optional spaces, an optional ":", ".", ")" or
        /// "-", then the text. Example: "7) Factory defaults" and "  9. Save and exit" pass, while
        /// a menu where 7 means something else throws before any command is sent.
        /// </summary>
        internal static void ValidateResetMenu(string menu)
        {
            bool defaults = Regex.IsMatch(menu, @"(?:^|[\r\n])\s*7\s*[:.)-]?\s*(?:factory\s+)?defaults", RegexOptions.IgnoreCase);
            bool saveExit = Regex.IsMatch(menu, @"(?:^|[\r\n])\s*9\s*[:.)-]?\s*save\s+and\s+exit", RegexOptions.IgnoreCase);
            if (!defaults || !saveExit) throw new InvalidOperationException("The Telnet menu is not a supported factory reset menu. No reset command was sent.");
        }
    }
}
