/*
 * Keeps the process-wide list of client database entries in one static ArrayList and persists it
 * to an encrypted file next to the executable. Load reads the file named with an appended 'X',
 * reverses the scramble and AES encryption, skips a 16-byte random prefix, and deserializes only
 * MandantEntry and ArrayList types; Save writes the same layout. Sync merges rows from a central
 * client table into the list, can connect to each database to read its version, and asks what to
 * do with entries the table no longer lists. Sync2 and CheckIt recheck entries, Find locates
 * entries by location, and Add and Remove set bChanged, which Save clears.
 */
using System;
using DatabaseLibrary;
using WindowsControlLibrary;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using WindowsControlLibrary.SpecialControls;
using WindowsControlLibrary.Mandanten;
using User = CallaTia.Benutzerverwaltung.User2;

namespace Mandanten_Support
{
	/// <summary>
	/// Zusammenfassung für MandantenListe.
	/// </summary>
	[Serializable]
	public class MandantenListe
	{
		private static readonly uint defPort = 3306;

		private const byte ENC_STREAM_VERS = 1;
		/// <summary>
		/// Load replaces this instance, so a GetList wrapper obtained before a Load keeps showing
		/// the old list.
		/// </summary>
		private static ArrayList mnd_liste = new ArrayList();
		/// <summary>
		/// Set by Add, Remove, Sync, Sync2 and Load when the list no longer matches the file;
		/// cleared only by a successful Save.
		/// </summary>
		public static bool bChanged = false;

		public static ArrayList GetList
		{
			get
			{
				// The read-only wrapper views the live list, so it reflects later Add and Remove
				// calls without copying.
				return ArrayList.ReadOnly(mnd_liste);
			}
		}

