using System;
using System.Windows.Forms;

namespace WindowsControlLibrary.SpecialControls
{
	/// <summary>
	/// A text box for a whole number; only digits can be typed.
	/// </summary>
	public class IntegerTextBox : TextBox
	{
		public int Value
		{
			get
			{
				int v;
				return int.TryParse(Text, out v) ? v : 0;
			}
			set
			{
				Text = value.ToString();
			}
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
				e.Handled = true;
			base.OnKeyPress(e);
		}
	}
}
