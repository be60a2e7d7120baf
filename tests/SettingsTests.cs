/*
 * Settings kept between runs: what the main window saves comes back in the next window, and a
 * broken or missing file gives the defaults. The settings folder is moved to a temporary
 * XDG_DATA_HOME (Mono's LocalApplicationData) so the user's own settings stay untouched.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Each test sets process-wide XDG_DATA_HOME and runs a WinForms message loop: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolteRia.Tests
{
    /// <summary>
    /// Checks that settings persist and that bad input falls back to defaults. The constructor
    /// points XDG_DATA_HOME at a fresh temporary folder, and Dispose restores the old value and
    /// deletes that folder. The first test changes the position, refresh interval and MAC sort in
    /// one window. It then reads them back through a separate SettingsManager and a second window.
    /// The second test gives SettingsManager a truncated file and expects defaults, then deletes
    /// the file and expects OpenInEditor to report false.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "solteria-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The old value is captured before the constructor overwrites it. It may be null, and
        /// restoring null removes the variable.
        /// </summary>
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public SettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            // The folder exists only if something was written to it.
            if (Directory.Exists(_dataHome))
                Directory.Delete(_dataHome, true);
        }

        private static object Field(Form1 form, string name)
        {
            return typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Runs a main window; <paramref name="act"/> runs after its own Shown handling
        /// (InitializeSorting), then the window closes; what it throws fails the test.
        /// </summary>
        private static void RunForm1(Action<Form1> act)
        {
            UiThread.Run(() =>
            {
                Exception failure = null;
                using (var form = new Form1())
                {
                    form.Shown += delegate
                    {
                        // Posting with BeginInvoke, rather than calling act inline, is what places
                        // it after all Shown handlers, whatever order they were added in.
                        form.BeginInvoke(new Action(() =>
                        {
                            try { act(form); }
                            catch (Exception e) { failure = e; }
                            form.Close();
                        }));
                    };
                    Application.Run(form);
                }
                // The exception is thrown only after the loop has ended and the window is
                // disposed, so no window stays open.
                if (failure != null)
                    throw failure;
            });
        }

        [Fact]
        public void WindowIntervalAndMacSortComeBackInTheNextWindow()
        {
            string interfaceId = null;
            RunForm1(form =>
            {
                // The location is set while the window is open, so the saved position must come
                // from the window as it is when closed.
                form.Location = new Point(40, 50);
                ((ToolStripMenuItem)Field(form, "toolStripMenuItemRefresh1min")).PerformClick();
                var grid = (DataGridView)Field(form, "dataGridView1");
                // The header click handler is called directly with row index -1, the header row,
                // on the colMac column, and a left click.
                var click = typeof(Form1).GetMethod("DataGridView1_ColumnHeaderMouseClick", BindingFlags.Instance | BindingFlags.NonPublic);
                var args = new DataGridViewCellMouseEventArgs(grid.Columns["colMac"].Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                click.Invoke(form, new object[] { grid, args }); // ClassicAsc -> ClassicDesc
                click.Invoke(form, new object[] { grid, args }); // -> LastByteAsc
                // The interface id may be null when no interface is selected. In that case null is
                // what must be saved.
                interfaceId = (Field(form, "selectedInterface") as System.Net.NetworkInformation.NetworkInterface)?.Id;
            });

            // A fresh manager reads only what the first window left in the settings file.
            var manager = new SettingsManager();
            manager.Load();
            // The 1 min menu item is expected to store 60000 ms.
            Assert.Equal(60000, manager.GetRefreshInterval());
            Assert.Equal(interfaceId, manager.Settings.SelectedNetworkInterfaceId);

            RunForm1(form =>
            {
                Assert.Equal(new Point(40, 50), form.Location);
                Assert.Equal(60000, Field(form, "refreshInterval"));
                // Two clicks leave MAC sorting on, in mode LastByteAsc, as the comments above
                // trace.
                Assert.True((bool)Field(form, "_macSortingActive"));
                Assert.Equal("LastByteAsc", Field(form, "_macSortMode").ToString());
            });
        }

        [Fact]
        public void BrokenOrMissingFileGivesDefaults()
        {
            // This is where SettingsManager keeps its file under the data folder. It is written by
            // hand here.
            string file = Path.Combine(_dataHome, "Lordelin", "Device Finder", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The JSON is cut off after a key, so parsing must fail.
            File.WriteAllText(file, "{ \"RefreshInterval\": ");

            var manager = new SettingsManager();
            manager.Load();
            // A broken file gives the default refresh interval of 10000 ms.
            Assert.Equal(10000, manager.GetRefreshInterval());
            UiThread.Run(() =>
            {
                using (var form = new Form())
                {
                    // With no saved position, the form keeps the system's default placement.
                    manager.ApplyWindowPosition(form);
                    Assert.Equal(FormStartPosition.WindowsDefaultLocation, form.StartPosition);
                }
            });

            File.Delete(file);
            // With the file gone, OpenInEditor returns false.
            Assert.False(manager.OpenInEditor());
        }
    }
}
