/*
 * Firmware update: the dialog's handling of upload results, LxcUploader's reading of the
 * uploader's output, and the workflow rules read from package metadata. The uploader is a small
 * script written by each test where LxcUploader looks for LordeNia.exe; the dialog's message boxes
 * are real and are answered by a timer on the UI thread, as a user would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SolteRia.Tests
{
    /// <summary>
    /// Tests firmware update at three levels. FirmwareUpdateForm is driven through its non-public
    /// fields and methods. A fake uploader runs under the name LordeNia.exe, and a UI timer answers
    /// its message boxes with Yes. LxcUploader is run against scripts that print "log", "progress"
    /// and "result &lt;json&gt;" lines and exit with a chosen code. The test then checks the events
    /// it raises and the response it builds. FirmwareUploadPolicy.GetWorkflow is fed metadata
    /// strings and must map each one to a workflow without throwing.
    /// </summary>
    public class FirmwareTests
    {
        /// <summary>
        /// Each script starts with a python3 shebang and imports sys and time, so bodies can use
        /// both. The script is marked executable, and the chmod is awaited so it has finished
        /// before anything runs the file.
        /// </summary>
        private static void WriteUploader(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/usr/bin/env python3\nimport sys, time\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>
        /// GetField returns null for a wrong name, so a misspelt field ends in a
        /// NullReferenceException here rather than a clear message.
        /// </summary>
        private static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// Traced cases: code 0 finishes with no box and succeeds. Code 7 raises "Product Number
        /// Mismatch", which is answered Yes, and the form still ends unsuccessful with status "code
        /// 7". Code 10 raises "Product Number Check Failed", which is answered Yes, and the retry
        /// carries --skip-pn-check, gets 0 and succeeds.
        /// </summary>
        [Theory]
        [InlineData(0, null, true)]
        [InlineData(7, "Product Number Mismatch", false)]
        [InlineData(10, "Product Number Check Failed", true)]
        public void UploadResultDecidesTheDialogsOutcome(int firstCode, string expectedBox, bool succeeded)
        {
            // The first upload ends with firstCode; a retry with --skip-pn-check succeeds.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LordeNia");
            // The script acts only when its first argument is "upload". It prints "progress 50",
            // then a result whose result_code and message text both use the code, and exits with
            // that same code.
            WriteUploader(Path.Combine(folder, "LordeNia.exe"),
                "if sys.argv[1] == 'upload':\n" +
                $"    code = 0 if '--skip-pn-check' in sys.argv else {firstCode}\n" +
                "    print('progress 50')\n" +
                "    print('result {\"result_code\": %d, \"message\": \"code %d\"}' % (code, code))\n" +
                "    sys.exit(code)");
            // Collects the title of each other visible form the timer meets, in order.
            var boxes = new List<string>();
            string status = null;
            try
            {
                UiThread.Run(() =>
                {
                    using (var form = new FirmwareUpdateForm(null, "192.168.50.10", "02-11-22-33-44-55"))
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        timer.Tick += delegate
                        {
                            // OpenForms is copied first because answering a box closes it, which
                            // changes the collection during the loop. Setting DialogResult on a
                            // form shown modally closes it.
                            foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
                            {
                                if (open != form && open.Visible)
                                {
                                    boxes.Add(open.Text);
                                    open.DialogResult = DialogResult.Yes;
                                }
                            }
                            // The form counts as finished once its in-progress flag is false. The
                            // status label is read before closing so the final text is kept.
                            if (!(bool)Field(form, "_uploadInProgress"))
                            {
                                status = ((Label)Field(form, "lblStatus")).Text;
                                form.Close();
                            }
                        };
                        form.Shown += delegate
                        {
                            // Sets the chosen file directly, skipping the file dialog. The file
                            // need not exist because the script never opens it.
                            form.GetType().GetField("_selectedFilePath", BindingFlags.Instance | BindingFlags.NonPublic)
                                .SetValue(form, "firmware.pap");
                            form.GetType().GetMethod("StartUpload", BindingFlags.Instance | BindingFlags.NonPublic)
                                .Invoke(form, null);
                            timer.Start();
                        };
                        Application.Run(form);
                        // Checked inside the UI run and before the using block disposes the form.
                        Assert.Equal(succeeded, form.UploadSucceeded);
                    }
                });
            }
            finally
            {
                // The script folder sits beside the test assembly, so it is removed even when the
                // test fails, leaving nothing behind for later tests.
                Directory.Delete(folder, true);
            }

            // The success case expects no box at all. Each failing code expects exactly one box
            // title.
            Assert.Equal(expectedBox == null ? new string[0] : new[] { expectedBox }, boxes);
            // When the upload fails, the status shows the result's message, here "code 7".
            Assert.Equal(succeeded ? "Firmware update completed successfully!" : "code 7", status);
        }

        /// <summary>
        /// Clicks Upload twice in a row and, 7 seconds later, reads the confirm button. It must
        /// read "Yes", be enabled, and no exception may have reached the UI thread in between.
        /// </summary>
        [Fact]
        public void SecondUploadClickRestartsTheCountdownWithoutFailing()
        {
            var failures = new List<Exception>();
            string yesText = null;
            bool yesEnabled = false;
            // Exceptions that go unhandled on the UI thread arrive at Application.ThreadException.
            // The handler is removed in finally so it does not outlive this test.
            ThreadExceptionEventHandler record = (sender, e) => failures.Add(e.Exception);
            Application.ThreadException += record;
            try
            {
                UiThread.Run(() =>
                {
                    using (var form = new FirmwareUpdateForm(null, "192.168.50.10", "02-11-22-33-44-55"))
                    using (var timer = new System.Windows.Forms.Timer { Interval = 7000 })
                    {
                        timer.Tick += delegate
                        {
                            var yes = (Button)Field(form, "btnConfirmYes");
                            yesText = yes.Text;
                            yesEnabled = yes.Enabled;
                            form.Close();
                        };
                        form.Shown += delegate
                        {
                            form.GetType().GetField("_selectedFilePath", BindingFlags.Instance | BindingFlags.NonPublic)
                                .SetValue(form, "firmware.pap");
                            var upload = (Button)Field(form, "btnUpload");
                            // PerformClick raises Click only when the button can be selected, so
                            // the button is enabled first.
                            upload.Enabled = true;
                            upload.PerformClick();
                            // The second click comes before any messages are processed, so it
                            // lands while the first one's work is still going on.
                            upload.PerformClick();
                            timer.Start();
                        };
                        Application.Run(form);
                    }
                });
            }
            finally
            {
                Application.ThreadException -= record;
            }

            Assert.Empty(failures);
            Assert.Equal("Yes", yesText);
            Assert.True(yesEnabled);
        }

        [Fact]
        public async Task UploaderReadsOutputLinesAndTakesTheExitCodeWithoutResultCode()
        {
            string exe = Path.Combine(Path.GetTempPath(), "hf-uploader-" + Guid.NewGuid(), "LordeNia.exe");
            // The script echoes its own arguments in a warning log line, reports 40 percent, then
            // gives a result with tftp_available false and no result_code, and exits with 12.
            WriteUploader(exe,
                "print('log warning ' + ' '.join(sys.argv[1:]))\n" +
                "print('progress 40')\n" +
                "print('result {\"tftp_available\": false, \"expected_products\": [\"1234\"], \"device_identity\": null}')\n" +
                "sys.exit(12)");
            var lines = new List<string>();
            var progress = new List<int>();
            UploadResponse response;
            using (var uploader = new LxcUploader(exe))
            {
                uploader.LogReceived += (message, level) => lines.Add(level + ": " + message);
                uploader.ProgressChanged += progress.Add;
                // ForceMsp is expected to appear as "--force-msp" after the file and host
                // arguments.
                response = await uploader.UploadAsync("a b.pap", "192.168.50.10", new UploadOptions { ForceMsp = true }, CancellationToken.None);
            }

            // The script's lower-case "warning" arrives as level "Warning". The message is the
            // rest of the line, arguments included.
            Assert.Equal(new[] { "Warning: upload a b.pap 192.168.50.10 --force-msp" }, lines);
            Assert.Equal(new[] { 40 }, progress);
            // The code is TftpUnavailable because tftp_available is false, even though the exit
            // code is 12.
            Assert.Equal(FwUploadResult.TftpUnavailable, response.Code);
            // ResultCode stays null because the JSON has no result_code. ExitCode comes from the
            // process exit.
            Assert.Equal(new int?[] { null, 12 }, new[] { response.ResultCode, response.ExitCode });
            Assert.False(response.TftpAvailable);
            Assert.Equal(new[] { "1234" }, response.ExpectedProducts);
            Assert.Null(response.DeviceIdentity);
        }

        [Fact]
        public async Task UploaderFailsWhenMissingAndStopsWhenCancelled()
        {
            string folder = Path.Combine(Path.GetTempPath(), "hf-uploader-" + Guid.NewGuid());
            // The folder is not created yet, so the executable is missing and GetFileInfoAsync
            // must throw FileNotFoundException.
            using (var missing = new LxcUploader(Path.Combine(folder, "LordeNia.exe")))
                await Assert.ThrowsAsync<FileNotFoundException>(() => missing.GetFileInfoAsync("a.pap"));

            // flush=True sends the progress line at once, before the 60 s sleep.
            WriteUploader(Path.Combine(folder, "LordeNia.exe"), "print('progress 1', flush=True)\ntime.sleep(60)");
            var watch = Stopwatch.StartNew();
            using (var uploader = new LxcUploader(Path.Combine(folder, "LordeNia.exe")))
            {
                // Cancel is called as soon as the first progress arrives, so the upload must end
                // while the script is still asleep.
                uploader.ProgressChanged += percent => uploader.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    uploader.UploadAsync("a.pap", "192.168.50.10", new UploadOptions(), CancellationToken.None));
            }
            // Finishing under 30 s shows the 60 s sleep was not waited out.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Traced cases: "lxc" with xpico 1 gives Ethernet. Xpico 2 gives Wifi. Web_cobs 2 with
        /// variant WIFI gives Wifi. A roms list gives Ethernet. Pipe_fw given as a string with
        /// web_cobs 1.5 gives Unknown. Variant ETH alone gives Ethernet. A JSON array and broken
        /// JSON both give Unknown rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("{\"format\":\"lxc\",\"contents\":{\"xpico\":1}}", FirmwareUploadWorkflow.Ethernet)]
        [InlineData("{\"contents\":{\"xpico\":2}}", FirmwareUploadWorkflow.Wifi)]
        [InlineData("{\"contents\":{\"web_cobs\":2},\"variants\":[\"WIFI\"]}", FirmwareUploadWorkflow.Wifi)]
        [InlineData("{\"contents\":{\"roms\":[\"a\"]}}", FirmwareUploadWorkflow.Ethernet)]
        [InlineData("{\"contents\":{\"pipe_fw\":\"true\",\"web_cobs\":1.5}}", FirmwareUploadWorkflow.Unknown)]
        [InlineData("{\"variants\":[\"ETH\"]}", FirmwareUploadWorkflow.Ethernet)]
        [InlineData("[1,2]", FirmwareUploadWorkflow.Unknown)]
        [InlineData("{not json", FirmwareUploadWorkflow.Unknown)]
        public void WorkflowFollowsThePackageMetadata(string metadata, FirmwareUploadWorkflow expected)
        {
            Assert.Equal(expected, FirmwareUploadPolicy.GetWorkflow(metadata));
        }
    }
}
