/*
 * Declares a minimal customized record contract carrying only an ID and an IsNew flag.
 */
namespace Fenvito.Interfaces
{
	public interface ITechnologiePosition : Fenvito.Customizing.ICustomizedRecord
	{
		int ID {get;}
		bool IsNew {get;}
	}
}
