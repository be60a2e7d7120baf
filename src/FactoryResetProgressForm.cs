/*
 * SKELETON: shows the progress of a factory reset.
 */
using System;
using System.Windows.Forms;

namespace SolteRia
{
    internal sealed class FactoryResetProgressForm : Form
    {
        public event EventHandler CancelRequested;
        public FactoryResetProgressForm(string host) { }
        public void CenterOn(Form owner) { throw new NotImplementedException(); }
        public void SetStatus(string status) { throw new NotImplementedException(); }
        public void SetCompleted(string result) { CancelRequested?.Invoke(this, EventArgs.Empty); throw new NotImplementedException(); }
    }
}
