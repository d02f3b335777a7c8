/*
 * A modal question about one list entry. label2 is public so the caller can put the entry's text
 * in it. Each of the six buttons closes the dialog with its own DialogResult, which the caller
 * reads from ShowDialog, and Escape gives Cancel through CancelButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MandantenListe
{
	/// <summary>
	/// Asks what to do with a list entry that the central table no longer holds.
	/// </summary>
	public class MandEntryQueryForm : Form
	{
		private Label label1;
		public Label label2;

		public MandEntryQueryForm()
		{
			label1 = new Label();
			label1.Bounds = new Rectangle(12, 10, 560, 20);
			label1.Text = "Dieser Eintrag ist in der zentralen Mandantentabelle nicht mehr vorhanden:";
			label2 = new Label();
			label2.Bounds = new Rectangle(12, 34, 560, 20);
			label2.Font = new Font(Font, FontStyle.Bold);
			Controls.Add(label1);
			Controls.Add(label2);
			Add("Entfernen", DialogResult.Yes, 0);
			Add("Behalten", DialogResult.No, 1);
			Add("Alle entfernen", DialogResult.Abort, 2);
			Add("Alle behalten", DialogResult.Ignore, 3);
			Add("Zurückschreiben", DialogResult.Retry, 4);
			CancelButton = Add("Abbrechen", DialogResult.Cancel, 5);
			ClientSize = new Size(584, 104);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Mandant nicht gefunden";
		}

		private Button Add(string text, DialogResult result, int pos)
		{
			Button b = new Button();
			// Buttons sit left to right, 95 pixels apart: pos 5 starts at 12 + 475 = 487 and ends
			// at 577, inside the 584-pixel client width.
			b.Bounds = new Rectangle(12 + pos * 95, 66, 90, 26);
			b.Text = text;
			b.DialogResult = result;
			Controls.Add(b);
			return b;
		}
	}
}
