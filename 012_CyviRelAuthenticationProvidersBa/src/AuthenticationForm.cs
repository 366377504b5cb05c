using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyviRel.AuthenticationProviders.Basic
{
    /// <summary>
    /// User name and password dialog of the plug-in. OK closes it with DialogResult.OK, Cancel or
    /// closing the window with DialogResult.Cancel.
    /// </summary>
    internal class AuthenticationForm : Form
    {
        private TextBox usernameTextBox;
        private TextBox passwordTextBox;
        private Button okButton;
        private Button cancelButton;

        public AuthenticationForm(string extensionName)
        {
            InitializeComponent();
            this.Text = "Log in to " + extensionName;
        }

        public string Username => usernameTextBox.Text;

        public string Password => passwordTextBox.Text;

        /// <summary>
        /// AcceptButton and CancelButton make Enter and Esc act as OK and Cancel. Each button's
        /// DialogResult closes a modal dialog with that result.
        /// </summary>
        private void InitializeComponent()
        {
            var usernameLabel = new Label { Text = "User name:", Location = new Point(12, 15), AutoSize = true };
            var passwordLabel = new Label { Text = "Password:", Location = new Point(12, 45), AutoSize = true };
            usernameTextBox = new TextBox { Name = "usernameTextBox", Location = new Point(100, 12), Width = 200 };
            passwordTextBox = new TextBox { Name = "passwordTextBox", Location = new Point(100, 42), Width = 200, UseSystemPasswordChar = true };
            okButton = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(144, 78) };
            cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(225, 78) };

            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ClientSize = new Size(314, 113);
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            this.Controls.AddRange(new Control[] { usernameLabel, usernameTextBox, passwordLabel, passwordTextBox, okButton, cancelButton });
        }
    }
}
