/*
 * Declares phone control: dialing a number, showing a settings dialog, and raising IncomingCall
 * events.
 */
namespace Fenvito.Interfaces
{
	public interface ITelephony
	{
		void DialNumber(string number);
		void ShowSettingsDialog();
		event IncomingCallEventHandler IncomingCall;
	}
}
