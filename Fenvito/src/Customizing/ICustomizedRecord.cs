/*
 * Declares a record contract whose column values are reached through an IData object.
 */
namespace Fenvito.Customizing
{
	public interface ICustomizedRecord
	{
		IData Data {get;}
	}
}
