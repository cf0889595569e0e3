/*
 * A list box that appends each logged message and scrolls to it. Log may be called from timer or
 * request threads, and then it reroutes itself onto the UI thread.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace TrainSimV0._2
{
    public class Logger : ListBox
    {
        private delegate void SafeCallDelegate(string message);

        private IContainer components = null;

        public Logger()
        {
            InitializeComponent();
        }

        public void Log(string message)
        {
            //Called from Thread, so we need to protect access to the Control.
            if (this.InvokeRequired)
            {
                SafeCallDelegate d = new SafeCallDelegate(Log);
                // Invoke blocks the caller until the UI thread has logged the message.
                this.Invoke(d, new object[] { message });
            }
            else
            {
                // Add returns the new item's index, so making it the top index scrolls the newest
                // line into view.
                this.TopIndex = this.Items.Add(message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
