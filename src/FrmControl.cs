/*
 * Hosts the server window. The constructor fills the form with a Logger list, then starts the HTTP
 * routes through Interface with that same Logger, so request and simulator messages appear here.
 * On closing, every logged line goes to a timestamped text file before the routes stop.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TrainSimV0._2
{
    public partial class FrmControl : Form
    {
        private Logger logger;
        private Interface api;

        public FrmControl()
        {
            InitializeComponent();
            logger = new Logger();
            logger.Dock = DockStyle.Fill;
            Controls.Add(logger);
            logger.Log("Waiting for startServer request...");

            api = new Interface(logger);
            api.Start();
        }

        private void DumpToFile()
        {
            // The parts are not zero-padded, and hour, minute and second are joined with no
            // separators, so 9:05:07 becomes "957".
            string time = " " + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "-"
                + DateTime.Now.Hour + DateTime.Now.Minute + DateTime.Now.Second;

            string fileName = "Log" + time + ".txt";
            using (StreamWriter Output = new StreamWriter(fileName))
            {
                foreach (var Line in logger.Items)
                {
                    Output.WriteLine(Line.ToString());
                }
            }
        }

        private void FrmControl_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Writes every entry shown in the window to a file in the working directory, then
            // closes all HTTP routes, also when the file cannot be written.
            try
            {
                DumpToFile();
            }
            finally
            {
                api.Stop();
            }
        }
    }
}
