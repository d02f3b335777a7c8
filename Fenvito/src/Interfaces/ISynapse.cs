/*
 * Declares one operation that runs against any record object and returns a bool.
 */
namespace Fenvito.Interfaces
{
	public interface ISynapse
	{
		bool Execute(object record);
	}
}
