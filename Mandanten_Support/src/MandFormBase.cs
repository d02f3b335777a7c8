/*
 * Lays out a fixed dialog with ten label rows, eight input controls 29 pixels apart beside the
 * first eight labels, and a bottom panel holding OK and Cancel. Derived dialogs reach every
 * control through the protected fields. Escape closes the dialog through CancelButton, and btOK
 * sets no DialogResult here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowsControlLibrary.SpecialControls;

namespace Mandanten_Support
{
	/// <summary>
	/// Base form of the tenant dialogs: the login fields of one entry and the OK / Cancel panel.
	/// </summary>
	public class MandFormBase : Form
	{
		protected Label label1;
		protected Label label2;
		protected Label label3;
		protected Label label4;
		protected Label label5;
		protected Label label6;
		protected Label label7;
		protected Label label8;
		protected Label label9;
		protected Label label10;
		protected ComboBox cbxInterface;
		protected TextBox tbHostname_IP;
		protected IntegerTextBox itbPort;
		protected TextBox tbDatabase;
		protected TextBox tbMandant;
		protected TextBox tbUser;
		protected TextBox tbDescrOrPassword;
		protected TextBox tbKennwort;
		protected Panel panel1;
		protected Button btOK;
		protected Button btCancel;

		public MandFormBase()
		{
			InitializeComponent();
		}

		#region Vom Windows Form-Designer generierter Code
		private void InitializeComponent()
		{
			label1 = Row("Schnittstelle", 0);
			label2 = Row("Server", 1);
			label3 = Row("Port", 2);
			label4 = Row("Datenbank", 3);
			label5 = Row("Mandant", 4);
			label6 = Row("Benutzer", 5);
			label7 = Row("Beschreibung", 6);
			label8 = Row("Kennwort", 7);
			label9 = Row("", 8);
			label10 = Row("", 9);
			cbxInterface = new ComboBox();
			cbxInterface.DropDownStyle = ComboBoxStyle.DropDownList;
			cbxInterface.Items.Add("MySQL_Direct");
			cbxInterface.SelectedIndex = 0;
			tbHostname_IP = new TextBox();
			itbPort = new IntegerTextBox();
			tbDatabase = new TextBox();
			tbMandant = new TextBox();
			tbUser = new TextBox();
			tbDescrOrPassword = new TextBox();
			tbKennwort = new TextBox();
			tbKennwort.PasswordChar = '●';
			Control[] inputs = { cbxInterface, tbHostname_IP, itbPort, tbDatabase, tbMandant, tbUser, tbDescrOrPassword, tbKennwort };
			for (int i = 0; i < inputs.Length; i++)
			{
				inputs[i].Location = new Point(130, 8 + i * 29);
				inputs[i].Size = new Size(263, 21);
				inputs[i].TabIndex = i;
				Controls.Add(inputs[i]);
			}

			btOK = new Button();
			btOK.Location = new Point(212, 20);
			btOK.Size = new Size(85, 26);
			btOK.Text = "OK";
			btCancel = new Button();
			btCancel.Location = new Point(307, 20);
			btCancel.Size = new Size(85, 26);
			btCancel.Text = "Abbrechen";
			btCancel.DialogResult = DialogResult.Cancel;
			panel1 = new Panel();
			panel1.Size = new Size(408, 60);
			panel1.Location = new Point(0, 270);
			panel1.Controls.Add(btOK);
			panel1.Controls.Add(btCancel);
			Controls.Add(panel1);

			CancelButton = btCancel;
			KeyPreview = true;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
		}

		/// <summary>
		/// Puts a label at x 9 and y 11 + row * 29, three pixels below the input of the same row (y
		/// 8 + row * 29). For example, row 2 gives y 69, beside the Port box at y 66.
		/// </summary>
		private Label Row(string text, int row)
		{
			Label l = new Label();
			l.Location = new Point(9, 11 + row * 29);
			l.Size = new Size(115, 18);
			l.Text = text;
			Controls.Add(l);
			return l;
		}
		#endregion
	}
}
