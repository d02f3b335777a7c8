using System;
using System.Windows.Forms;
using Mandanten_Support;

namespace MandantenListe
{
	static class Program
	{
		/// <summary>
		/// Loads the list file of the program folder and opens the main window.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			if (!Mandanten_Support.MandantenListe.Load())
				MessageBox.Show("Die Mandantenliste konnte nicht gelesen werden.", "Mandantenliste", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			Application.Run(new MandantenListeForm());
		}
	}
}
