/*
 * Shows the entries of the shared static MandantenListe in a checkable list view. Each item's Tag
 * is its MandantEntry, so checks and selections act on the entry itself. Each button works on that
 * shared list, then rebuilds the view with Fill and enables Save from MandantenListe.bChanged. The
 * static mlf refers to the window from construction until it closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DatabaseLibrary;
using FenvitoAutoupdate;
using UpdateLibrary;
using WindowsControlLibrary.SpecialControls;

namespace Mandanten_Support
{
	/// <summary>
	/// The main window: the tenants of the list file, their login, the sync with the central
	/// table, the check of each database, the update of the checked tenants and saving the list.
	/// </summary>
	public class MandantenListeForm : Form
	{
		/// <summary>
		/// Set in the constructor and reset to null by the FormClosed handler, so it is non-null
		/// only while a list window exists.
		/// </summary>
		public static MandantenListeForm mlf = null;

		internal ListView listView1;
		internal Button btBearbeiten;
		internal Button btEntfernen;
		internal Button btAbgleichen;
		internal Button btPruefen;
		internal Button btAktualisieren;
		internal Button btSpeichern;
		/// <summary>
		/// Replaced by a new comparer on every column click, so only its Desc flag carries over
		/// from one click to the next.
		/// </summary>
		private ListViewItemComparer sorter = new ListViewItemComparer();

		public MandantenListeForm()
		{
			InitializeComponent();
			mlf = this;
			Fill();
			// Save starts enabled if the list was already marked changed before the window opened.
			EnableSaveButton(MandantenListe.bChanged);
		}

		#region Vom Windows Form-Designer generierter Code
		private void InitializeComponent()
		{
			listView1 = new ListView();
			listView1.Dock = DockStyle.Fill;
			listView1.View = View.Details;
			listView1.CheckBoxes = true;
			listView1.FullRowSelect = true;
			listView1.MultiSelect = false;
			listView1.HideSelection = false;
			foreach (string column in new string[] { "Mandant", "Server", "Port", "Datenbank", "Version", "Version zentral", "Aktiv" })
				listView1.Columns.Add(column, column == "Mandant" ? 160 : 100);
			listView1.ListViewItemSorter = sorter;
			listView1.ColumnClick += new ColumnClickEventHandler(listView1_ColumnClick);
			listView1.ItemChecked += new ItemCheckedEventHandler(listView1_ItemChecked);
			listView1.DoubleClick += new EventHandler(btBearbeiten_Click);

			FlowLayoutPanel panel = new FlowLayoutPanel();
			panel.Dock = DockStyle.Bottom;
			panel.Height = 40;
			panel.Padding = new Padding(4);
			btBearbeiten = Button(panel, "Anmeldung ...", btBearbeiten_Click);
			btEntfernen = Button(panel, "Entfernen", btEntfernen_Click);
			btAbgleichen = Button(panel, "Abgleichen", btAbgleichen_Click);
			btPruefen = Button(panel, "Prüfen", btPruefen_Click);
			btAktualisieren = Button(panel, "Aktualisieren", btAktualisieren_Click);
			btSpeichern = Button(panel, "Speichern", btSpeichern_Click);

			Controls.Add(listView1);
			Controls.Add(panel);
			ClientSize = new Size(800, 400);
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Mandantenliste";
			FormClosed += delegate { mlf = null; };
		}

		/// <summary>
		/// The buttons go into a FlowLayoutPanel, so they appear left to right in the order of
		/// these calls.
		/// </summary>
		private static Button Button(Control parent, string text, EventHandler click)
		{
			Button b = new Button();
			b.AutoSize = true;
			b.Text = text;
			b.Click += click;
			parent.Controls.Add(b);
			return b;
		}
		#endregion

		public void EnableSaveButton(bool bEnable)
		{
			btSpeichern.Enabled = bEnable;
		}

		/// <summary>
		/// Shows the entries of the list.
		/// </summary>
		internal void Fill()
		{
			// The view is cleared and refilled from the list, so an edit, removal or sync shows
			// only after Fill runs.
			listView1.BeginUpdate();
			listView1.Items.Clear();
			foreach (MandantEntry me in MandantenListe.GetList)
			{
				ListViewItem item = new ListViewItem(new string[] { me.Mandant, me.Hostname_IP, me.Port.ToString(), me.DbName,
					me.ZpVers_Mand, me.ZpVers_Hive, me.bActive ? "ja" : "nein" });
				item.Tag = me;
				item.Checked = me.bChecked;
				listView1.Items.Add(item);
			}
			listView1.EndUpdate();
		}

		private MandantEntry Selected
		{
			// MultiSelect is off, so at most one item can be selected. The result is null when
			// none is.
			get { return listView1.SelectedItems.Count == 0 ? null : (MandantEntry)listView1.SelectedItems[0].Tag; }
		}

		#region Ereignisse
		private void listView1_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			// The direction flips on every click, including when the column changes. For example,
			// after an ascending sort on Port, clicking Server sorts Server descending.
			bool desc = sorter.Desc;
			sorter = new ListViewItemComparer(e.Column);
			sorter.Desc = !desc;
			listView1.ListViewItemSorter = sorter;
			listView1.Sort();
		}

		/// <summary>
		/// Keeps bChecked equal to the checkbox, since btAktualisieren_Click selects tenants by
		/// bChecked.
		/// </summary>
		private void listView1_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			((MandantEntry)e.Item.Tag).bChecked = e.Item.Checked;
		}

		private void btBearbeiten_Click(object sender, EventArgs e)
		{
			MandantEntry me = Selected;
			if (me == null)
				return;
			// The snapshot is taken before LoginForm gets the entry by ref. The list is marked
			// changed only when the user confirms with OK and DiffersFrom finds a difference from
			// the snapshot. Fill runs after Cancel too.
			MandantEntry old = me.Clone();
			using (LoginForm lf = new LoginForm(ref me))
			{
				if (lf.ShowDialog(this) == DialogResult.OK && me.DiffersFrom(old))
					MandantenListe.bChanged = true;
			}
			Fill();
			EnableSaveButton(MandantenListe.bChanged);
		}

		private void btEntfernen_Click(object sender, EventArgs e)
		{
			MandantEntry me = Selected;
			// Without a selection the method returns before any message box is shown.
			if (me == null || MessageBox.Show(this, "Soll der Eintrag entfernt werden?" + MandantenListe.FormatEntry(me), Text,
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;
			MandantenListe.Remove(me);
			Fill();
			EnableSaveButton(MandantenListe.bChanged);
		}

		private void btAbgleichen_Click(object sender, EventArgs e)
		{
			MandantenListe.Sync(this, true);
			Fill();
			EnableSaveButton(MandantenListe.bChanged);
		}

		private void btPruefen_Click(object sender, EventArgs e)
		{
			// WarteWin starts with Maximum 0, so one step is added for each active entry not yet
			// found before Sync2 gets the window. The window is disposed before Fill, and the Save
			// button is not refreshed here.
			using (WarteWin wwin = new WarteWin())
			{
				foreach (MandantEntry me in MandantenListe.GetList)
				{
					if (me.bActive && !me.bFound)
						wwin.progressBar1.Maximum++;
				}
				wwin.Show(this);
				MandantenListe.Sync2(wwin, false);
			}
			Fill();
		}

		/// <summary>
		/// Updates each checked, active tenant whose version differs from the central one, from
		/// the update package of the central version in the program folder.
		/// </summary>
		private void btAktualisieren_Click(object sender, EventArgs e)
		{
			foreach (MandantEntry me in MandantenListe.GetList)
			{
				// An entry without a central version is skipped. The two versions are compared
				// after ConvertVers, not as raw text.
				if (me.bChecked && me.bActive && me.ZpVers_Hive != "" &&
					MandantEntry.ConvertVers(me.ZpVers_Mand) != MandantEntry.ConvertVers(me.ZpVers_Hive))
				{
					Aktualisieren(me);
				}
			}
			// The progress form is hidden after the loop even when no tenant was updated.
			ProgressForm.Current.Hide();
			Fill();
		}

		private void Aktualisieren(MandantEntry me)
		{
			// The package name follows the pattern of DatabaseDef.FileName with kind 'N':
			// stream_path + "DBUpdate_" + FileVersion + "_N" + extension. A missing package skips
			// only this tenant, and the loop goes on with the next one.
			string version = MandantEntry.ConvertVers3(MandantEntry.ConvertVers(me.ZpVers_Hive));
			string package = Database_Pair.stream_path + "DBUpdate_" + Database_Pair.FileVersion(version) + "_N" + Toolz.FileExtension(version);
			if (!File.Exists(package))
			{
				MessageBox.Show(this, "Es ist kein Update-Paket für die Version " + version + " vorhanden.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			DB_Connection conn = null;
			try
			{
				conn = new DB_Connection(me.Interface, me.DbName, me.Hostname_IP, me.Port, me.Username, me.Password);
				// Only the tenant connection is passed; the other two connections are null.
				Database_Pair dp = new Database_Pair(null, conn, null, version, true, true, false, false, false);
				// Progress events with null args advance the progress form one step. Any other
				// args hide it.
				dp.Progress += delegate(object s, EventArgs pe)
				{
					if (pe == null)
						ProgressForm.Current.StepIt(false);
					else
						ProgressForm.Current.Hide();
				};
				dp.Scipts_n_Mapping_LoadStream(true, false, version);
				// When tabula_rasa(true) returns true, DoUpdateDatabase is not run, but the
				// version is still read back.
				if (!dp.tabula_rasa(true))
					dp.DoUpdateDatabase();
				// The version read back from the mandant table is what Fill then shows in the
				// Version column.
				me.ZpVers_Mand = conn.gettext("SELECT aFenvitoVersion FROM mandant");
			}
			catch (Exception ex)
			{
				// A failure is reported together with the entry, and the loop in the caller
				// continues. The finally block closes the connection in both cases.
				MessageBox.Show(this, ex.Message + MandantenListe.FormatEntry(me), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		private void btSpeichern_Click(object sender, EventArgs e)
		{
			// The Save button state is taken from bChanged whether or not saving worked.
			if (!MandantenListe.Save())
				MessageBox.Show(this, "Die Liste konnte nicht gespeichert werden.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			EnableSaveButton(MandantenListe.bChanged);
		}
		#endregion
	}
}
