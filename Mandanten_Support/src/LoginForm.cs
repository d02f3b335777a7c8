/*
 * Holds a list-view column comparer and a login dialog that edits one MandantEntry. The dialog's
 * constructor copies the entry into the fields and makes the connection fields read-only. The
 * stored password is shown only as 16 bullets, and bPassChg tracks whether the user has replaced
 * it. On OK the dialog writes the user name, the password and both flags back into the held entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;

namespace Mandanten_Support
{
	internal class ListViewItemComparer : IComparer 
	{
		private int col;
		public bool Desc;
		public ListViewItemComparer()
		{
			col = 0;
		}
		public ListViewItemComparer(int column)
		{
			col = column;
		}
		/// <summary>
		/// Column 2 is compared as whole numbers, and all other columns as strings. If either value
		/// in column 2 does not convert, the result is 0, and Desc does not change that.
		/// </summary>
		public int Compare(object x, object y)
		{
			int result;
			if (col==2)
			{
				try
				{
					int intX=Convert.ToInt32( ((ListViewItem)x).SubItems[col].Text );
					int intY= Convert.ToInt32( ((ListViewItem)y).SubItems[col].Text );															 	                    
					if (intX > intY)
						result = 1;
					else if (intX < intY)
						result = -1;
					else
						result =0;
				}
				catch
				{
					return 0;
				}				
			}
			else
			{
				result=String.Compare(((ListViewItem)x).SubItems[col].Text, ((ListViewItem)y).SubItems[col].Text);
			}
			// Negating the result reverses the order, so 1 becomes -1.
			if (Desc==true)
				return -result;			
			else
				return result;
		}
	}

	public class LoginForm : MandFormBase
	{
		private MandantEntry me;
		private bool bPassChg;
		private System.Windows.Forms.Label lbMandMaint;
		internal System.Windows.Forms.CheckBox ckbAktiv;
		private System.Windows.Forms.Label lbAutoBkup;
		internal System.Windows.Forms.CheckBox ckbBackup;
		private string password="";
        
		private System.ComponentModel.Container components = null;

		public LoginForm()
		{
			InitializeComponent();

		}

		public LoginForm(ref MandantEntry ME): this()
		{
			label7.Text= "Kennwort";
			me = ME;
			tbHostname_IP.Text = me.Hostname_IP;
			itbPort.Value = (int)me.Port;
			tbDatabase.Text = me.DbName;
            tbMandant.Text = me.Mandant;
			tbUser.Text = me.Username;
			// The setter also fills the box with bullets. The form is still hidden at this point,
			// so tbPassword_TextChanged does not set bPassChg.
			Password = me.Password;
			ckbAktiv.Checked =me.bActive;
			ckbBackup.Checked =me.bBackup;
			setProtected(itbPort);
			setProtected(tbMandant);
			setProtected(tbDatabase);
			setProtected(tbHostname_IP);
      
		}
		
		private void setProtected(TextBox tb)
		{
			tb.ReadOnly = true;
			tb.BackColor = SystemColors.Info;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
			this.ckbAktiv = new System.Windows.Forms.CheckBox();
			this.lbMandMaint = new System.Windows.Forms.Label();
			this.lbAutoBkup = new System.Windows.Forms.Label();
			this.ckbBackup = new System.Windows.Forms.CheckBox();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// cbxInterface
			// 
			this.cbxInterface.Size = new System.Drawing.Size(263, 23);
			// 
			// tbDescrOrPassword
			// 
			this.tbDescrOrPassword.PasswordChar = '●';
			this.tbDescrOrPassword.Size = new System.Drawing.Size(263, 21);
			this.tbDescrOrPassword.TextChanged += new System.EventHandler(this.tbPassword_TextChanged);
			this.tbDescrOrPassword.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tbPassword_MouseDown);
			// 
			// panel1
			// 
			this.panel1.Location = new System.Drawing.Point(0, 269);
			// 
			// tbMandant
			// 
			this.tbMandant.Size = new System.Drawing.Size(263, 21);
			// 
			// tbDatabase
			// 
			this.tbDatabase.Size = new System.Drawing.Size(263, 21);
			// 
			// tbUser
			// 
			this.tbUser.Size = new System.Drawing.Size(263, 21);
			// 
			// tbHostname_IP
			// 
			this.tbHostname_IP.Size = new System.Drawing.Size(263, 21);
			// 
			// btOK
			// 
			this.btOK.Click += new System.EventHandler(this.btOK_Click);
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(9, 398);
			this.label8.Visible = false;
			// 
			// tbKennwort
			// 
			this.tbKennwort.Location = new System.Drawing.Point(130, 395);
			this.tbKennwort.Visible = false;
			// 
			// label9
			// 
			this.label9.Visible = false;
			// 
			// ckbAktiv
			// 
			this.ckbAktiv.Location = new System.Drawing.Point(264, 216);
			this.ckbAktiv.Name = "ckbAktiv";
			this.ckbAktiv.Size = new System.Drawing.Size(18, 35);
			this.ckbAktiv.TabIndex = 15;
			// 
			// lbMandMaint
			// 
			this.lbMandMaint.Location = new System.Drawing.Point(8, 216);
			this.lbMandMaint.Name = "lbMandMaint";
			this.lbMandMaint.Size = new System.Drawing.Size(248, 35);
			this.lbMandMaint.TabIndex = 14;
			this.lbMandMaint.Tag = "1";
			this.lbMandMaint.Text = "Mandant für Sicherung, Wiederherstellung und Aktualisierung aktivieren";
			this.lbMandMaint.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lbAutoBkup
			// 
			this.lbAutoBkup.Location = new System.Drawing.Point(8, 248);
			this.lbAutoBkup.Name = "lbAutoBkup";
			this.lbAutoBkup.Size = new System.Drawing.Size(248, 24);
			this.lbAutoBkup.TabIndex = 16;
			this.lbAutoBkup.Text = "Automatische Datensicherung (empfohlen)";
			this.lbAutoBkup.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// ckbBackup
			// 
			this.ckbBackup.Location = new System.Drawing.Point(264, 248);
			this.ckbBackup.Name = "ckbBackup";
			this.ckbBackup.Size = new System.Drawing.Size(16, 24);
			this.ckbBackup.TabIndex = 17;
			this.ckbBackup.CheckedChanged += new System.EventHandler(this.ckbBackup_CheckedChanged);
			// 
			// LoginForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.ClientSize = new System.Drawing.Size(408, 334);
			this.Controls.Add(this.ckbAktiv);
			this.Controls.Add(this.lbAutoBkup);
			this.Controls.Add(this.ckbBackup);
			this.Controls.Add(this.lbMandMaint);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximumSize = new System.Drawing.Size(700, 372);
			this.MinimumSize = new System.Drawing.Size(416, 372);
			this.Name = "LoginForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Tag = "2";
			this.Text = "Anmeldung";
			this.VisibleChanged += new System.EventHandler(this.LoginForm_VisibleChanged);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LoginForm_KeyDown);
			this.Controls.SetChildIndex(this.label9, 0);
			this.Controls.SetChildIndex(this.panel1, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.label3, 0);
			this.Controls.SetChildIndex(this.label4, 0);
			this.Controls.SetChildIndex(this.label5, 0);
			this.Controls.SetChildIndex(this.label6, 0);
			this.Controls.SetChildIndex(this.label7, 0);
			this.Controls.SetChildIndex(this.label8, 0);
			this.Controls.SetChildIndex(this.tbKennwort, 0);
			this.Controls.SetChildIndex(this.label10, 0);
			this.Controls.SetChildIndex(this.lbMandMaint, 0);
			this.Controls.SetChildIndex(this.ckbBackup, 0);
			this.Controls.SetChildIndex(this.tbMandant, 0);
			this.Controls.SetChildIndex(this.lbAutoBkup, 0);
			this.Controls.SetChildIndex(this.ckbAktiv, 0);
			this.Controls.SetChildIndex(this.tbDatabase, 0);
			this.Controls.SetChildIndex(this.tbUser, 0);
			this.Controls.SetChildIndex(this.tbHostname_IP, 0);
			this.Controls.SetChildIndex(this.cbxInterface, 0);
			this.Controls.SetChildIndex(this.tbDescrOrPassword, 0);
			this.Controls.SetChildIndex(this.itbPort, 0);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Each time the dialog is shown, the bullet placeholder counts as unchanged again.
		/// </summary>
		private void LoginForm_VisibleChanged(object sender, EventArgs e)
		{
			if (this.Visible==true)
				this.bPassChg=false;
		}
		private void btOK_Click(object sender, EventArgs e)
		{
			me.Username = tbUser.Text;
			me.Password =Password;
			me.bActive = ckbAktiv.Checked;
			me.bBackup = ckbBackup.Checked;
			this.DialogResult= DialogResult.OK;
			this.Close();
		}
		internal string Password
		{
			set
			{
				password = value;
				this.tbDescrOrPassword.Text = new string('●',16);
			}
			get
			{
				// Until the user edits the box, the stored password is returned rather than the
				// bullets.
				return bPassChg == false?password: tbDescrOrPassword.Text;
			}
		}

		private void tbPassword_TextChanged(object sender, System.EventArgs e)
		{
			if (Visible==true)
				bPassChg = true;
		}

		/// <summary>
		/// The first click clears the placeholder, so typing replaces the password instead of
		/// adding to the bullets.
		/// </summary>
		private void tbPassword_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (bPassChg==false)
			{
				tbDescrOrPassword.Text="";
				bPassChg=true;
			}
		}

		private void LoginForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyData==Keys.Return) 
			{
				this.btOK_Click(sender, EventArgs.Empty);
			}
			else if (e.KeyData==Keys.F1) 
			{
				WindowsControlLibrary.Base.Helper.HilfeToolkit.HilfeForm( this, "Handbuch_Update.pdf", "FENVITO Update"); 
			}
			else if (e.KeyData==Keys.Escape) 
			{
				DialogResult=DialogResult.Cancel;
				Close();
			}
		}

		private void ckbBackup_CheckedChanged(object sender, System.EventArgs e)
		{
			// Answering No re-checks the box. That raises this handler again with Checked true, so
			// no second prompt appears.
			if(!ckbBackup.Checked)
				if (MessageBox.Show(this, "Möchten sie wirklich die automatische Sicherung deaktivieren?", "Achtung", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2) ==DialogResult.No)
			{
				ckbBackup.Checked=true;
			}
		}

	}
}
