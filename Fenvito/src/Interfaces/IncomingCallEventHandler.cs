/*
 * Declares the handler signature for ITelephony.IncomingCall, which receives the sender and the
 * number wrapped in IncomingCallEventArgs.
 */
namespace Fenvito.Interfaces
{
	public delegate void IncomingCallEventHandler(object sender, IncomingCallEventArgs e);
}
