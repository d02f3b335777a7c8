/*
 * Carries the calling number for IncomingCall events; the number is fixed at construction and can
 * never be null.
 */
using System;

namespace Fenvito.Interfaces
{
	public class IncomingCallEventArgs : EventArgs
	{
		private string number;

		#region Constructors
		public IncomingCallEventArgs(string number)
		{
			// Only null is rejected here; an empty string is still accepted.
			if (number == null)
				throw new ArgumentNullException("number");

			this.number = number;
		}
		#endregion

		#region Properties
		public string Number
		{
			get
			{
				return number;
			}
		}
		#endregion
	}
}