		/// <summary>
		/// Limits what Load may deserialize: a MandantEntry whose assembly name ends with the
		/// expected public key token maps to the local type. Any other name is resolved with
		/// Type.GetType and rejected with a SerializationException unless it is MandantEntry or
		/// ArrayList.
		/// </summary>
		private class MandantEntryDeserializationBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (assemblyName.EndsWith("PublicKeyToken=c5e8f7887d96a63d") && typeName == "Mandanten_Support.MandantEntry")
				{
					Trace.WriteLine(assemblyName + " / " + typeName, "DeserlzBind OK");
					return typeof(MandantEntry);
				}
				else
				{
					Trace.WriteLine(assemblyName + " / " + typeName, "DeserlzBind IGN");
					Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
					if (type != typeof(MandantEntry) && type != typeof(ArrayList))
					{
						throw new SerializationException("Der Typ '" + typeName + "' ist nicht zulässig!");
					}
					return type;
				}
			}
		}

		/// <summary>
		/// An entry's identity is database name, host and interface compared case-insensitively
		/// plus the port, where 0 on either side counts as 3306. Mandant and credentials are
		/// ignored, and the first matching index or -1 is returned, so port 0 matches a stored
		/// 3306.
		/// </summary>
		public static int Find(MandantEntry me)
		{
			uint port;
			MandantEntry mne;

			port = me.Port == 0 ? defPort : me.Port;
			for (int i = 0; i < mnd_liste.Count; i++)
			{
				mne = (MandantEntry)mnd_liste[i];
				uint port2 = mne.Port == 0 ? defPort : mne.Port;
				if ((string.Compare(mne.DbName, me.DbName, true) == 0) &&
					(string.Compare(mne.Hostname_IP, me.Hostname_IP, true) == 0) &&
					(port == port2) &&
					(string.Compare(mne.Interface, me.Interface, true) == 0))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Same matching as the entry overload, for values not yet wrapped in an entry.
		/// </summary>
		public static int Find(string DbName, string Hostname_IP, uint Port, string Interface)
		{
			uint port;

			port = Port == 0 ? defPort : Port;
			for (int i = 0; i < mnd_liste.Count; i++)
			{
				MandantEntry mne = (MandantEntry)mnd_liste[i];
				uint port2 = mne.Port == 0 ? defPort : mne.Port;
				if ((string.Compare(mne.DbName, DbName, true) == 0) &&
					(string.Compare(mne.Hostname_IP, Hostname_IP, true) == 0) &&
					(port == port2) &&
					(string.Compare(mne.Interface, Interface, true) == 0))
				{
					return i;
				}
			}
			return -1;
		}

		private static string FormatVersion(string ver)
		{
			return MandantEntry.ConvertVers(MandantEntry.ConvertVers(ver));
		}

		/// <summary>
		/// The version fields are normalised before lookup. An existing entry at the same location
		/// is replaced in place, and bChanged is set only if DiffersFrom sees a difference. Returns
		/// true only for a new entry.
		/// </summary>
		public static bool Add(MandantEntry me)
		{
			int i;

			// For ZpVers_Mand the setter then cuts the four-part result to three parts.
			me.ZpVers_Hive = FormatVersion(me.ZpVers_Hive);
			me.ZpVers_Mand = FormatVersion(me.ZpVers_Mand);
			me.CltVers_Hive = FormatVersion(me.CltVers_Hive);
			i = Find(me);
			if (i == -1)
			{
				bChanged = true;
				mnd_liste.Add(me);
				return true;
			}
			else
			{
				// The new object replaces the old one at the same index, so changes to fields
				// DiffersFrom ignores, such as versions, do not set bChanged.
				bChanged |= me.DiffersFrom(mnd_liste[i] as MandantEntry);
				mnd_liste[i] = me;
				return false;
			}
		}

		public static bool Remove(MandantEntry me)
		{
			int i;

			i = Find(me);
			if (i != -1)
			{
				bChanged = true;
				mnd_liste.RemoveAt(i);
				return true;
			}
			else
			{
				return false;
			}
		}

		public static bool Load()
		{
			// The overloads append 'X' to this name for the file actually read or written.
			return Load(Application.StartupPath + "\\DB_Data2.bin");
		}

		static byte[] KeySource = new byte[50];

		static byte[] IVSource = new byte[27];
		
		private static string scrambleKeySource = "PLACEHOLDER-SECRET-TEXT-000000000000";

		/// <summary>
		/// Returns true when the file is absent, leaving the list as it is; any exception,
		/// including an unknown format byte, is traced and yields false.
		/// </summary>
		public static bool Load(string Filename)
		{
			try
			{
				int streamversion = 0;
				byte[] Data;
				byte[] Decrypted;
				BinaryFormatter b = new BinaryFormatter();
				b.Binder = new MandantEntryDeserializationBinder();

				if (!File.Exists(Filename + 'X'))
				{
					return true;
				}
				using (FileStream fs = new FileStream(Filename + 'X', FileMode.Open, FileAccess.Read, FileShare.None))
				{
					// Layout: one format byte, then the scrambled ciphertext filling the rest of
					// the file.
					streamversion = fs.ReadByte();
					int Len = (int)fs.Length - 1;
					Data = new byte[Len];
					fs.Read(Data, 0, Len);
					fs.Close();
				}

				if (streamversion != ENC_STREAM_VERS)
				{
					throw new Exception("Die Version '" + streamversion + "' wird nicht unterstützt!");
				}

				// Uses the same scramble call and key text as Save, which scrambles after
				// encrypting, so here it must come before decryption.
				CallaTia.CryptoClass.Scramble(Data, scrambleKeySource.Substring(scrambleKeySource.Length / 3, scrambleKeySource.Length / 3));

				System.Security.Cryptography.RijndaelManaged rd;
				rd = new System.Security.Cryptography.RijndaelManaged();
				// The 32-byte key is two 16-byte slices of KeySource at offsets 4 and 27, and the
				// IV is 16 bytes of IVSource from offset 5; Save uses the same offsets, and
				// changing either side makes existing files unreadable.
				byte[] key = new byte[32];
				Array.Copy(KeySource, 4, key, 0, 16);
				Array.Copy(KeySource, 27, key, 16, 16);
				rd.Key = key;
				byte[] iv = new byte[16];
				Array.Copy(IVSource, 5, iv, 0, 16);
				rd.IV = iv;
				MemoryStream ms1 = new MemoryStream(Data);
				System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(
					ms1, rd.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read);
				// The plaintext is never longer than the ciphertext, so a buffer of the ciphertext
				// length is large enough for it.
				Decrypted = new byte[Data.Length];
				cs.Read(Decrypted, 0, Decrypted.Length);
				cs.Clear();
				cs.Close();
				ms1.Close();

				// Skips the 16 random bytes Save writes ahead of the serialized list.
				MemoryStream ms = new MemoryStream(Decrypted, 16, Decrypted.Length - 16);
				mnd_liste = (ArrayList)(b.Deserialize(ms));
				ms.Close();
				int gelscht = 0;
				int NrOfOE = mnd_liste.Count;
				// Walks backwards so RemoveAt does not shift items still to be checked; removed
				// foreign items mark the list changed and are reported in one message.
				for (int i = NrOfOE - 1; i >= 0; i--)
				{
					object test = mnd_liste[i];
					if (!(test is MandantEntry))
					{
						mnd_liste.RemoveAt(i);
						gelscht++;
						bChanged = true;
					}
				}
				if (gelscht > 0)
				{
					MessageBox.Show("Es wurden " + gelscht + " von " + NrOfOE + " Einträgen beim Laden der Liste entfernt.", "Hinweis",
						MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				return true;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message, "MandantenListe::Load");
				return false;
			}
		}

		/// <summary>
		/// Acts only on active entries: on a failed connection, a dialog's new login is written
		/// into the entry before retrying, and cancelling returns false. The "mandanten" database
		/// is never opened, so it also returns false; on success the version is read, bFound is set
		/// and true is returned.
		/// </summary>
		public static bool CheckEntry(ref MandantEntry me)
		{
			DB_Connection db = null;
			if (me.bActive)
			{
				while (true)
				{
					try
					{
						if (me.DbName != "mandanten")
						{
							db = new DB_Connection(
								me.Interface,
								me.DbName,
								me.Hostname_IP,
								me.Port,
								me.Username,
								me.Password);
						}
						break;
					}
					catch (Exception e1)
					{
						DatabaseLibrary.ConnectionErrorDialog fm = new DatabaseLibrary.ConnectionErrorDialog(e1, "",
							me.Hostname_IP, me.Port, me.Username, me.Password, me.DbName);
						if (fm.ShowDialog() == DialogResult.OK)
						{
							me.Username = fm.Login;
							me.Password = fm.Password;
							continue;
						}
						else
						{
							return false;
						}
					}
				}
				if (db != null)
				{
					string Version = db.gettext("SELECT aFenvitoVersion FROM mandant");
					me.ZpVers_Mand = Version;
					me.bFound = true;
					db.Close();
					return true;
				}
			}
			return false;
		}

		public static void Sync(IWin32Window ParentForm, bool bFull)
		{
			// Reads the central client table filtered to direct MySQL interfaces; a null result
			// ends the sync with the list untouched.
			FenvitoDataTable zdt = MandantList.Generate(
				User.Current == null,
				"eInterface LIKE 'MySQL_Direct'",
				false
				);
			if (zdt == null)
			{
				return;
			}

			ArrayList lst = GetList;
			// Clears the seen flag on every entry so the cleanup below can tell which ones the
			// table no longer lists.
			for (int i = lst.Count - 1; i >= 0; i--)
			{
				object oe = lst[i];
				if (oe is MandantEntry)
				{
					(oe as MandantEntry).bCurMandList = false;
				}
				else
				{
					lst.RemoveAt(i);
				}
			}
			string username = "root";
			string password = "";

			while (!zdt.EOF)
			{
				string dbname = zdt.GetString("aDbName");
				string hostname = zdt.GetString("aHostname_IP");
				string iface = zdt.GetString("eInterface");
				uint running_port = (uint)zdt.GetInt32("Port");
				bool active = !zdt.GetBoolean("bSperre");
				string mnd = zdt.GetString("aName");

				int pos = Find(dbname, hostname, running_port, iface);
				MandantEntry x;
				// A new location is added as active, with root and an empty password. An existing
				// entry keeps its stored login and bActive, and an inactive one is skipped after
				// its name and versions are refreshed.
				if (pos < 0)
				{
					username = "root";
					password = "";
					x = new MandantEntry(dbname, hostname, running_port, iface, mnd, "root", password);
					x.ZpVers_Hive = zdt.GetString("aFenvitoVersion");
					x.CltVers_Hive = zdt.GetString("aClientVersion");
					x.bCurMandList = true;
					x.bActive = true;
					Add(x);
				}
				else
				{
					x = (MandantEntry)GetList[pos];
					x.bCurMandList = true;
					x.Mandant = zdt.GetString("aName");
					x.ZpVers_Hive = FormatVersion(zdt.GetString("aFenvitoVersion"));
					x.CltVers_Hive = FormatVersion(zdt.GetString("aClientVersion"));
					password = x.Password;
					username = x.Username;
					active = x.bActive;
					if (!active)
					{
						zdt.Next();
						continue;
					}
				}
				// falls eine Version in der Liste steht..
				string version = x.bFound ? x.ZpVers_Mand : "";

				// Until here, the version from the list is used only if the entry was found
				// earlier. A full check connects, retrying with dialog input; only a login that
				// worked is written back, and a changed login sets bChanged. Cancelling marks the
				// entry not found and empties the version.
				if (bFull)
				{
					DB_Connection conn = null;
					while (true)
					{
						try
						{
							conn = new DB_Connection(iface, dbname, hostname, running_port, username, password);
							bChanged |= x.Username != username || x.Password != password;
							x.Username = username;
							x.Password = password;
							x.bFound = true;
							break;
						}
						catch (Exception e1)
						{
							DatabaseLibrary.ConnectionErrorDialog fm = new DatabaseLibrary.ConnectionErrorDialog(e1, "",
								hostname, running_port, username, password, dbname);
							if (fm.ShowDialog() == DialogResult.OK)
							{
								username = fm.Login;
								password = fm.Password;
								continue;
							}
							else
							{
								x.bFound = false;
								break;
							}
						}
					}
					// sollte hier bereits eine Verbindung bestehen..
					if (conn != null)
					{
						// dann also per Abfrage einholen (möglicherweise nicht mehr aktuell)
						version = conn.gettext("SELECT aFenvitoVersion FROM mandant");
						Trace.WriteLine(hostname + ' ' + running_port + ' ' + dbname + " -> " + version + " / " + zdt.GetString("aFenvitoVersion"));
						conn.Close();
					}
					else
					{
						version = "";
					}
				}
				// evtl. habe ich doch eine aktualisierte Version abgefragt
				x.ZpVers_Hive = zdt.GetString("aFenvitoVersion");
				// Re-adding x finds its own index, so Add only normalises the versions and
				// compares x with itself, adding nothing to bChanged; an empty version ends as
				// "0.0.00".
				x.CltVers_Hive = zdt.GetString("aClientVersion");
				x.ZpVers_Mand = version;
				Add(x);
				// nächster Datensatz
				zdt.Next();
			}

			// jetzt noch die Einträge entfernen, die in der Datenbank nicht
			// mehr vorhanden sind
			DB_Connection db = null;
			try
			{
				// done answers every remaining missing entry with remove and ignore_missing with
				// keep; the dialog's Abort and Ignore results set them.
				var done = false;
				var ignore_missing = false;
				// Runs backwards over the live read-only view, so Remove does not shift entries
				// still to visit; entries appended during this sync carry bCurMandList and are
				// skipped.
				for (int i = lst.Count - 1; i >= 0; i--)
				{
					MandantEntry me = lst[i] as MandantEntry;
					if (me.bActive && !me.bCurMandList && me.DbName != "mandanten")
					{
						DialogResult dr;
						if (done)
						{
							dr = DialogResult.Yes;
						}
						else
						if (ignore_missing)
						{
							dr = DialogResult.No;
						}
						else
						{
							using (global::MandantenListe.MandEntryQueryForm meq = new global::MandantenListe.MandEntryQueryForm())
							{
								meq.label2.Text = string.Format("'{0}' ({1}@{2}:{3})", me.Mandant, me.DbName, me.Hostname_IP, me.Port);
								dr = meq.ShowDialog(ParentForm);
							}
						}
						if (dr == DialogResult.Abort)
						{
							done = true;
							dr = DialogResult.Yes;
						}
						else
						if (dr == DialogResult.Ignore)
						{
							ignore_missing = true;
							dr = DialogResult.No;
						}
						// Yes removes the entry, Cancel ends the cleanup for all remaining
						// entries, and No keeps it.
						if (dr == DialogResult.Yes)
						{
							Remove(me);
							continue;
						}
						else
						if (dr == DialogResult.Cancel)
						{
							break;
						}
						else
						if (dr == DialogResult.Retry)
						{
							// Retry writes the entry back into the local central table over one
							// connection, opened on first use, reused for later entries and closed
							// in finally; a failed insert asks whether to remove the entry
							// instead.
							if (db == null)
							{
								db = new DatabaseLibrary.DB_Connection("mandanten", "127.0.0.1", defPort, "root", "");
							}
							try
							{
								db.EnableExceptions();
								db.InsertValues("mandanten", new Parameter[]{
									new Parameter("aName", me.Mandant),
									new Parameter("aDbName", me.DbName),
									new Parameter("aHostname_IP", me.Hostname_IP),
									new Parameter("Port", me.Port),
									new Parameter("eInterface", me.Interface),
									new Parameter("aFenvitoVersion", me.ZpVers_Hive  ?? ""),
									new Parameter("aClientVersion", me.CltVers_Hive ?? ""),
									new Parameter("aBeschreibung" , me.Description  ?? ""),
								});
							}
							catch (Exception e)
							{
								DialogResult r = MessageBox.Show(ParentForm,
									"Es ist folgender Fehler aufgetreten:\n\n"
									+ e.Message + "\n\nSoll der Eintrag entfernt werden?", "Fehler",
									MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
								if (r == DialogResult.Yes)
								{
									Remove(me);
								}
							}
						}
					}
				}
			}
			finally
			{
				if (db != null)
				{
					db.Close();
				}
			}
		}

		/// <summary>
		/// Rechecks every entry, or only those with bChecked; an entry reported as modified sets
		/// bChanged and enables the save button of the open list form, if one exists.
		/// </summary>
		public static void Sync2(WarteWin WWin, bool onlyChecked)
		{
			for (int i = 0; i < mnd_liste.Count; i++)
			{
				MandantEntry me = (MandantEntry)mnd_liste[i];
				if (!onlyChecked || me.bChecked)
				{
					if (CheckIt(ref me, WWin))
					{
						bChanged = true;
						if (MandantenListeForm.mlf != null)
						{
							MandantenListeForm.mlf.EnableSaveButton(true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Active entries already found keep their stored version without connecting. Others are
		/// connected, and each failure sets modified and writes dialog input straight into the
		/// entry. Returns true only when a connection failed at least once and then succeeded, so
		/// the stored login changed and works; inactive entries end with "0.0.00".
		/// </summary>
		public static bool CheckIt(ref MandantEntry me, WarteWin WWin)
		{
			var dbname = me.DbName;
			var hostname = me.Hostname_IP;
			var port = me.Port;
			var iface = me.Interface;
			var username = me.Username;
			var password = me.Password;

			bool modified = false;
			string version = "";
			if (me.bActive)
			{
				if (me.bFound)
				{
					version = me.ZpVers_Mand;
				}
				else
				{
					DB_Connection conn = null;
					while (true)
					{
						try
						{
							conn = new DB_Connection(iface, dbname, hostname, port, username, password);
							me.bFound = true;
							break;
						}
						catch (Exception e1)
						{
							modified = true;
							DatabaseLibrary.ConnectionErrorDialog fm = new DatabaseLibrary.ConnectionErrorDialog(e1, "",
								hostname, port, username, password, dbname);
							if (fm.ShowDialog() == DialogResult.OK)
							{
								username = fm.Login;
								password = fm.Password;
								me.Username = username;
								me.Password = password;
								continue;
							}
							else
							{
								me.bFound = false;
								break;
							}
						}
					}
					// hier wird ohne Rückmeldung die Verbindung wieder geschlossen
					if (conn != null && conn.Database != "mandanten")
					{
						version = conn.gettext("SELECT aFenvitoVersion FROM mandant");
						Trace.WriteLine(hostname + ' ' + port + ' ' + dbname + " -> " + version);
						conn.Close();
					}
					else
					{
						// The "mandanten" database is only opened to test the login, never
						// queried, and its version stays empty.
						if (conn != null)
							conn.Close();
						version = "";
					}
					// Advances only for entries that needed a connection attempt.
					if (WWin != null)
						WWin.progressBar1.PerformStep();
				}
			}
			me.ZpVers_Mand = FormatVersion(version);
			return modified && me.bFound;
		}

		public static bool Save()
		{
			return Save(Application.StartupPath + "\\DB_Data2.bin");
		}

		/// <summary>
		/// Writes one format byte, then the list serialized after 16 random bytes, AES-encrypted
		/// with the key and IV slices Load uses, then scrambled. The random first block makes
		/// identical lists give different files. NonSerialized fields such as versions and bFound
		/// are not stored; any exception is traced and yields false.
		/// </summary>
		public static bool Save(string Filename)
		{
			try
			{
				byte[] Pad = new byte[16];
				var x_rng = System.Security.Cryptography.RandomNumberGenerator.Create();
				x_rng.GetBytes(Pad);
				MemoryStream ms = new MemoryStream();
				ms.Write(Pad, 0, 16);
				BinaryFormatter b;
				b = new BinaryFormatter();
				b.Serialize(ms, mnd_liste);
				System.Security.Cryptography.RijndaelManaged rd;
				rd = new System.Security.Cryptography.RijndaelManaged();
				byte[] key = new byte[32];
				Array.Copy(KeySource, 4, key, 0, 16); Array.Copy(KeySource, 27, key, 16, 16);
				rd.Key = key;
				byte[] iv = new byte[16];
				Array.Copy(IVSource, 5, iv, 0, 16);
				rd.IV = iv;
				MemoryStream ms1 = new MemoryStream();
				System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(
					ms1, rd.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
				ms.WriteTo(cs);
				cs.FlushFinalBlock();
				byte[] Data = ms1.ToArray();
				cs.Clear();
				cs.Close();
				ms1.Close();

				CallaTia.CryptoClass.Scramble(Data, scrambleKeySource.Substring(scrambleKeySource.Length / 3, scrambleKeySource.Length / 3));

				using (FileStream fs = new FileStream(Filename + 'X', FileMode.Create, FileAccess.Write, FileShare.None))
				{
					fs.WriteByte(ENC_STREAM_VERS);
					fs.Write(Data, 0, Data.Length);
				}

				bChanged = false;
				return true;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message, "MandantenListe::Save");
			}
			return false;
		}

		/// <summary>
		/// Replaces a null Description, as deserialization leaves it, with an empty string, then
		/// builds a tab-aligned block split by carriage returns.
		/// </summary>
		public static string FormatEntry(MandantEntry me)
		{
			if (me.Description == null)
			{
				me.Description = "";
			}
			return string.Format("\r\tMandant\t\t: {0}\r\tServer\t\t: {1}\r\tPort\t\t: {2}\r\tInterface\t\t: {3}\r\tDatenbankname\t: {4}\r\tBeschreibung\t: {5}\r",
				me.Mandant, me.Hostname_IP, me.Port, me.Interface, me.DbName, me.Description);
		}
	}
}
