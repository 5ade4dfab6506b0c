/*
 * Starts the Windows Forms application on a single-threaded apartment thread with FDTScreen as its
 * main form, and exposes a network check through Util.
 */
using System;
using System.Windows.Forms;
using Utilities;

namespace DBRepairTool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FDTScreen());
        }

        public static bool IsConnectedToInternet()
        {
            return Util.IsNetworkAvailable();
        }
    }
}
