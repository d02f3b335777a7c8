/*
 * Holds one client database entry: its location (database name, host, port, interface), display
 * name, login, and the active and backup flags, which BinaryFormatter persists. It also holds
 * runtime-only state marked NonSerialized, such as versions, check flags and backup results. After
 * deserialization those fields hold type defaults (null strings, false, 0) rather than the
 * initializers shown. Static helpers turn dotted version strings into one long and back, and the
 * ZpVers_Mand setter uses them to store a normalised three-part form.
 */
using System;

namespace Mandanten_Support
{
	/// <summary>
	/// Beschreibt einen einelnen Mandanten aus der Liste
	/// </summary>
	[Serializable]
	public class MandantEntry
	{
		public string DbName = "";
		public string Hostname_IP = "";
		public uint Port;
		public string Interface = "";
		public string Mandant = "";
		public string Username = "";
		public string Password = "";
		public bool bActive;
		public bool bBackup = true;
		[NonSerialized]
		public string Description = "";
		[NonSerialized]
		public string ZpVers_Hive = "";
		[NonSerialized]
		public string CltVers_Hive = "";
		[NonSerialized]
		private string m_ZpVers_Mand = "";
		[NonSerialized]
		public int ticks = 0;
		[NonSerialized]
		public bool bFound = false;
		[NonSerialized]
		public bool bChecked = false;
		[NonSerialized]
		public bool bCurMandList = false;
		[NonSerialized]
		public string Backupfile = "";
		[NonSerialized]
		public DateTime EndBackup = DateTime.MinValue;

		public MandantEntry()
		{
		}

		public MandantEntry(string DbName, string Hostname_IP, uint Port, string Interface, string Mandant, string Username, string Password)
		{
			this.Port = Port;
			this.DbName = DbName;
			this.Hostname_IP = Hostname_IP;
			this.Interface = Interface;
			this.Username = Username;
			this.Password = Password;
			this.Mandant = Mandant;
		}

		public MandantEntry(string DbName, string Hostname_IP, uint Port, string Interface, string Mandant, string Username, string Password, bool bActive, bool bFound)
			: this(DbName, Hostname_IP, Port, Interface, Mandant, Username, Password)
		{
			this.bActive = bActive;
			this.bFound = bFound;
		}


		/// <summary>
		/// Copies every field except bCurMandList; ZpVers_Mand goes through the setter, which
		/// leaves an already normalised value such as "3.12.05" unchanged.
		/// </summary>
		public MandantEntry Clone()
		{
			MandantEntry result = new MandantEntry(DbName, Hostname_IP, Port, Interface, Mandant, Username, Password, bActive, bFound);
			result.ZpVers_Mand = ZpVers_Mand;
			result.ZpVers_Hive = ZpVers_Hive;
			result.CltVers_Hive = CltVers_Hive;
			result.ticks = ticks;
			result.bBackup = bBackup;
			result.bChecked = bChecked;
			result.EndBackup = EndBackup;
			result.Backupfile = Backupfile;
			result.Description = Description;
			return result;
		}


		public string ZpVers_Mand
		{
			set
			{
				if (value != "")
				{
					long v = ConvertVers(value);
					m_ZpVers_Mand = ConvertVers3(v);
				}
				else
				{
					m_ZpVers_Mand = value;
				}
			}
			get
			{
				return m_ZpVers_Mand;
			}
		}

		/// <summary>
		/// Compares only name, credentials and the two flags, strings case-insensitively; location
		/// fields are left out because Add calls this only for an entry Find already matched.
		/// </summary>
		public bool DiffersFrom(MandantEntry me2)
		{
			return (string.Compare(Mandant, me2.Mandant, true) != 0) ||
				(string.Compare(Username, me2.Username, true) != 0) ||
				(string.Compare(Password, me2.Password, true) != 0) ||
				(bActive != me2.bActive) || (bBackup != me2.bBackup);
		}

		public static long ConvertVers(string version)
		{
			long ret = 0;
			if ((version != null) && (version != ""))
			{
				string[] v2 = version.Split(new char[] { '.' });
				if (v2.Length > 0)
				{
					ret = Convert.ToInt32(v2[0]) * 1000000000L;
				}
				if (v2.Length > 1)
				{
					ret += Convert.ToInt32(v2[1]) * 1000000;
				}
				if (v2.Length > 2)
				{
					ret += Convert.ToInt32(v2[2]) * 1000;
				}
				if (v2.Length > 3)
				{
					ret += Convert.ToInt32(v2[3]);
				}
			}
			return ret;
		}

		public static string ConvertVersStr(string version)
		{
			string ret = "";
			if ((version != null) && (version != ""))
			{
				string[] v2 = version.Split(new char[] { '.' });
				if (v2.Length > 0)
				{
					ret = v2[0];
				}
				if (v2.Length > 1)
				{
					ret = ret + '-' + v2[1];
				}
				if (v2.Length > 2)
				{
					ret = ret + '-' + Convert.ToInt32(v2[2]).ToString("D2");
				}
			}
			return ret;
		}

		public static string ConvertVers(long version)
		{
			string ret;
			try
			{
				long v1 = version / 1000000000;
				ret = v1.ToString() + '.';
				version %= 1000000000;
				ret = ret + (version / 1000000).ToString() + '.';
				version %= 1000000;
				ret = ret + (version / 1000).ToString("D2") + '.';
				version %= 1000;
				ret = ret + version.ToString();
			}
			catch (Exception)
			{
				ret = "0.0.00.0";
			}
			return ret;
		}

		/// <summary>
		/// Like the four-part form but drops the last part: 3012005007 gives "3.12.05".
		/// </summary>
		public static string ConvertVers3(long version)
		{
			string ret;
			try
			{
				long v1 = version / 1000000000;
				ret = v1.ToString() + '.';
				version %= 1000000000;
				ret = ret + (version / 1000000).ToString() + '.';
				version %= 1000000;
				ret = ret + (version / 1000).ToString("D2");
			}
			catch (Exception)
			{
				ret = "0.0.00";
			}
			return ret;
		}
	}
}
