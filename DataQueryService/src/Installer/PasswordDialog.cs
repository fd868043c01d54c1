/*
 * Asks for the service's user name and password in a fixed modal dialog. Its OK and Cancel buttons
 * close it through their DialogResult. OnFormClosed copies both fields into dorvetixUsername and
 * dorvetixPassword only on an OK close, so the caller checks AbortInstall before reading them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DataQueryService.Installer
{
    /// <summary>
    /// Asks for the user name and password the service is configured with.
    /// </summary>
    public class PasswordDialog : Form
    {
        private TextBox _usernameTextBox;
        private TextBox _passwordTextBox;
        private Button _okButton;
        private Button _cancelButton;

        /// <summary>
        /// Controls are laid out in code at fixed pixel positions; each label sits three pixels
        /// below its text box's top, 15 against 12 and 43 against 40.
        /// </summary>
        public PasswordDialog()
        {
            Label usernameLabel = new Label();
            usernameLabel.Text = "User name:";
            usernameLabel.Location = new Point(12, 15);
            usernameLabel.AutoSize = true;

            this._usernameTextBox = new TextBox();
            this._usernameTextBox.Name = "usernameTextBox";
            this._usernameTextBox.Location = new Point(100, 12);
            this._usernameTextBox.Size = new Size(222, 20);

            Label passwordLabel = new Label();
            passwordLabel.Text = "Password:";
            passwordLabel.Location = new Point(12, 43);
            passwordLabel.AutoSize = true;

            this._passwordTextBox = new TextBox();
            this._passwordTextBox.Name = "passwordTextBox";
            // Masks only what is drawn on screen; Text still returns the typed characters, which
            // OnFormClosed copies as they are.
            this._passwordTextBox.PasswordChar = '*';
            this._passwordTextBox.Location = new Point(100, 40);
            this._passwordTextBox.Size = new Size(222, 20);

            this._okButton = new Button();
            this._okButton.Name = "okButton";
            this._okButton.Text = "OK";
            // This setting alone makes a click close the modal dialog with OK; no Click handler
            // exists.
            this._okButton.DialogResult = DialogResult.OK;
            this._okButton.Location = new Point(166, 76);

            this._cancelButton = new Button();
            this._cancelButton.Name = "cancelButton";
            this._cancelButton.Text = "Cancel";
            this._cancelButton.DialogResult = DialogResult.Cancel;
            this._cancelButton.Location = new Point(247, 76);

            this.Text = "Service credentials";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(334, 111);
            // Enter and Escape press OK and Cancel, so they lead to the same check in
            // OnFormClosed.
            this.AcceptButton = this._okButton;
            this.CancelButton = this._cancelButton;
            this.Controls.Add(usernameLabel);
            this.Controls.Add(this._usernameTextBox);
            this.Controls.Add(passwordLabel);
            this.Controls.Add(this._passwordTextBox);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._cancelButton);
        }

        /// <summary>True unless the dialog was closed with OK.</summary>
        public bool AbortInstall { get; private set; }

        /// <summary>
        /// Null unless the dialog closed with OK; an empty box on OK gives an empty string, not
        /// null.
        /// </summary>
        public string dorvetixUsername { get; private set; }

        public string dorvetixPassword { get; private set; }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closing the window any other way than with OK counts as Cancel.
            this.AbortInstall = this.DialogResult != DialogResult.OK;
            if (!this.AbortInstall)
            {
                this.dorvetixUsername = this._usernameTextBox.Text;
                this.dorvetixPassword = this._passwordTextBox.Text;
            }
            // Runs after the credentials are stored, so FormClosed handlers can read them.
            base.OnFormClosed(e);
        }
    }
}
