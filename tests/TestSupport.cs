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
}

/// <summary>
/// Answers the modal windows that a call opens, so that no dialog blocks a test run.
/// </summary>
static class Dialogs
{
	public static int Answer(Action call, Func<Form, DialogResult> answer)
	{
		int count = 0;
		Timer t = new Timer();
		t.Interval = 50;
		t.Tick += (s, e) =>
		{
			foreach (Form f in Application.OpenForms)
			{
				if (f.Modal && f.Visible)
				{
					count++;
					f.DialogResult = answer(f);
					break;
				}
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
		return count;
	}
}
