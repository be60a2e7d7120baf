/*
 * Starts the program. The two repair switches run an elevated ARP helper with no window and
 * return its exit code; any other start opens the main window.
 */
using System;
using System.Windows.Forms;

namespace SolteRia
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == ArpMismatchService.HelperArgument)
                return args.Length >= 2 ? ArpMismatchService.RunHelper(args[1]) : 1;
            if (args.Length >= 1 && args[0] == TargetArpRepairService.HelperArgument)
                return args.Length >= 2 ? TargetArpRepairService.RunHelper(args[1]) : 1;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
            return 0;
        }
    }
}
