/*
 * Looks for the named PDF in the application's startup folder and tells the user when it is
 * absent. Otherwise it hands the file to the shell so the registered viewer opens it, and any
 * start error appears as a warning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace WindowsControlLibrary.Base.Helper
{
	public static class HilfeToolkit
	{
		/// <summary>
		/// Opens the manual from the program folder with the system's viewer.
		/// </summary>
		public static void HilfeForm(Form Owner, string Pdf, string Title)
		{
			string path = Path.Combine(Application.StartupPath, Pdf);
			if (!File.Exists(path))
			{
				MessageBox.Show(Owner, "Das Handbuch '" + Pdf + "' ist nicht vorhanden.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			try
			{
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			}
			catch (Exception e)
			{
				MessageBox.Show(Owner, e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
	}
}
