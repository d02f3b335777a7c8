/*
 * Reads and writes files made of an optional raw header followed by bzip2 data. Compress writes a
 * header and a compressed copy of a stream, and Decompress_Raw reverses this by parsing the header
 * into a char-to-byte dictionary and decompressing the rest. WriteMagicHeader and WriteHeaderSize
 * build such a header in a MemoryStream and must be called in that order, with any extra key/value
 * byte pairs written between them. The PrepareStream overloads rewrite an embedded UpdateLibrary
 * version string in decompressed content so it names the currently loaded assembly. Smaller
 * helpers map file type and version to names and extensions, strip quote characters and order
 * values by ordinal string comparison.
 */
namespace UpdateLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    using DatabaseLibrary;
    using WindowsControlLibrary.Bzip2;

    /// <summary>
    /// Orders any T by ordinal comparison of its string form, with null sorting before every
    /// non-null value and two nulls counting as equal.
    /// </summary>
    [Serializable()]
    public class StringIComparer<T> : IComparer<T>
    {
        //
        // Summary:
        //     Compares two objects and returns a value indicating whether one is less than,
        //     equal to, or greater than the other.
        //
        // Parameters:
        //   x:
        //     The first object to compare.
        //
        //   y:
        //     The second object to compare.
        //
        // Returns:
        //     Value Condition Less than zero x is less than y. Zero x equals y. Greater
        //     than zero x is greater than y.
        public int Compare(T obj1, T obj2)
        {
            // Nulls are handled first so ToString is never called on null; e.g. Compare(null, "a")
            // gives -1.
            if (obj2 == null)
            {
                if (obj1 != null)
                    return 1;
                else
                    return 0;
            }
            else if (obj1 == null)
                return -1;

            // Strings are compared directly, other types through ToString, so the int 10 sorts
            // before 9 because "1" is below "9" ordinally.
            if (typeof(string).Equals(typeof(T)))
                return string.CompareOrdinal((obj1 as string), (obj2 as string));
            else
                return string.CompareOrdinal(obj1.ToString(), obj2.ToString());

            }
        }

    public class Toolz
    {
        #region Methodes

        /// <summary>
        /// Characters that Cleaner treats as wrapping quotes.
        /// </summary>
        private static char[] cc = { '\'', '`' };

        /// <summary>
        /// Strips one character from each end when the first and last characters are both in cc,
        /// e.g. "'name`" becomes "name"; the two ends need not match. Empty and unquoted strings
        /// come back unchanged.
        /// </summary>
        public static string Cleaner(string s)
        {
            if ((s.IndexOfAny(cc) == 0) && (s.LastIndexOfAny(cc) == s.Length - 1))
            {
                return s.Substring(1, s.Length - 2);
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Gibt den Typ der Datenbankdatei anhand der Dateiversion zurück
        /// </summary>
        /// <param name="Type">Typ der Datei</param>
        /// <param name="Version">Version der Datei</param>
        /// <returns>FileTyp</returns>
        public static string FileType(string Type, string Version)
        {
            // Only "FRM" depends on the version: "4.1" gives "FRM2" and "3.0" gives "FRM"; every
            // other type is returned as passed.
            if (Type == "FRM")
            {
                if (Version.StartsWith("4"))
                {
                    return "FRM2";
                }
                else
                {
                    return "FRM";
                }
            }
            else
                return Type;
        }

        /// <summary>
        /// Gibt die korekte Dateierweiterung der Datenbankdatei anhand der Dateiversion zurück
        /// </summary>
        /// <param name="Version">Version der Datei</param>
        /// <returns>Dateierweiterung</returns>
        public static string FileExtension(string Version)
        {
            // Uses the same "4" prefix test as FileType, so a version "4.2" file gets ".bzx".
            if (Version.StartsWith("4"))
                return ".bzx";
            else
                return ".bz2";
        }

        /// <summary>
        /// Gibt zurück ob der angegebene Layoutbezeichner zu einem von Hand nachbearbeiteten Layout gehört. ['cstm_']
        /// </summary>
        /// <param name="value">Layoutname</param>
        /// <returns>true wenn das Layout nachbearbeitet worden ist</returns>
        public static bool IsCustom(string value)
        {
            // Case and surrounding spaces are ignored, so " CSTM_Main" counts as custom.
            if (value.Trim().ToLower().StartsWith("cstm_"))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Writes six bytes: the two magic bytes Decompress_Raw checks for, header version 1, a
        /// size placeholder at offset 3, and one key/value pair that Decompress_Raw reads back as
        /// 'y' mapped to 4.
        /// </summary>
        public static void WriteMagicHeader(ref MemoryStream mstream)
        {
            mstream.WriteByte(197);    // 0xC5
            mstream.WriteByte(222);    // 0xDE
            // Header Payload
            mstream.WriteByte(1);      // Header version
            mstream.WriteByte(0);      // Headersize set rightaft the writever
            // Header content
            mstream.WriteByte(121);    // y indicator
            mstream.WriteByte(4);      // Version of file 4.x
        }

        /// <summary>
        /// Patches offset 3 with the number of bytes after the four fixed bytes, then restores the
        /// position so writing can continue; right after WriteMagicHeader the position is 6, so the
        /// size is 2. Convert.ToByte throws once the pairs exceed 255 bytes.
        /// </summary>
        public static void WriteHeaderSize(ref MemoryStream mstream)
        {
            long NowPosition = mstream.Position;
            // MagicHeader writing inclusive '4'
            mstream.Seek(3, SeekOrigin.Begin);
            mstream.WriteByte(Convert.ToByte(NowPosition - 4));
            mstream.Seek(NowPosition, SeekOrigin.Begin);
        }

        /// <summary>
        /// Der Stream wird verändert und ggf. Bestandteile werden entfernt.
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        public static MemoryStream PrepareStream(MemoryStream ms)
        {
            MemoryStream NewStream = new MemoryStream();

            // Only the bytes from the current position onward are taken, so the caller's position
            // decides where the content starts.
            int Len = (int)(ms.Length - ms.Position);
            byte[] tB = new byte[Len];
            ms.Read(tB, 0, Len);

            // Content of 22 bytes or fewer yields an empty stream.
            if (tB != null && tB.Length > 22)
            {
                int Offset = 0;
                // A GetString call with 14 bytes from index 23 needs at least 37 bytes; shorter
                // inputs are copied unchanged.
                string TestString = tB.Length < 37 ? "" : System.Text.Encoding.Default.GetString(tB, 23, 14);
                // Byte 22 holds the length of a version string starting at index 23; a match means
                // that string begins with the assembly name followed by a comma.
                if (TestString == "UpdateLibrary,")
                {
                    // Updates2 content detected
                    Offset = tB[22] + 22 + 1;   // + len_marker + len_version + version

                    // Offset skips the length byte and the old string: with tB[22] = 60 it is 83,
                    // so indices 23 to 82 are dropped after the first 22 bytes are copied.
                    NewStream.Write(tB, 0, 22);

                    // UpdateLibrary version
                    String CurrentVersion = Assembly.GetAssembly(typeof(DatabaseDef)).GetName().ToString();
                    // The replacement is the full display name of the assembly defining
                    // DatabaseDef, written as a one-byte length and one byte per char;
                    // Convert.ToByte throws if the name is longer than 255 chars or holds a char
                    // above 255.
                    NewStream.WriteByte(Convert.ToByte(CurrentVersion.Length));

                    foreach (char zeichen in CurrentVersion)
                        NewStream.WriteByte(Convert.ToByte(zeichen));
                }

                // Without a match Offset stays 0 and the whole content is copied unchanged.
                NewStream.Write(tB, Offset, tB.Length - Offset);
                // Rewinds so callers can read the result from the start.
                NewStream.Position = 0;
            }

            return NewStream;
        }

        /// <summary>
        /// Applies the same rewrite as the MemoryStream overload to a file's decompressed bytes,
        /// and VersHT receives the header pairs Decompress_Raw parsed; a null result from
        /// Decompress_Raw gives an empty stream.
        /// </summary>
        public static MemoryStream PrepareStream(string filename, out Dictionary<char, byte> VersHT)
        {
            MemoryStream NewStream = new MemoryStream();

            byte[] tB = Decompress_Raw(filename, out VersHT);

            if (tB != null && tB.Length > 22)
            {
                int Offset = 0;
                string TestString = tB.Length < 37 ? "" : System.Text.Encoding.Default.GetString(tB, 23, 14);
                if (TestString == "UpdateLibrary,")
                {
                    // Updates2 content detected
                    Offset = tB[22] + 22 + 1;   // + len_marker + len_version + version 

                    NewStream.Write(tB, 0, 22);

                    // UpdateLibrary version
                    String CurrentVersion = Assembly.GetAssembly(typeof(DatabaseDef)).GetName().ToString();
                    NewStream.WriteByte(Convert.ToByte(CurrentVersion.Length));

                    foreach (char zeichen in CurrentVersion)
                        NewStream.WriteByte(Convert.ToByte(zeichen));
                }

                NewStream.Write(tB, Offset, tB.Length - Offset);
                NewStream.Position = 0;
            }

            return NewStream;
        }

        /// <summary>
        /// Creates or overwrites stream_path with Header as given, followed by mstream's compressed
        /// content. Returns false on a compression error or a write exception, and by then the file
        /// may already hold the header. A failure to open the file is not caught.
        /// </summary>
        public static bool Compress(MemoryStream mstream, byte[] Header, string stream_path)
        {
            // Modify content
            using (FileStream fs = new FileStream(stream_path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                try
                {
                    if (Header != null && Header.Length > 0)
                    {
                        fs.Write(Header, 0, Header.Length);
                    }
                    // ToArray takes the full buffer regardless of mstream's position.
                    byte[] buffer2 = BzipStream.Compress(mstream.ToArray(), 9);
                    if (BzipStream.GetLastError() == 0)
                    {
                        fs.Write(buffer2, 0, buffer2.Length);
                    }
                    else
                    {
                        // A compression error is reported to the user in a message box as well as
                        // through the false result.
                        MessageBox.Show("Der Stream konnte nicht komprimiert werden.", "Fehler bei der Kompression.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message, "Compress");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps the bytes from Decompress_Raw in a new stream; returns null when the file is
        /// missing or decompression reports an error.
        /// </summary>
        public static MemoryStream Decompress(string stream_path, out Dictionary<char, byte> VersHT)
        {
            byte[] buffer2 = Decompress_Raw(stream_path, out VersHT);

            if (buffer2 != null)
            {
                return new MemoryStream(buffer2);
            }
            return null;
        }

        public static byte[] Decompress_Raw(string stream_path, out Dictionary<char, byte> VersHT)
        {
            Trace.WriteLine("Decompress_RAW");
            // VersHT is created before anything else, so it is empty rather than null when the
            // file is missing and null is returned.
            VersHT = new Dictionary<char, byte>();

            try
            {
                if (!File.Exists(stream_path))
                {
                    Trace.WriteLine("Die Datei '" + stream_path + "' konnte nicht gefunden werden.", "Decompress");
                    return null;
                }
                else
                {
                    Trace.WriteLine("Dateiname: " + stream_path, "Decompress0");
                }

                // prepare dll for bzip2 compression
                Trace.WriteLine("Load1");
                // The bzip2 library file is loaded from the application folder before the input is
                // opened, so a missing library raises an exception even for valid input.
                Assembly.LoadFile(Application.StartupPath + "\\libbz2.dll");
                Trace.WriteLine("Load2");

                using (FileStream fs = new FileStream(stream_path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (fs == null)
                        Trace.WriteLine("Stream is null");
                    else
                        Trace.WriteLine("Streamlength: " + fs.Length);

                    // The whole file is read into memory with one Read call.
                    byte[] tB = new byte[fs.Length];
                    Trace.WriteLine("Buffer lesen");
                    int I = fs.Read(tB, 0, tB.Length);
                    Trace.WriteLine("Buffer gelesen: " + I);

                    // Files that lack the two magic bytes are passed whole to Decompress.
                    if (tB[0] == 197 && tB[1] == 222) // 0xC5 0xDE  Header detected
                    {
                        byte headerVer = tB[2];
                        if (headerVer == 1)
                        {
                            // 4 datasets for Default Dataset and 3 Userdatasets -> 2 bytes
                            byte headerSize = tB[3];
                            // Pairs start at offset 4, key char then value byte; with headerSize 2
                            // there is one pair and the payload starts at index 6. A repeated key
                            // makes Dictionary.Add throw.
                            for (Int32 y = 0; y < headerSize; y = y + 2)
                            {
                                // signature detection
                                VersHT.Add((char)tB[y + 4], tB[y + 5]);
                            }
                            // resize Output Buffer to Payload Data
                            Int32 headerLen = headerSize + 4;
                            byte[] tOut = new byte[fs.Length - headerLen];
                            Array.Copy(tB, headerLen, tOut, 0, tOut.Length);
                            tB = tOut;
                        }
                        else
                        {
                            // Only header version 1 is understood; the exception is traced by the
                            // catch below and then rethrown.
                            throw new ArgumentException("Unbekannte Headerversion: " + headerVer);
                        }
                    }

                    Trace.WriteLine("Decompress starten");
                    return Decompress(tB);
                }
            }
            catch (Exception ex)
            {
                // The message, the inner message and the stack trace are traced before the
                // exception is rethrown to the caller.
                Trace.WriteLine(ex.Message, "Decompress1");
                if (ex.InnerException != null)
                    Trace.WriteLine(ex.InnerException.Message, "Decompress2");
                Trace.WriteLine(ex.StackTrace, "Decompress3");
                throw ex;
            }
        }

        /// <summary>
        /// Data that starts with "BZh" and is longer than three bytes is decompressed; anything
        /// else is returned as is, as already uncompressed. Returns null only when BzipStream
        /// reports a nonzero error.
        /// </summary>
        public static byte[] Decompress(byte[] buffer_in)
        {
            Trace.WriteLine("CHECK1");

            int LastError = -1;
            byte[] buffer_uncomp;
            if (buffer_in.Length > 3 && buffer_in[0].Equals((byte)'B')
                && buffer_in[1].Equals((byte)'Z') && buffer_in[2].Equals((byte)'h'))
            {
                buffer_uncomp = BzipStream.Decompress(buffer_in);
                LastError = BzipStream.GetLastError();
            }
            else
            {
                buffer_uncomp = buffer_in;
                LastError = 0;
            }
            if (LastError != 0)
            {
                return null;
            }
            return buffer_uncomp;
        }

        #endregion Methodes
    }
}
