using System;
using System.Diagnostics;
using DatabaseLibrary;
using Microsoft.Win32;

namespace WindowsControlLibrary.Mandanten
{
	public static class MandantList
	{
		/// <summary>
		/// The rows of the central table mandanten.mandanten that the filter selects; null when
		/// the central database cannot be reached. Without a logged-in user the central database
		/// is reached with its own connection (registry Server/Port, login root).
		/// </summary>
		public static FenvitoDataTable Generate(bool noUser, string Filter, bool bAlle)
		{
			try
			{
				DB_Connection dbc;
				if (noUser)
				{
					string server = "127.0.0.1";
					uint port = 3306;
					using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"Software\Valnefen\FENVITO"))
					{
						if (reg != null)
						{
							server = reg.GetValue("Server", server).ToString();
							port = Convert.ToUInt32(reg.GetValue("Port", port).ToString());
						}
					}
					dbc = new DB_Connection("mandanten", server, port, "root", "");
				}
				else
				{
					dbc = CallaTia.Benutzerverwaltung.User2.Current.Datenbankverbindung;
				}
				return new FenvitoDataTable(dbc, "SELECT * FROM mandanten.mandanten WHERE " + Filter + " ORDER BY aName");
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "MandantList.Generate");
				return null;
			}
		}
	}
}
