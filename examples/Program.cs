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
				case "call":
					return IncomingCall(args.Length > 1 ? args[1] : null);
				default:
					Console.WriteLine("usage: Examples.exe bzip2 FILE | call [NUMBER]");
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
