/*
 * Turns passwords into a reversible seeded byte form and back, and turns passwords into
 * fixed-length hash text in several formats. It also XORs a buffer with a key in place and moves a
 * char array into a read-only SecureString. All members are static. The only state they share is
 * the 64-byte limit, which CryptPass and DecryptPass must agree on, since bytes written by
 * CryptPass are meant to be read back only by DecryptPass.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security;


namespace CallaTia
{
    /// <summary>
    /// Helpers to obfuscate passwords and to build password hashes.
    /// </summary>
    internal sealed class CryptoClass
    {
        /// <summary>
        /// Both CryptPass and DecryptPass build a 65-byte pad from this value, so changing it makes
        /// bytes written earlier unreadable.
        /// </summary>
        const int maxPassLength = 64;

        /// <summary>
        /// Output is always 66 bytes: a clear seed byte, then 65 bytes made of a length byte and
        /// the password bytes, XORed with a System.Random pad seeded by that seed. Bytes past the
        /// password stay pure pad. Null or empty input returns null.
        /// </summary>
        internal static Byte[] CryptPass(string Value)
        {
            if (Value == null || Value == "")
                return null;


            Byte[] PassText = Encoding.Default.GetBytes(Value);
            // Longer input is cut to its first 64 characters before encoding again.
            if (PassText.Length > maxPassLength)
                PassText = Encoding.Default.GetBytes(Value.Substring(0, maxPassLength));

            Byte[] EncArray;

            using (MemoryStream ms = new MemoryStream())
            {
                Random r = new Random();
                // Next's upper bound is exclusive, so the seed is 0..254. It is written unmasked
                // so the decoder can rebuild the same pad.
                Byte Rd0 = (Byte)r.Next(0, 255);
                ms.WriteByte(Rd0);
                r = new Random(Rd0);

                Byte[] Buffer = new Byte[maxPassLength + 1];
                r.NextBytes(Buffer);

                // The length is masked by pad byte 0; for "abc" the stored byte is pad[0]^3.
                Buffer[0] ^= (Byte)(PassText.Length);
                for (int i = 0; i < PassText.Length; i++)
                    Buffer[i + 1] ^= PassText[i];

                ms.Write(Buffer, 0, maxPassLength + 1);

                ms.Close();

                // MemoryStream.ToArray still returns the contents after Close.
                EncArray = ms.ToArray();
            }
            return EncArray;
        }

        /// <summary>
        /// Reverses CryptPass by reseeding Random with the first byte and regenerating the same
        /// 65-byte pad. It unmasks the length, then that many password bytes. Null or empty input
        /// gives "", and so does a decoded length of 0.
        /// </summary>
        internal static String DecryptPass(Byte[] Value)
        {
            if (Value == null || Value.Length == 0)
                return "";

            using (MemoryStream ms = new MemoryStream(Value))
            {
                Byte Rd0 = (Byte)ms.ReadByte();
                Random r = new Random(Rd0);
                Byte[] Buffer = new Byte[maxPassLength + 1];
                r.NextBytes(Buffer);

                // ReadByte returns -1 past the end of the stream, which this cast turns into 0xFF.
                Byte Len = (Byte)(Buffer[0] ^ (Byte)ms.ReadByte());
                Byte[] PassText = new Byte[Len];

                if (Len > 0)
                {
                    for (int i = 0; i < Len; i++)
                        PassText[i] = (Byte)(Buffer[i + 1] ^ (Byte)ms.ReadByte());

                    ms.Close();

                    return Encoding.Default.GetString(PassText);
                }

                ms.Close();

                return "";
            }
        }



        /// <summary>
        /// Hashes the bytes from Unicode2Ansi_Array with MD5 and maps each of the 16 bytes to one
        /// character. The character is both nibbles plus an offset that starts at hash[0]%6 and
        /// cycles 0..5, giving 0..35, which maps to '0'-'9' then 'A'-'Z'. Example: b=0xAB with
        /// offset 2 gives 11+10+2=23, so 23+55=78, 'N'.
        /// </summary>
        internal static String Crypt(String plaintext)
        {
            if (plaintext == null)
                return "";

            StringBuilder sb = new StringBuilder(16);
            using (MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider())
            {
                byte[] cipherData = provider.ComputeHash(PublicCryptoClass.Unicode2Ansi_Array(plaintext));
                byte crc = (byte)(cipherData[0] % 6);

                foreach (var b in cipherData)
                {
                    byte c = (byte)((b & 15) + (b >> 4) + crc);
                    sb.Append((char)(c < 10 ? c + 48 : c + 55));

                    if (crc >= 5)
                        crc = 0;
                    else
                        crc++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps each of the 32 SHA-256 bytes to one character: low nibble + (b&gt;&gt;2)%6 + high
        /// nibble*3, range 0..65. Values below 10 become digits, 10..38 become '?'..'[', and 39..65
        /// become 'a'..'{'. Example: 0xFF gives 15+3+45=63, so 63+58=121, 'y'.
        /// </summary>
        internal static String Crypt2(String plaintext)
        {
            if (plaintext == null)
                return "";

            StringBuilder sb = new StringBuilder(32);
            using (SHA256Managed Sha = new SHA256Managed())
            {
                byte[] cipherData = Sha.ComputeHash(PublicCryptoClass.Unicode2Ansi_Array(plaintext));

                foreach (var b in cipherData)
                {
                    byte c = (byte)((b & 15) + (b >> 2) % 6 + (b >> 4) * 3);
                    sb.Append((char)(c + (c < 10 ? 48 : c < 39 ? 53 : 58)));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hashes the Encoding.Default bytes with SHA-1 twice and returns a quoted literal: '* plus
        /// 40 uppercase hex digits plus ', 43 characters.
        /// </summary>
        internal static String MySQL_make_scramble_password(String plaintext)
        {
            if (plaintext == null)
                return "";

            StringBuilder sb = new StringBuilder(43);
            using (SHA1Managed sha1 = new SHA1Managed())
            {
                byte[] cipherData = sha1.ComputeHash(sha1.ComputeHash(Encoding.Default.GetBytes(plaintext)));
                sha1.Clear();

                sb.Append("'*");
                foreach (var b in cipherData)
                    sb.Append(b.ToString("X2"));
            }
            return sb.Append("'").ToString();
        }

        /// <summary>
        /// Hashes the Encoding.Default bytes once with MD5 and returns 'md5 plus 32 lowercase hex
        /// digits plus ', 37 characters.
        /// </summary>
        internal static String Postgres_make_scramble_password(String plaintext)
        {
            if (plaintext == null)
                return "";

            StringBuilder sb = new StringBuilder(37);
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                byte[] cipherData = md5.ComputeHash(Encoding.Default.GetBytes(plaintext));
                md5.Clear();

                sb.Append("'md5");
                foreach (var b in cipherData)
                    sb.Append(b.ToString("x2"));
            }
            return sb.Append("'").ToString();
        }


        /// <summary>
        /// Scrambles the bytes in place with the key; the same call undoes it.
        /// </summary>
        internal static void Scramble(byte[] data, string key)
        {
            // Each mask is the key byte plus the index, wrapping in a byte, so a short key still
            // varies along the data. Example: key "A" (65) at i=1 gives mask 66. An empty key
            // leaves the data unchanged.
            byte[] k = Encoding.UTF8.GetBytes(key);
            if (k.Length == 0)
                return;
            for (int i = 0; i < data.Length; i++)
                data[i] ^= (byte)(k[i % k.Length] + i);
        }

        /// <summary>
        /// Each char is cleared to a space right after it is copied, so the caller's array ends up
        /// all spaces. MakeReadOnly makes any later change to the SecureString throw.
        /// </summary>
        public static SecureString GetSecureString_RO(ref char[] ca)
        {
            SecureString ss = new SecureString();

            for (int i = 0; i < ca.Length; i++)
            {
                ss.AppendChar(ca[i]);
                ca[i] = ' ';    // FillSpace
            }

            ss.MakeReadOnly();
            return ss;
        }
    }
}
