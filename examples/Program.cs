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
			switch (args.Length > 0 ? args[0] : "")
			{
				case "bzip2":
					return Bzip2(args[1]);
				case "licence":
					return Licence(args.Length > 1 ? args[1] : "127.0.0.1");
				case "call":
					return IncomingCall(args.Length > 1 ? args[1] : null);
				default:
					Console.WriteLine("usage: Examples.exe bzip2 FILE | call [NUMBER] | licence [SERVER]");
					return 1;
			}
		}

		#region bzip2
		static int Bzip2(string filename)
		{
			byte[] data = File.ReadAllBytes(filename);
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
			string code = CallaTia.LicenseStatusHelper.GetStatusCode(CallaTia.Lizenzen.HASP_LicenseStatus);
			Console.WriteLine("Dongle licence WaWi: {0}, status {1} ({2})", wawi == null ? "refused" : "open", CallaTia.Lizenzen.HASP_LicenseStatus, code);
			if (wawi == null)
				new CallaTia.LicenseException(CallaTia.LizenzTyp.WaWi, code);

			var upd = CallaTia.Lizenzen.OpenLicense(CallaTia.LizenzTyp.Update_Management);
			Console.WriteLine("Update_Management: {0}", upd != null && upd.bValid ? "open" : "refused");
			return 0;
		}
		#endregion

		#region incoming call
		static int IncomingCall(string number)
		{
			Fenvito.Interfaces.IncomingCallEventHandler handler = (s, e) => Console.WriteLine("Incoming call from " + e.Number);
			try
			{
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
