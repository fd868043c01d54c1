/*
 * Single shared sink that appends log text to a WinForms TextBox assigned through the TextBox
 * property; while no box is assigned, every call does nothing. Calls made from background threads
 * are marshalled to the control's thread with Invoke.
 */
using System.Windows.Forms;

namespace BRABENOAdmin
{
    public class InfoBoxLogger
    {
        private static InfoBoxLogger _instance = null;
        private static readonly object _syncroot = new object();
        private TextBox txtBox;
        public TextBox TextBox 
        {
            get
            {
                return this.txtBox;
            }
            set
            {
                this.txtBox = value;
            }
        }

        /// <summary>
        /// Created lazily under a lock; every later call returns the same instance.
        /// </summary>
        public static InfoBoxLogger Instance
        {
            get
            {
                lock (_syncroot)
                {
                    if (_instance == null)
                        return _instance = new InfoBoxLogger();
                }
                return _instance;
            }
        }

        private InfoBoxLogger() 
        {
        }

        public void Log(string message)
        {
            if (txtBox != null)
            {
                if (txtBox.InvokeRequired)
                {
                    MethodInvoker delWriteToInfoBox = () => { txtBox.Text += message + "\r\n"; };
                    // Invoke runs the append on the control's thread and blocks the caller until
                    // it finishes, so messages keep their order.
                    txtBox.Invoke(delWriteToInfoBox);
                }
                else
                {
                    // Rebuilds the whole Text string on each append.
                    txtBox.Text += message + "\r\n";
                }
            }
        }

        /// <summary>
        /// Used for the "*" progress marks that appear one per second on a single line.
        /// </summary>
        public void LogNoNewline(string message)
        {
            if (txtBox != null)
            {
                if (txtBox.InvokeRequired)
                {
                    MethodInvoker delWriteToInfoBox = () => { txtBox.Text += message; };
                    txtBox.Invoke(delWriteToInfoBox);
                }
                else
                {
                    txtBox.Text += message;
                }
            }
        }

        public void Reset()
        {
            if (txtBox != null)
            {
                if (txtBox.InvokeRequired)
                {
                    MethodInvoker delClearInfoBox = () => { txtBox.Clear(); };
                    txtBox.Invoke(delClearInfoBox);
                }
                else
                {
                    txtBox.Clear();
                }
            }
        }
    }
}
