using System;
using System.Windows.Forms;

namespace TrainSimV0._2
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Building the form opens the HTTP routes; closing it writes the log file and stops
            // them.
            Application.Run(new FrmControl());
        }
    }
}
