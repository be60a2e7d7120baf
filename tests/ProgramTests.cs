/*
 * Starts the main window the way Program.Main does.
 */
using System.Windows.Forms;
using Xunit;

namespace SolteRia.Tests
{
    /// <summary>
    /// Opens Form1 on the UI thread, reads its title when it is first shown and closes it so
    /// Application.Run returns. The title must begin with "SolteRia 1.0".
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void MainWindowOpensWithItsTitle()
        {
            string title = null;
            UiThread.Run(() =>
            {
                using (var form = new Form1())
                {
                    form.Shown += delegate
                    {
                        title = form.Text;
                        form.Close();
                    };
                    Application.Run(form);
                }
            });

            Assert.StartsWith("SolteRia 1.0", title);
        }
    }
}
