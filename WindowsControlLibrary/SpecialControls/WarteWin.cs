using System;
using System.Drawing;
using System.Windows.Forms;

namespace WindowsControlLibrary.SpecialControls
{
	/// <summary>
	/// A small window that asks to wait while work goes on; progressBar1 shows how far it is.
	/// </summary>
	public class WarteWin : Form
	{
		public ProgressBar progressBar1;
		private Label label1;

		public WarteWin()
		{
			label1 = new Label();
			label1.Bounds = new Rectangle(12, 10, 296, 20);
			label1.Text = "Bitte warten ...";
			progressBar1 = new ProgressBar();
			progressBar1.Bounds = new Rectangle(12, 36, 296, 20);
			progressBar1.Step = 1;
			// The caller adds one to the maximum for each step to come.
			progressBar1.Maximum = 0;
			Controls.Add(label1);
			Controls.Add(progressBar1);
			ClientSize = new Size(320, 68);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			StartPosition = FormStartPosition.CenterParent;
			ControlBox = false;
			ShowInTaskbar = false;
			Text = "Bitte warten";
		}
	}
}
