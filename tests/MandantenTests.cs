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
	static readonly string listFile = Path.Combine(Path.GetTempPath(), "mandanten_tests_DB_Data2.bin");

	static void ClearList()
	{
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
		File.Delete(listFile + "X");
		Assert.True(Liste.Load(listFile));
		using (MandantenListeForm form = new MandantenListeForm())
			Assert.Empty(form.listView1.Items);

		Liste.Add(Entry("mt_a", "Alpha", "root", "geheim"));
		Liste.Add(Entry("mt_b", "Beta", "root", ""));
		Assert.True(Liste.Save(listFile));
		byte[] data = File.ReadAllBytes(listFile + "X");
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
					Assert.Equal(new string('●', 16), pw.Text);
					pw.Text = "neu";
					lf.ckbAktiv.Checked = false;
					lf.BeginInvoke(new MethodInvoker(() => lf.ckbBackup.Checked = false));
				}
				else if (step == 2)
				{
					step = 3;
					lf.BeginInvoke(new MethodInvoker(() => Key(lf, Keys.Return)));
				}
				return DialogResult.None;
			});
			Assert.Equal(2, dialogs);
			Assert.True(form.btSpeichern.Enabled);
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
				Box(f, t => t.Visible && t.PasswordChar == '●').Text = "anders";
				f.BeginInvoke(new MethodInvoker(() => Key(f, Keys.Escape)));
				return DialogResult.None;
			});
			Assert.Equal(DialogResult.Cancel, lf.DialogResult);
		}
		Assert.Equal("neu", me.Password);
	}
}
