/*
 * Holds the identity of one logged-in user: database connection, name, numeric ids, login time,
 * culture name and the owning I_Mandant. The constructor sets all of these, and the getters read
 * them back. Only CultureName has a setter. Current returns the instance kept in the private
 * static field user.
 */
using System;
using DatabaseLibrary;
namespace CallaTia.Benutzerverwaltung
{
	public class User2 : I_User, I_Mandant
	{
		private static User2 user;
		private DB_Connection dbc;
		private string name = "";
		private int id;
		private int verbID;
		private string cultureName = "";
		private DateTime loginTime = DateTime.MinValue;
		private I_Mandant mandant;
		public static User2 Current
		{
			get
			{
				return User2.user;
			}
		}
		public DB_Connection Datenbankverbindung
		{
			get
			{
				return this.dbc;
			}
		}
		public int ID
		{
			get
			{
				return this.id;
			}
		}
		public int VerbindungsID
		{
			get
			{
				return this.verbID;
			}
		}
		public string Database
		{
			get
			{
				// With no connection passed to the constructor, this returns an empty string
				// instead of throwing.
				if (this.dbc != null)
				{
					return this.dbc.Database;
				}
				return "";
			}
		}
		public string Username
		{
			get
			{
				return this.name;
			}
		}
		public bool MandantOffline
		{
			get
			{
				// A null mandant counts as online, so this is false unless a mandant exists and
				// reports itself offline.
				return this.mandant != null && this.mandant.MandantOffline;
			}
		}
		public DateTime LoginTime
		{
			get
			{
				return this.loginTime;
			}
		}
		public string CultureName
		{
			get
			{
				return this.cultureName;
			}
			set
			{
				this.cultureName = value;
			}
		}
		public User2(DB_Connection DBC, string Name, int ID, int VerbID, DateTime LoginTime, I_Mandant Mandant)
		{
			this.id = ID;
			this.dbc = DBC;
			this.name = Name;
			this.verbID = VerbID;
			this.loginTime = LoginTime;
			this.mandant = Mandant;
		}
	}
}
