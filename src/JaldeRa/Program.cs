using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JaldeRa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // special case - if any argument is "/dev" enable internal debug functionality
            IEnumerable<string> dev = args.Where(arg => arg.ToUpper() == "/DEV");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The debug flag is true when any argument equals "/dev" regardless of case, such as
            // "/Dev".
            Application.Run(new frmUpdater(dev.Count() > 0));
        }
    }
}
