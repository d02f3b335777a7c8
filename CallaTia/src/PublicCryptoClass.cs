using System;
using System.Text;

namespace CallaTia
{
	public static class PublicCryptoClass
	{
		/// <summary>
		/// The text as code page 1252 (ANSI) bytes.
		/// </summary>
		public static byte[] Unicode2Ansi_Array(string Text)
		{
			return Encoding.GetEncoding(1252).GetBytes(Text);
		}
	}
}
