/*
 * SKELETON: keeps the main window's settings between runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolteRia
{
    internal sealed class SettingsManager
    {
        public AppSettings Settings { get; private set; }
        public void Load() { throw new NotImplementedException(); }
        public void ApplyWindowPosition(Form form) { throw new NotImplementedException(); }
        public int GetRefreshInterval() { throw new NotImplementedException(); }
        public void UpdateWindowSettings(Point location, Size size) { throw new NotImplementedException(); }
        public void UpdateNetworkInterface(string interfaceId) { throw new NotImplementedException(); }
        public void UpdateRefreshInterval(int milliseconds) { throw new NotImplementedException(); }
        public void UpdateSortingSettings(bool macSortingActive, string macSortMode, string sortedColumnName, bool sortedAscending) { throw new NotImplementedException(); }
        public void Save() { throw new NotImplementedException(); }
        public bool OpenInEditor() { throw new NotImplementedException(); }
    }

    internal sealed class AppSettings
    {
        public string SelectedNetworkInterfaceId { get; set; }
        public string MacSortMode { get; set; }
        public bool MacSortingActive { get; set; }
        public string SortedColumnName { get; set; }
        public string SortedDirection { get; set; }
    }
}
