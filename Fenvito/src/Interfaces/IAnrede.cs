/*
 * Declares a customized record contract with an ID, text fields, and a Geschlecht value that is
 * settable as an int but read-only as a string. It also has edit-state members to load, modify,
 * reject and delete a record.
 */
namespace Fenvito.Interfaces
{
	public interface IAnrede : Fenvito.Customizing.ICustomizedRecord
	{
		int ID {get;}
		string AllgemeineAnrede {get;set;}
		int IntGeschlecht {
			get;set;
		}
		string StringGeschlecht {get;}
		string[] GeschlechterListing();
		string Briefanrede {get;set;}
		string Textanrede {get;set;}

		void Delete();
		bool Deleted {get;}
		bool IsNew {get;}
		void LeaveEditmode();
		void Load();
		bool Modified {get;}
		bool QueryEditmode();
		void Reject();
	}
}
