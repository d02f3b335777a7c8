/*
 * Exercises the tenant list and its window: the list file on disk, editing a login, syncing with
 * the central table, checking versions and updating a tenant. It also covers the find, compare and
 * version-format rules. The list is static and shared, so each test clears it first, and
 * Dialogs.Answer answers the modal windows the form opens, returning how many distinct ones it
 * saw. Central writes two tenant databases and the central mandanten table that the sync and check
 * tests read.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using DatabaseLibrary;
using Mandanten_Support;
using WindowsControlLibrary.SpecialControls;
using Xunit;
using Liste = Mandanten_Support.MandantenListe;

public class MandantenTests
{
	/// <summary>
	/// Load and Save take this name, yet the bytes land in the same path with an 'X' appended, as
	/// the reads and deletes of listFile + "X" show.
	/// </summary>
	static readonly string listFile = Path.Combine(Path.GetTempPath(), "mandanten_tests_DB_Data2.bin");

	static void ClearList()
	{
		// Removes over a copy, because removing from an ArrayList while enumerating it would make
		// the enumerator throw.
		foreach (MandantEntry me in new ArrayList(Liste.GetList))
			Liste.Remove(me);
	}

	static MandantEntry Entry(string db, string mandant, string user, string password)
	{
		return new MandantEntry(db, "127.0.0.1", 3306, "MySQL_Direct", mandant, user, password, true, false);
	}

	static TextBox Box(Form f, Func<TextBox, bool> which)
	{
		foreach (Control c in f.Controls)
			if (c is TextBox && which((TextBox)c))
				return (TextBox)c;
		return null;
	}

	/// <summary>
	/// A key pressed in the form, as its KeyDown event reports it.
	/// </summary>
	static void Key(Form f, Keys key)
	{
		// Calls the protected OnKeyDown through reflection, which raises the form's KeyDown
		// handlers as a real key press would.
		typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
			.Invoke(f, new object[] { new KeyEventArgs(key) });
	}

	static string[] Column(MandantenListeForm form, int column)
	{
		string[] s = new string[form.listView1.Items.Count];
		for (int i = 0; i < s.Length; i++)
			s[i] = form.listView1.Items[i].SubItems[column].Text;
		return s;
	}

	[Fact]
	public void Start_ListsTheEntriesOfTheListFile()
	{
		ClearList();
		// With no file present, Load is expected to succeed with an empty list.
		File.Delete(listFile + "X");
		Assert.True(Liste.Load(listFile));
		using (MandantenListeForm form = new MandantenListeForm())
			Assert.Empty(form.listView1.Items);

		Liste.Add(Entry("mt_a", "Alpha", "root", "geheim"));
		Liste.Add(Entry("mt_b", "Beta", "root", ""));
		Assert.True(Liste.Save(listFile));
		byte[] data = File.ReadAllBytes(listFile + "X");
		// The first byte is the format version, and the password may not appear as plain text.
		Assert.Equal(1, data[0]);
		Assert.DoesNotContain("geheim", System.Text.Encoding.ASCII.GetString(data));

		ClearList();
		Assert.True(Liste.Load(listFile));
		Liste.bChanged = false;
		using (MandantenListeForm form = new MandantenListeForm())
		{
			Assert.Equal(new string[] { "Alpha", "Beta" }, Column(form, 0));
			Assert.False(form.btSpeichern.Enabled);
		}
		Assert.Equal("geheim", ((MandantEntry)Liste.GetList[0]).Password);

		// A file of another format version is refused and the list stays as it is.
		data[0] = 2;
		File.WriteAllBytes(listFile + "X", data);
		Assert.False(Liste.Load(listFile));
		Assert.Equal(2, Liste.GetList.Count);
	}

	[Fact]
	public void EditLogin_ChangesEntryAndIsSaved()
	{
		ClearList();
		Liste.Add(Entry("mt_a", "Alpha", "root", "alt"));
		Liste.bChanged = false;
		using (MandantenListeForm form = new MandantenListeForm())
		{
			form.Show();
			form.listView1.Items[0].Selected = true;
			int step = 0;
			// The answer callback runs as a small state machine: step 0 edits the LoginForm, the
			// 'Achtung' confirmation moves it to step 2, and step 2 presses Return.
			int dialogs = Dialogs.Answer(() => form.btBearbeiten.PerformClick(), f =>
			{
				LoginForm lf = f as LoginForm;
				if (lf == null)
				{
					// Unchecking the backup asks first.
					Assert.Equal("Achtung", f.Text);
					step = 2;
					return DialogResult.Yes;
				}
				if (step == 0)
				{
					step = 1;
					Assert.True(Box(lf, t => t.Text == "mt_a").ReadOnly);
					TextBox pw = Box(lf, t => t.Visible && t.PasswordChar == '●');
					// Sixteen mask characters stand for the stored three-letter password 'alt',
					// whatever its length.
					Assert.Equal(new string('●', 16), pw.Text);
					pw.Text = "neu";
					lf.ckbAktiv.Checked = false;
					// Deferred with BeginInvoke so the confirmation opens after this callback has
					// returned, as its own modal window the next timer tick can answer.
					lf.BeginInvoke(new MethodInvoker(() => lf.ckbBackup.Checked = false));
				}
				else if (step == 2)
				{
					step = 3;
					lf.BeginInvoke(new MethodInvoker(() => Key(lf, Keys.Return)));
				}
				return DialogResult.None;
			});
			// Two windows: the LoginForm and the confirmation.
			Assert.Equal(2, dialogs);
			Assert.True(form.btSpeichern.Enabled);
			// The edit shows at once in column 6 and enables saving.
			Assert.Equal("nein", form.listView1.Items[0].SubItems[6].Text);
		}
		Assert.True(Liste.Save(listFile));
		ClearList();
		Assert.True(Liste.Load(listFile));
		MandantEntry me = (MandantEntry)Liste.GetList[0];
		Assert.Equal("neu", me.Password);
		Assert.False(me.bActive);
		Assert.False(me.bBackup);

		// Esc cancels and keeps the entry.
		using (LoginForm lf = new LoginForm(ref me))
		{
			Dialogs.Answer(() => lf.ShowDialog(), f =>
			{
				// The typed password must not reach the entry, since Esc cancels the dialog.
				Box(f, t => t.Visible && t.PasswordChar == '●').Text = "anders";
				f.BeginInvoke(new MethodInvoker(() => Key(f, Keys.Escape)));
				return DialogResult.None;
			});
			Assert.Equal(DialogResult.Cancel, lf.DialogResult);
		}
		Assert.Equal("neu", me.Password);
	}

	/// <summary>
	/// Central table: Alpha (new to the list) and Beta (in the list with a wrong login).
	/// </summary>
	static void Central()
	{
		// The tenant databases report 4.0.0 and 4.0.3, while the central rows record 4.1.0 for
		// both.
		Db.Fresh("mt_a", "tenant", "INSERT INTO mandant (aFenvitoVersion) VALUES ('4.0.0')");
		Db.Fresh("mt_b", "tenant", "INSERT INTO mandant (aFenvitoVersion) VALUES ('4.0.3')");
		DB_Connection dbc = Db.Root("mandanten");
		dbc.nonquery("DELETE FROM mandanten");
		// Beta's port 0 is treated as 3306, as the Rules test asserts.
		dbc.nonquery("INSERT INTO mandanten (aName,aDbName,aHostname_IP,Port,eInterface,aFenvitoVersion,aClientVersion) VALUES " +
			"('Alpha','mt_a','127.0.0.1',3306,'MySQL_Direct','4.1.0','4.1.0'),('Beta','mt_b','127.0.0.1',0,'MySQL_Direct','4.1.0','4.1.0')");
		ClearList();
	}

	/// <summary>
	/// Answers the connection dialog with the login root and no password.
	/// </summary>
	static DialogResult RootLogin(Form f)
	{
		// The first box without a password character gets the user name, and the first with one is
		// emptied.
		Box(f, t => t.PasswordChar == '\0').Text = "root";
		Box(f, t => t.PasswordChar != '\0').Text = "";
		return DialogResult.OK;
	}

	[Fact]
	public void Sync_TakesCentralEntriesAndAsksForMissingOnes()
	{
		Central();
		// An inactive entry with another login comes before the new Alpha, which still starts as root.
		Db.Root("mandanten").nonquery("INSERT INTO mandanten (aName,aDbName,aHostname_IP,Port,eInterface) VALUES ('Aal','mt_aal','127.0.0.1',3306,'MySQL_Direct')");
		Liste.Add(new MandantEntry("mt_aal", "127.0.0.1", 3306, "MySQL_Direct", "Aal", "nobody", "x", false, false));
		// Beta with a failing login, and 'Weg' and 'Zurück', known only locally.
		Liste.Add(Entry("mt_b", "Beta", "nobody", "x"));
		Liste.Add(Entry("mt_gone", "Weg", "root", ""));
		Liste.Add(Entry("mt_back", "Zurück", "root", ""));
		using (MandantenListeForm form = new MandantenListeForm())
		{
			form.Show();
			int dialogs = Dialogs.Answer(() => form.btAbgleichen.PerformClick(), f =>
			{
				// The login of Beta fails: another one is typed.
				if (f is ConnectionErrorDialog)
					return RootLogin(f);
				// Every other window is a query about a local entry missing centrally: 'Weg' is
				// answered Yes and leaves the list, 'Zurück' is answered Retry and stays.
				string label = ((MandantenListe.MandEntryQueryForm)f).label2.Text;
				return label.StartsWith("'Weg'") ? DialogResult.Yes : DialogResult.Retry;
			});
			// Three windows: Beta's connection error and the queries for 'Weg' and 'Zurück'.
			Assert.Equal(3, dialogs);
			Assert.Equal(new string[] { "Aal", "Alpha", "Beta", "Zurück" }, Column(form, 0));
			// Column 4 holds each tenant database's own version in ConvertVers3 form, 0.0.00 where
			// none was read; column 5 shows the central 4.1.0 as 4.1.00.0.
			Assert.Equal(new string[] { "0.0.00", "4.0.00", "4.0.03", "0.0.00" }, Column(form, 4));
			Assert.Equal("4.1.00.0", Column(form, 5)[1]);
			Assert.True(form.btSpeichern.Enabled);
			Assert.Equal("root", ((MandantEntry)form.listView1.Items[1].Tag).Username);

			// Saved with a wrong login again, the login typed in the sync's dialog is the one change to save.
			MandantEntry beta = (MandantEntry)form.listView1.Items[2].Tag;
			// Back to the failing login with bChanged cleared, so only the second sync can make
			// the list savable again.
			beta.Username = "nobody";
			Liste.bChanged = false;
			// 'Zurück', now central, has no database: its dialog is cancelled.
			Assert.Equal(2, Dialogs.Answer(() => form.btAbgleichen.PerformClick(), f => Box(f, t => t.Text == "nobody") != null ? RootLogin(f) : DialogResult.Cancel));
			Assert.True(form.btSpeichern.Enabled);
			Assert.Equal("root", beta.Username);
		}
		// 'Zurück' was written back to the central table.
		Assert.Equal("Aal,Alpha,Beta,Zurück", Db.Root("mandanten").gettext("SELECT GROUP_CONCAT(aName ORDER BY aName) FROM mandanten"));
	}

	[Fact]
	public void Check_ReadsVersionsAndStepsTheWaitWindow()
	{
		Central();
		Liste.Add(Entry("mt_a", "Alpha", "root", ""));
		Liste.Add(Entry("mt_b", "Beta", "nobody", "x"));
		Liste.bChanged = false;
		using (MandantenListeForm form = new MandantenListeForm())
		{
			form.Show();
			// The login of Beta fails and the dialog is cancelled.
			Assert.Equal(1, Dialogs.Answer(() => form.btPruefen.PerformClick(), f => DialogResult.Cancel));
			// Only Alpha's database was read; Beta stays unfound and nothing is marked to save.
			Assert.Equal(new string[] { "4.0.00", "0.0.00" }, Column(form, 4));
			Assert.False(((MandantEntry)Liste.GetList[1]).bFound);
			Assert.False(form.btSpeichern.Enabled);
			// The right login typed in the check is a change to save, and the sync keeps it so.
			Assert.Equal(1, Dialogs.Answer(() => form.btPruefen.PerformClick(), f => RootLogin(f)));
			Assert.Equal("4.0.03", Column(form, 4)[1]);
			// No window appears in this sync, and the flag set by the check survives it.
			Assert.Equal(0, Dialogs.Answer(() => form.btAbgleichen.PerformClick(), f => DialogResult.Cancel));
			Assert.True(form.btSpeichern.Enabled);
		}

		MandantEntry alpha = Entry("mt_a", "Alpha", "root", "");
		using (WarteWin wwin = new WarteWin())
		{
			// With a maximum of 2, the bar's value shows how many probes CheckIt has stepped.
			wwin.progressBar1.Maximum = 2;
			Assert.False(Liste.CheckIt(ref alpha, wwin));
			Assert.Equal(1, wwin.progressBar1.Value);
			// Found once, an entry keeps its version and is not probed again.
			Assert.False(Liste.CheckIt(ref alpha, wwin));
			Assert.Equal(1, wwin.progressBar1.Value);
		}
		Assert.Equal("4.0.00", alpha.ZpVers_Mand);
	}

	[Fact]
	public void Update_BringsCheckedTenantToCentralVersion()
	{
		UpdateLibraryTests.MakePackage("4.1.00");
		UpdateLibraryTests.Tenant("mt_upd");
		ClearList();
		MandantEntry me = Entry("mt_upd", "Update", "root", "");
		// Marked and behind the central 4.1.00, this entry is the one the update brings to that
		// version.
		me.ZpVers_Hive = "4.1.00";
		me.ZpVers_Mand = "4.0.0";
		me.bChecked = true;
		Liste.Add(me);
		MandantEntry other = Entry("mt_upd", "Nicht markiert", "root", "");
		other.Port = 0;
		// Port 0 matches the entry's 3306, so Find returns index 0 despite the other name; this
		// second entry is never added.
		Assert.Equal(0, Liste.Find(other));
		using (MandantenListeForm form = new MandantenListeForm())
		{
			form.Show();
			Assert.Equal(0, Dialogs.Answer(() => form.btAktualisieren.PerformClick(), f => DialogResult.Cancel));
			Assert.Equal("4.1.00", Column(form, 4)[0]);
		}
		Assert.Equal("4.1.00", Db.Root("mt_upd").gettext("SELECT aFenvitoVersion FROM mandant"));
		// The one customer row of the old kunde table survives in the renamed kunden table.
		Assert.Equal("1", Db.Root("mt_upd").gettext("SELECT COUNT(*) FROM kunden"));
	}

	[Fact]
	public void Rules_FindEqualAndVersions()
	{
		ClearList();
		MandantEntry a = Entry("mt_a", "Alpha", "root", "");
		a.Port = 0;
		Assert.True(Liste.Add(a));
		// Port 0 is 3306; names compare without case.
		Assert.Equal(0, Liste.Find("MT_A", "127.0.0.1", 3306, "mysql_direct"));
		Assert.Equal(-1, Liste.Find("mt_a", "127.0.0.1", 3307, "MySQL_Direct"));
		Liste.bChanged = false;
		MandantEntry same = Entry("mt_a", "ALPHA", "root", "");
		Assert.False(same.DiffersFrom(a));
		// Differing only in the case of the name, the entry counts as the same, and Add changes
		// nothing.
		Assert.False(Liste.Add(same));
		Assert.False(Liste.bChanged);
		same = Entry("mt_a", "Alpha", "root", "neu");
		Assert.True(same.DiffersFrom(a));
		// A new password is a difference: Add still returns false, as no entry is appended, but it
		// marks the list changed.
		Assert.False(Liste.Add(same));
		Assert.True(Liste.bChanged);

		// Each part after the first takes three digits: 5*10^9 + 12*10^6 + 3*10^3 + 7 =
		// 5012003007; back as text, the third part is padded to two digits.
		Assert.Equal(5012003007L, MandantEntry.ConvertVers("5.12.3.7"));
		Assert.Equal("5.12.03.7", MandantEntry.ConvertVers(5012003007L));
		Assert.Equal("5.12.03", MandantEntry.ConvertVers3(5012003007L));
		// The text form swaps dots for hyphens and pads the third part to two digits.
		Assert.Equal("5-12-03", MandantEntry.ConvertVersStr("5.12.3"));
		same.ZpVers_Hive = "5.12.3";
		Liste.Add(same);
		// Add normalises the central version to the four-part form.
		Assert.Equal("5.12.03.0", same.ZpVers_Hive);

		// The list sorts the port column as a number.
		ListViewItemComparer c = new ListViewItemComparer(2);
		ListViewItem p9 = new ListViewItem(new string[] { "", "", "9" });
		ListViewItem p10 = new ListViewItem(new string[] { "", "", "10" });
		// Numeric order puts 9 before 10, where text order would not; Desc reverses it, and the
		// empty column 1 compares equal.
		Assert.True(c.Compare(p9, p10) < 0);
		c.Desc = true;
		Assert.True(c.Compare(p9, p10) > 0);
		Assert.True(new ListViewItemComparer(1).Compare(p9, p10) == 0);
	}
}
