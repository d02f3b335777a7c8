/*
 * A modal login-retry dialog whose controls are all built in code. It shows the caller's text, the
 * target as database@host:port and the exception message, above text boxes prefilled with the old
 * user and password. OK and Abbrechen carry DialogResult values, so ShowDialog returns OK or
 * Cancel, and the caller then reads Login and Password.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DatabaseLibrary
{
	/// <summary>
	/// Shows why a connection failed and lets the user type another login.
	/// </summary>
	public class ConnectionErrorDialog : Form
	{
		private Label lbFehler;
		private TextBox tbLogin;
		private TextBox tbPassword;
		private Button btOK;
		private Button btCancel;

		public ConnectionErrorDialog(Exception e, string Text, string Host, uint Port, string User, string Password, string Database)
		{
			this.Text = "Verbindungsfehler";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(420, 210);
			lbFehler = new Label();
			lbFehler.Bounds = new Rectangle(10, 10, 400, 90);
			// For example, an empty Text with database "kunden", host "db1" and port 3306 gives
			// "kunden@db1:3306", a blank line, then the message; a non-empty Text adds its own
			// first line.
			lbFehler.Text = (string.IsNullOrEmpty(Text) ? "" : Text + "\n") + Database + "@" + Host + ":" + Port + "\n\n" + e.Message;
			Label lbLogin = new Label();
			lbLogin.Bounds = new Rectangle(10, 108, 100, 20);
			lbLogin.Text = "Benutzer";
			tbLogin = new TextBox();
			tbLogin.Bounds = new Rectangle(120, 105, 290, 20);
			tbLogin.Text = User;
			Label lbPassword = new Label();
			lbPassword.Bounds = new Rectangle(10, 138, 100, 20);
			lbPassword.Text = "Kennwort";
			tbPassword = new TextBox();
			tbPassword.Bounds = new Rectangle(120, 135, 290, 20);
			tbPassword.PasswordChar = '●';
			tbPassword.Text = Password;
			btOK = new Button();
			btOK.Bounds = new Rectangle(230, 172, 85, 26);
			btOK.Text = "OK";
			btOK.DialogResult = DialogResult.OK;
			btCancel = new Button();
			btCancel.Bounds = new Rectangle(325, 172, 85, 26);
			btCancel.Text = "Abbrechen";
			btCancel.DialogResult = DialogResult.Cancel;
			AcceptButton = btOK;
			CancelButton = btCancel;
			Controls.AddRange(new Control[] { lbFehler, lbLogin, tbLogin, lbPassword, tbPassword, btOK, btCancel });
		}

		/// <summary>
		/// Reads the box at call time, so it returns what the user typed even after the dialog has
		/// closed.
		/// </summary>
		public string Login
		{
			get { return tbLogin.Text; }
		}

		public string Password
		{
			get { return tbPassword.Text; }
		}
	}
}
