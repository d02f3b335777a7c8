/*
 * Declares a control contract that is told when the record changes and asked to save it, returning
 * a bool.
 */
namespace Fenvito.Interfaces
{
	public interface IUserControl
	{
		void RecordChanged(object record);
		bool SaveRecord();
	}
}
