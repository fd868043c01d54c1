using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRABENOAdmin
{
    /// <summary>
    /// The main window: Start and Stop for the DataQueryService, its status, and the info box that
    /// InfoBoxLogger writes to.
    /// </summary>
    public class MainForm : Form
    {
        private delegate bool ServiceAction();

        private Admin _admin;
        private Button _startButton;
        private Button _stopButton;
        private Label _statusLabel;
        private TextBox _infoBox;

        public MainForm()
        {
            this._admin = new Admin();

            this._startButton = new Button();
            this._startButton.Text = "Start";
            this._startButton.Location = new Point(12, 12);
            this._startButton.Click += this.StartButton_Click;

            this._stopButton = new Button();
            this._stopButton.Text = "Stop";
            this._stopButton.Location = new Point(93, 12);
            this._stopButton.Click += this.StopButton_Click;

            this._statusLabel = new Label();
            this._statusLabel.Location = new Point(174, 17);
            this._statusLabel.AutoSize = true;

            this._infoBox = new TextBox();
            this._infoBox.Multiline = true;
            this._infoBox.ReadOnly = true;
            this._infoBox.ScrollBars = ScrollBars.Vertical;
            this._infoBox.Location = new Point(12, 41);
            this._infoBox.Size = new Size(460, 208);
            this._infoBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.Text = "BRABENOAdmin";
            this.ClientSize = new Size(484, 261);
            this.Controls.Add(this._startButton);
            this.Controls.Add(this._stopButton);
            this.Controls.Add(this._statusLabel);
            this.Controls.Add(this._infoBox);

            InfoBoxLogger.Instance.TextBox = this._infoBox;
            this.ShowServiceStatus(Admin.CurrentServiceStatus);
            Admin.ServiceStatusChanged = this.ShowServiceStatus;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Started once the window has its handle, since the monitor's pool thread marshals its
            // status changes to this window.
            Admin.StartServiceMonitor();
        }

        private void ShowServiceStatus(string status)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Admin.ServiceMonitorDelegate(this.ShowServiceStatus), status);
            }
            else
            {
                this._statusLabel.Text = "Servicestatus: " + status;
            }
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            // Start and stop wait for the service and write through InfoBoxLogger, which marshals to
            // the UI thread, so they run on a pool thread.
            new FireAndForgetDelegateWrapper().Invoke(new ServiceAction(this._admin.StartDataQueryService), new object[0]);
        }

        private void StopButton_Click(object sender, EventArgs e)
        {
            new FireAndForgetDelegateWrapper().Invoke(new ServiceAction(this._admin.StopDataQueryservice), new object[0]);
        }
    }
}
