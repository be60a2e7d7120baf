/*
 * Small window that shows the progress of a factory reset: the device address, the current step
 * and a Cancel button. Cancel and the window's close box both raise CancelRequested and leave the
 * window open until the reset ends and calls Close. SetCompleted closes the window and shows the
 * result in a message box, so the result stays readable before the caller disposes the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolteRia
{
    internal sealed class FactoryResetProgressForm : Form
    {
        private readonly Label _statusLabel;
        private readonly Button _cancelButton;
        /// <summary>
        /// Set by Close: the window may close now instead of requesting a cancel.
        /// </summary>
        private bool _closeAllowed;

        public event EventHandler CancelRequested;

        public FactoryResetProgressForm(string host)
        {
            Text = "Factory Reset - " + host;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(400, 110);

            _statusLabel = new Label { Location = new Point(12, 12), Size = new Size(376, 56) };
            _cancelButton = new Button { Text = "Cancel", Location = new Point(313, 76), Size = new Size(75, 23) };
            _cancelButton.Click += delegate { RequestCancel(); };
            Controls.Add(_statusLabel);
            Controls.Add(_cancelButton);
        }

        public void CenterOn(Form owner)
        {
            Location = new Point(owner.Left + (owner.Width - Width) / 2, owner.Top + (owner.Height - Height) / 2);
        }

        public void SetStatus(string status)
        {
            _statusLabel.Text = status;
        }

        /// <summary>
        /// Closes the window and shows the result in a message box owned by the main window;
        /// returns when the user has read it and pressed OK.
        /// </summary>
        public void SetCompleted(string result)
        {
            Form owner = Owner;
            Close();
            MessageBox.Show(owner, result, "Factory Reset", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Closes the window for good (the reset has ended), unlike the close box.
        /// </summary>
        public new void Close()
        {
            _closeAllowed = true;
            base.Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_closeAllowed)
            {
                e.Cancel = true;
                RequestCancel();
            }
            base.OnFormClosing(e);
        }

        private void RequestCancel()
        {
            _cancelButton.Enabled = false;
            _statusLabel.Text = "Cancelling...";
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
