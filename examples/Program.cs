/*
 * Command-line samples, one per library. The first argument picks a routine, the remaining ones
 * are passed by position, and each routine returns the exit code: 0 for success, 1 for failure or
 * usage. The database samples connect on port 3306 as root with an empty password, with the server
 * defaulting to 127.0.0.1.
 */
using System;
using System.IO;

namespace Examples
{
	/// <summary>
	/// One short example per library, chosen by the first argument.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			// With no argument the switch sees the empty string and prints the usage. An optional
			// server is always the last argument and is read only when present.
			switch (args.Length > 0 ? args[0] : "")
			{
				case "bzip2":
					return Bzip2(args[1]);
				case "licence":
					return Licence(args.Length > 1 ? args[1] : "127.0.0.1");
				case "package":
					return Package(args[1], args[2], args[3], args[4], args.Length > 5 ? args[5] : "127.0.0.1");
				case "report":
					return Report(args[1], Convert.ToInt32(args[2]), args[3], args.Length > 4 ? args[4] : "127.0.0.1");
				case "call":
					return IncomingCall(args.Length > 1 ? args[1] : null);
				default:
					Console.WriteLine("usage: Examples.exe bzip2 FILE | call [NUMBER] | licence [SERVER]\n" +
						"       | package VERSION REFERENCE_DB TENANT_DB UPDATE_DB [SERVER] | report TENANT_DB REPORT_ID TARGET_DB [SERVER]");
					return 1;
			}
		}

		#region bzip2
		/// <summary>
		/// Compresses the file to FILE.bz2, then reads it back and counts the bytes. Success means
		/// only that the count equals the original length; the content is not compared.
		/// </summary>
		static int Bzip2(string filename)
		{
			byte[] data = File.ReadAllBytes(filename);
			// The writer is disposed before the file is opened again for reading.
			using (var bz = WindowsControlLibrary.Bzip2.BzipStream.OpenWrite(filename + ".bz2"))
			{
				bz.Write(data, 0, data.Length);
			}
			long count = 0;
			byte[] buf = new byte[4096];
			using (var bz = WindowsControlLibrary.Bzip2.BzipStream.OpenRead(filename + ".bz2"))
			{
				int n;
				while ((n = bz.Read(buf, 0, buf.Length)) > 0)
					count += n;
			}
			Console.WriteLine("{0}.bz2: {1} bytes packed, {2} bytes read back", filename, new FileInfo(filename + ".bz2").Length, count);
			return count == data.Length ? 0 : 1;
		}
		#endregion

		#region licence
		/// <summary>
		/// Builds a user for the current environment user and exits with 1 if licence
		/// initialisation fails. Otherwise it lists the licence rows and tries to open two
		/// licences.
		/// </summary>
		static int Licence(string server)
		{
			var dbc = new DatabaseLibrary.DB_Connection("mandanten", server, 3306, "root", "");
			var user = new CallaTia.Benutzerverwaltung.User2(dbc, Environment.UserName, 1, 1, DateTime.Now, null);
			if (!CallaTia.Lizenzen.Init(user))
			{
				Console.WriteLine("Init failed");
				return 1;
			}
			Console.WriteLine("Licences (code, name, count, in use):");
			foreach (System.Collections.ArrayList row in CallaTia.Lizenzen.GetLicenseList())
				Console.WriteLine("  {0}  {1}  {2}  {3}", row[0], row[1], row[2], row[3]);

			var wawi = CallaTia.Lizenzen.OpenLicense(CallaTia.LizenzTyp.WaWi);
			// The status is read after the open attempt and printed alongside its text code.
			string code = CallaTia.LicenseStatusHelper.GetStatusCode(CallaTia.Lizenzen.HASP_LicenseStatus);
			Console.WriteLine("Dongle licence WaWi: {0}, status {1} ({2})", wawi == null ? "refused" : "open", CallaTia.Lizenzen.HASP_LicenseStatus, code);
			if (wawi == null)
				new CallaTia.LicenseException(CallaTia.LizenzTyp.WaWi, code);

			var upd = CallaTia.Lizenzen.OpenLicense(CallaTia.LizenzTyp.Update_Management);
			// Update_Management counts as open only when an object is returned and its bValid is
			// set.
			Console.WriteLine("Update_Management: {0}", upd != null && upd.bValid ? "open" : "refused");
			return 0;
		}
		#endregion

		#region update library
		static DatabaseLibrary.DB_Connection Connect(string database, string server)
		{
			return new DatabaseLibrary.DB_Connection(database, server, 3306, "root", "");
		}

		/// <summary>
		/// Makes the update package of a version in the program folder, from the reference
		/// database of that version, a tenant database of the old version and the update database.
		/// </summary>
		static int Package(string version, string reference, string tenant, string update, string server)
		{
			// The arguments are the reference, tenant and update connections, in that order.
			var dp = new UpdateLibrary.Database_Pair(Connect(reference, server), Connect(tenant, server), Connect(update, server),
				version, false, false, true, false, false);
			dp.Progress += (s, e) => { };
			dp.Scipts_n_Mapping_LoadStream(false, true, version);
			// True here means the tenant already has the target structure, so nothing is written
			// and the exit code is 0.
			if (dp.tabula_rasa(true))
			{
				Console.WriteLine("The tenant database already has the structure of {0}.", version);
				return 0;
			}
			dp.SaveZ(version);
			// Lists every file in stream_path that starts with DBUpdate_ and the version's
			// FileVersion, then the script names UpdatePath_0.sql to
			// UpdatePath_(max_scripts-1).sql, then the duplicate keys in aldup.
			foreach (string f in Directory.GetFiles(UpdateLibrary.Database_Pair.stream_path, "DBUpdate_" + UpdateLibrary.Database_Pair.FileVersion(version) + "_*"))
				Console.WriteLine("package file: " + f);
			for (int i = 0; i < dp.max_scripts; i++)
				Console.WriteLine("update script: {0}_{1}.sql", dp.UpdatePath, i);
			foreach (string d in dp.aldup)
				Console.WriteLine("duplicate key: " + d);
			return 0;
		}

		/// <summary>
		/// Exports a report of one tenant database (the save dialog asks for the file) and imports
		/// a report file into another (the open dialog asks for it).
		/// </summary>
		static int Report(string tenant, int reportId, string target, string server)
		{
			// A result of 1 from the export counts as success. Any other value ends with 1 before
			// the import is tried.
			int ret = new Fenvito.Berichtsgenerator.XMLExport().ExportReport(Connect(tenant, server), reportId);
			Console.WriteLine("export: {0}", ret);
			if (ret != 1)
				return 1;
			var import = new Fenvito.Berichtsgenerator.XMLExport();
			ret = import.ImportReport(Connect(target, server), null);
			Console.WriteLine("import: {0} {1}", ret, import.ErrorMsg);
			return ret == 1 ? 0 : 1;
		}
		#endregion

		#region incoming call
		static int IncomingCall(string number)
		{
			// The handler is called directly, with no event source behind it.
			Fenvito.Interfaces.IncomingCallEventHandler handler = (s, e) => Console.WriteLine("Incoming call from " + e.Number);
			try
			{
				// With no argument, the number passed is null. An ArgumentNullException from
				// building the args or from the handler is reported as refused and exits with 1.
				handler(null, new Fenvito.Interfaces.IncomingCallEventArgs(number));
				return 0;
			}
			catch (ArgumentNullException e)
			{
				Console.WriteLine("Refused: " + e.Message);
				return 1;
			}
		}
		#endregion
	}
}
