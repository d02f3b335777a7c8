// Stand-in for System.Security.Cryptography.ProtectedMemory, which throws
// PlatformNotSupportedException under Mono on Linux. Encrypts in place with a key of this
// process (AES, block by block), and refuses lengths that are not a multiple of 16 as the real one does.
using System;
using System.Security.Cryptography;

namespace CallaTia
{
	internal static class ProtectedMemory
	{
		private static readonly byte[] key = NewKey();

		private static byte[] NewKey()
		{
			byte[] k = new byte[32];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(k);
			return k;
		}

		public static void Protect(byte[] userData, MemoryProtectionScope scope)
		{
			Transform(userData, true);
		}

		public static void Unprotect(byte[] encryptedData, MemoryProtectionScope scope)
		{
			Transform(encryptedData, false);
		}

		private static void Transform(byte[] data, bool encrypt)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (data.Length % 16 != 0)
				throw new CryptographicException("Die Länge muss ein Vielfaches von 16 sein.");
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				aes.Key = key;
				using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
					t.TransformBlock(data, 0, data.Length, data, 0);
			}
		}
	}
}
