using System;
using System.Windows.Forms;
using DatabaseLibrary;
using Xunit;

// The tests share MariaDB, the static licence state and the windowing thread: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Db
{
	public static DB_Connection Root(string database)
	{
		return new DB_Connection(database, "127.0.0.1", 3306, "root", "");
	}

	/// <summary>
	/// A fresh, empty database of the given name.
	/// </summary>
	public static DB_Connection Fresh(string database)
	{
		DB_Connection dbc = Root("");
		dbc.nonquery("DROP DATABASE IF EXISTS " + database);
		dbc.nonquery("CREATE DATABASE " + database);
		dbc.Close();
		return Root(database);
	}

	/// <summary>
	/// A fresh database with the tables of db/templates/NAME.sql, and more statements after them.
	/// </summary>
	public static DB_Connection Fresh(string database, string template, params string[] more)
	{
		DB_Connection dbc = Fresh(database);
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		while (!System.IO.Directory.Exists(System.IO.Path.Combine(dir, "db", "templates")))
			dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
		string sql = System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "db", "templates", template + ".sql"));
		foreach (string statement in sql.Split(';'))
		{
			if (statement.Trim() != "")
			{
				dbc.EnableExceptions();
				dbc.nonquery(statement);
			}
		}
		foreach (string statement in more)
		{
			dbc.EnableExceptions();
			dbc.nonquery(statement);
		}
		return dbc;
	}
}

/// <summary>
/// Answers the modal windows that a call opens, so that no dialog blocks a test run.
/// </summary>
static class Dialogs
{
	public static int Answer(Action call, Func<Form, DialogResult> answer)
	{
		System.Collections.Generic.HashSet<Form> seen = new System.Collections.Generic.HashSet<Form>();
		Exception failed = null;
		Timer t = new Timer();
		t.Interval = 50;
		t.Tick += (s, e) =>
		{
			// The topmost modal window is the one that waits for an answer.
			Form top = null;
			foreach (Form f in Application.OpenForms)
				if (f.Modal && f.Visible)
					top = f;
			if (top == null || failed != null)
				return;
			seen.Add(top);
			try
			{
				DialogResult r = answer(top);
				if (r != DialogResult.None)
					top.DialogResult = r;
			}
			catch (Exception x)
			{
				failed = x;
				top.DialogResult = DialogResult.Cancel;
			}
		};
		t.Start();
		try
		{
			call();
		}
		finally
		{
			t.Stop();
			t.Dispose();
		}
		if (failed != null)
			throw new Exception("Dialog: " + failed.Message, failed);
		return seen.Count;
	}

	/// <summary>
	/// Answers a file dialog: types the file name and presses its accept button.
	/// </summary>
	public static DialogResult FileName(Form f, string path)
	{
		foreach (Control c in f.Controls)
		{
			if (c is ComboBox && c.Left > 0 && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox))
				c.Text = path;
		}
		foreach (Control c in f.Controls)
		{
			if (c is Button && (c.Text == "Save" || c.Text == "Open"))
				((Button)c).PerformClick();
		}
		return DialogResult.None;
	}
}
