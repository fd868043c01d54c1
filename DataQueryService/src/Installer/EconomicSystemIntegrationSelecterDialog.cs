/*
 * Collects the economic-system choice and, for C5/XAL, its program file, install folder,
 * accounting and network-share settings. A caller runs startShowDialogInSingleThreadedApartment,
 * which shows the form modally on its own STA thread and blocks until the form closes.
 * OnFormClosed then copies the controls into the read-only properties, but only when OK closed the
 * window. Afterwards the caller checks AbortInstall first, since on any other close every result
 * property keeps its default.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DataQueryService.Installer
{
    /// <summary>
    /// Asks which economic system the service integrates with, and for C5/XAL its program file,
    /// install folder, accounting and network share.
    /// </summary>
    public class EconomicSystemIntegrationSelecterDialog : Form
    {
        /// <summary>
        /// Holds the DatasourceTypes entries; OnFormClosed casts the selected one to string, so
        /// every entry added here must be a string or that cast fails.
        /// </summary>
        private ComboBox _economicSystemComboBox;
        private TextBox _filenameTextBox;
        private TextBox _installdirTextBox;
        private TextBox _databaseNameTextBox;
        private CheckBox _useNetworkshareCheckBox;
        private TextBox _networkshareNameTextBox;
        private Button _okButton;
        private Button _cancelButton;
        /// <summary>
        /// Written on the dialog thread and read by the caller only after Join returns, which makes
        /// the write visible without a lock.
        /// </summary>
        private Exception _dialogException;

        public EconomicSystemIntegrationSelecterDialog()
        {
            this._economicSystemComboBox = new ComboBox();
            this._economicSystemComboBox.Name = "economicSystemComboBox";
            // DropDownList allows no typed text, so SelectedItem is always one of the five
            // entries.
            this._economicSystemComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this._economicSystemComboBox.Items.AddRange(new object[] {
                DatasourceTypes.C5,
                DatasourceTypes.Navision,
                DatasourceTypes.MSSQL,
                DatasourceTypes.MySQL51,
                DatasourceTypes.MSAccess});
            // Preselecting C5 means SelectedItem is never null when OK is pressed.
            this._economicSystemComboBox.SelectedIndex = 0;
            this._economicSystemComboBox.Location = new Point(160, 12);
            this._economicSystemComboBox.Size = new Size(412, 21);

            this._filenameTextBox = new TextBox();
            this._filenameTextBox.Name = "filenameTextBox";
            this._filenameTextBox.Location = new Point(160, 42);
            this._filenameTextBox.Size = new Size(412, 20);

            this._installdirTextBox = new TextBox();
            this._installdirTextBox.Name = "installdirTextBox";
            this._installdirTextBox.Location = new Point(160, 70);
            this._installdirTextBox.Size = new Size(412, 20);

            this._databaseNameTextBox = new TextBox();
            this._databaseNameTextBox.Name = "databaseNameTextBox";
            this._databaseNameTextBox.Location = new Point(160, 98);
            this._databaseNameTextBox.Size = new Size(412, 20);

            this._useNetworkshareCheckBox = new CheckBox();
            this._useNetworkshareCheckBox.Name = "useNetworkshareCheckBox";
            this._useNetworkshareCheckBox.Text = "Use network share";
            this._useNetworkshareCheckBox.Location = new Point(160, 126);
            this._useNetworkshareCheckBox.AutoSize = true;

            // Stays editable whatever the checkbox says; OnFormClosed reads both values
            // independently.
            this._networkshareNameTextBox = new TextBox();
            this._networkshareNameTextBox.Name = "networkshareNameTextBox";
            this._networkshareNameTextBox.Location = new Point(160, 154);
            this._networkshareNameTextBox.Size = new Size(412, 20);

            this._okButton = new Button();
            this._okButton.Name = "okButton";
            this._okButton.Text = "OK";
            // Setting DialogResult on the button makes a click close the modal dialog with OK,
            // with no Click handler.
            this._okButton.DialogResult = DialogResult.OK;
            this._okButton.Location = new Point(416, 190);

            this._cancelButton = new Button();
            this._cancelButton.Name = "cancelButton";
            this._cancelButton.Text = "Cancel";
            this._cancelButton.DialogResult = DialogResult.Cancel;
            this._cancelButton.Location = new Point(497, 190);

            this.Text = "Economic system integration";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(584, 225);
            // Enter presses OK and Escape presses Cancel, so both keys go through the same result
            // check in OnFormClosed.
            this.AcceptButton = this._okButton;
            this.CancelButton = this._cancelButton;
            this.Controls.Add(NewLabel("Economic system:", 15));
            this.Controls.Add(this._economicSystemComboBox);
            this.Controls.Add(NewLabel("C5/XAL program file:", 45));
            this.Controls.Add(this._filenameTextBox);
            this.Controls.Add(NewLabel("C5/XAL install folder:", 73));
            this.Controls.Add(this._installdirTextBox);
            this.Controls.Add(NewLabel("C5/XAL accounting:", 101));
            this.Controls.Add(this._databaseNameTextBox);
            this.Controls.Add(this._useNetworkshareCheckBox);
            this.Controls.Add(NewLabel("Network share:", 157));
            this.Controls.Add(this._networkshareNameTextBox);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._cancelButton);
        }

        /// <summary>True unless the dialog was closed with OK.</summary>
        public bool AbortInstall { get; private set; }

        /// <summary>One of the DatasourceTypes labels.</summary>
        public string SelectedEconomicSystem { get; private set; }

        /// <summary>The C5/XAL program file.</summary>
        public string Filename { get; private set; }

        /// <summary>The C5/XAL install folder.</summary>
        public string Installdir { get; private set; }

        /// <summary>The C5/XAL accounting name.</summary>
        public string DatabaseName { get; private set; }

        /// <summary>
        /// Like the other results, this is assigned only on an OK close; otherwise it stays false,
        /// and NetworkshareName stays null.
        /// </summary>
        public bool UseNetworkshare { get; private set; }

        public string NetworkshareName { get; private set; }

        /// <summary>
        /// Shows the dialog modally on a new single-threaded apartment thread and waits for it to
        /// close; an exception on that thread is thrown again here.
        /// </summary>
        public void startShowDialogInSingleThreadedApartment()
        {
            // Windows Forms dialogs need a single-threaded apartment, so the dialog gets its own
            // STA thread whatever apartment the caller's thread is in.
            Thread dialogThread = new Thread(new ThreadStart(this.ShowDialogOnThread));
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            // Blocks the caller until the dialog has closed and the result properties are set.
            dialogThread.Join();
            if (this._dialogException != null)
            {
                // The original exception is kept as InnerException, so its type and stack trace
                // reach the caller.
                throw new InvalidOperationException("The dialog failed on its thread.", this._dialogException);
            }
        }

        private void ShowDialogOnThread()
        {
            try
            {
                this.ShowDialog();
            }
            catch (Exception ex)
            {
                // Caught here because an exception left unhandled on a secondary thread would end
                // the whole process instead of reaching the caller.
                this._dialogException = ex;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closing the window any other way than with OK counts as Cancel.
            this.AbortInstall = this.DialogResult != DialogResult.OK;
            if (!this.AbortInstall)
            {
                this.SelectedEconomicSystem = (string)this._economicSystemComboBox.SelectedItem;
                this.Filename = this._filenameTextBox.Text;
                this.Installdir = this._installdirTextBox.Text;
                this.DatabaseName = this._databaseNameTextBox.Text;
                this.UseNetworkshare = this._useNetworkshareCheckBox.Checked;
                this.NetworkshareName = this._networkshareNameTextBox.Text;
            }
            // Called after the properties are set, so FormClosed handlers already see the results.
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Labels sit at x 12 and three pixels below their field. The combo box at top 12 gets its
        /// label at 15, and the text boxes at 42, 70, 98 and 154 get 45, 73, 101 and 157.
        /// </summary>
        private static Label NewLabel(string text, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(12, top);
            label.AutoSize = true;
            return label;
        }
    }
}
