/*
 * Keeps the main window's settings between runs: window position and size, the selected network
 * interface, the auto-refresh interval and the sort column and order (including the MAC sort
 * modes). They live in one indented JSON file, settings.json, in the per-user folder
 * LocalApplicationData\Lordelin\Device Finder (the folder that also holds the Logs). A missing or
 * unreadable file gives the defaults; F10 opens the file in the shell's editor.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace SolteRia
{
    internal sealed class SettingsManager
    {
        private const int DefaultRefreshInterval = 10000;

        private readonly string _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lordelin", "Device Finder", "settings.json");

        /// <summary>
        /// The loaded settings; null until <see cref="Load"/> runs.
        /// </summary>
        public AppSettings Settings { get; private set; }

        public void Load()
        {
            try
            {
                Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath)) ?? new AppSettings();
            }
            catch (Exception)
            {
                Settings = new AppSettings();
            }
        }

        /// <summary>
        /// Puts the form where it was closed, provided a saved rectangle lies on a visible screen.
        /// </summary>
        public void ApplyWindowPosition(Form form)
        {
            var bounds = new Rectangle(Settings.WindowX, Settings.WindowY, Settings.WindowWidth, Settings.WindowHeight);
            if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)))
                return;

            form.StartPosition = FormStartPosition.Manual;
            form.Location = bounds.Location;
            form.Size = bounds.Size;
        }

        /// <summary>
        /// Milliseconds: 10000, 60000 or -1 (none); 10000 when never saved.
        /// </summary>
        public int GetRefreshInterval()
        {
            return Settings.RefreshInterval == 0 ? DefaultRefreshInterval : Settings.RefreshInterval;
        }

        /// <summary>
        /// Keeps the previous rectangle when the window is minimised (Windows reports -32000, -32000).
        /// </summary>
        public void UpdateWindowSettings(Point location, Size size)
        {
            if (location.X == -32000 && location.Y == -32000)
                return;

            Settings.WindowX = location.X;
            Settings.WindowY = location.Y;
            Settings.WindowWidth = size.Width;
            Settings.WindowHeight = size.Height;
        }

        public void UpdateNetworkInterface(string interfaceId)
        {
            Settings.SelectedNetworkInterfaceId = interfaceId;
        }

        public void UpdateRefreshInterval(int milliseconds)
        {
            Settings.RefreshInterval = milliseconds;
        }

        /// <summary>
        /// A MAC header click leaves the form's sorted column at the last other column, so an active
        /// MAC sort is stored as column "colMac" with the direction of its mode; that is the shape
        /// Form1.InitializeSorting restores as a MAC sort.
        /// </summary>
        public void UpdateSortingSettings(bool macSortingActive, string macSortMode, string sortedColumnName, bool sortedAscending)
        {
            Settings.MacSortingActive = macSortingActive;
            Settings.MacSortMode = macSortMode;
            if (macSortingActive)
            {
                Settings.SortedColumnName = "colMac";
                Settings.SortedDirection = macSortMode.EndsWith("Asc", StringComparison.Ordinal) ? "Asc" : "Desc";
            }
            else
            {
                Settings.SortedColumnName = sortedColumnName;
                Settings.SortedDirection = sortedAscending ? "Asc" : "Desc";
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Opens the settings file with the shell's editor; false when there is no file.
        /// </summary>
        public bool OpenInEditor()
        {
            if (!File.Exists(_filePath))
                return false;

            Process.Start(new ProcessStartInfo(_filePath) { UseShellExecute = true });
            return true;
        }
    }

    internal sealed class AppSettings
    {
        public int WindowX { get; set; }
        public int WindowY { get; set; }
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public string SelectedNetworkInterfaceId { get; set; }
        /// <summary>
        /// Milliseconds as Form1 uses them; 0 = never saved.
        /// </summary>
        public int RefreshInterval { get; set; }
        /// <summary>
        /// Name of Form1's MacSortMode value (ClassicAsc, ClassicDesc, LastByteAsc, LastByteDesc).
        /// </summary>
        public string MacSortMode { get; set; }
        public bool MacSortingActive { get; set; }
        /// <summary>
        /// colIp, colMac or colInfo.
        /// </summary>
        public string SortedColumnName { get; set; }
        /// <summary>
        /// "Asc" or "Desc".
        /// </summary>
        public string SortedDirection { get; set; }
    }
}
