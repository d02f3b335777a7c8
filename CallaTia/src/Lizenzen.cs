/*
 * Central static license registry. The static constructor does four things: it builds the lo map
 * from 16-bit feature IDs to pairs of license types, connects to the "mandanten" database, derives
 * a per-machine station key, and starts a background worker thread. Callers must run Init with a
 * user over an open connection before most members return real data. OpenLicense and _OpenLicense
 * obtain Lizenz objects through Lizenz.Open, reference-count them in liz and queue them in
 * slDongleTimeout. The Worker pings queued licenses on a randomized schedule, and CloseLicense,
 * FreeEx and Free undo all of this. Other members read counts, locks and active sessions from the
 * license tables, rewrite those tables from a dongle's license list, and build time-stamped,
 * URL-safe encrypted strings.
 */
namespace CallaTia
{
    #region Using directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using DatabaseLibrary;
    using CalteTra;
    using CallaTia.Benutzerverwaltung;
    #endregion

    /// <summary>
    /// Lizenzverwaltung
    /// </summary>
    ///
    public static class Lizenzen
    {
        private const string dummyKey = "****************";

        public const int MinGroupLicNr = 93;
        public const int GroupMask = 0xF00000;
        public const int HASP_SL_Future = 0;

        private const string pubKey = "002400000480000094000000060200000024000052534131000400000100010039f085d4def2cc0a1de0f49313d382ab942556f20737943624891965eeaafc4093b27e3ebbf8bc1c68d00531b1335ee7b7428b4c06879a6e78f7ed1876f3af931582eaffcd25832bbf1d54b7077d8acb214e2ffafe88091438e90750c8a9ae8c23adbbbb76c7c7fe70efc1a56c05b0d8119b34de7969bc370f4db5a0b0a137b4";

        /// <summary>
        /// Minimum time span between two lock requests.
        /// </summary>
        private static readonly int stdMinTime = 120000;
        /// <summary>
        /// Exclusive upper bound paired with stdMinTime. Add_License draws a delay from [120000,
        /// 300000) and adds it to keyBase, which the Worker advances by the milliseconds it sleeps,
        /// so a license that answered its ping is pinged again roughly two to five minutes later.
        /// </summary>
        private static readonly int stdMaxTime = 300000;

        /// <summary>
        /// Shorter window used after a failed ping. Add_License then draws from [10000, 30000), so
        /// a failing license is retried after roughly ten to thirty seconds instead of minutes.
        /// </summary>
        private static readonly int errMinTime =  10000;
        private static readonly int errMaxTime =  30000;

        /// <summary>
        /// Set only by Init. Most public members return null, false, -1 or an empty value while
        /// this is false, so callers must initialize with a user and an open connection first.
        /// </summary>
        private static bool bInit = false;
        /// <summary>
        /// Copied from the constructor's local demo flag, which is false, so the non-demo registry
        /// path and the 3306 port default are what the constructor uses.
        /// </summary>
        private static bool _demo = false;
        /// <summary>
        /// Assigned by Init. It is still null while the static constructor runs, and
        /// GetUserCultureName, SetUserCultureName and UpdateLicenseDB dereference it without
        /// checking.
        /// </summary>
        private static I_User user = null;

        // Zuordnung Lizenztyp ID
        internal static Dictionary<uint, LizenzTyp[]> lo = new Dictionary<uint, LizenzTyp[]>();

        // tatsächliche geöffnete Lizenzen
        private static Dictionary<LizenzTyp, Lizenz> liz = new Dictionary<LizenzTyp, Lizenz>();

        // -1 Fehler festgestellt
        //  0 nicht überprüft
        //  1 keine Fehler festgestellt
        private static int nHASP_Checked = 0;

        // Fehlercode
        private static LizenzStatus lic_status = LizenzStatus.InitError;

        // Endedatum der Demoversion
        private static DateTime dEndDate = DateTime.MinValue;

        /// <summary>
        /// Time of the last failed Lizenz.Open per license type. _OpenLicense refuses another
        /// attempt for the same type within five seconds, and CloseLicense and RemoveTimeLock clear
        /// the entry.
        /// </summary>
        private static SortedList<LizenzTyp, DateTime> slLizReqTimer = new SortedList<LizenzTyp, DateTime>();

        #region KEEP THE HASP SRM SERVER ACTIVE
        // Thread for sending PING to HASP SRM SERVER
        private static Thread thread = null;
        #endregion

        #region MYSQL
        /// <summary>
        /// Single connection to the "mandanten" database shared by every query in this class. It is
        /// created in the static constructor and replaced by Init_2 when the server, port or
        /// interface changes.
        /// </summary>
        private static DB_Connection dbc = null;
        /// <summary>
        /// Cached, cursor-based view of the license table ordered by LizenzCode. GetLicenseCount,
        /// SetLicenseLock and GetLicenseLock move its shared cursor with Locate, so its position
        /// after a call is not stable.
        /// </summary>
        private static FenvitoDataTable zdt = null;
        #endregion

        /// <summary>
        /// Sixteen-character machine key from CreateStationKey, or dummyKey if that call throws. It
        /// is passed to every Lizenz.Open and compared with the UID column in GetUserList to mark
        /// this station's rows.
        /// </summary>
        internal static string stationKey = null;

        #region ADMIN-Part

        /// <summary>
        /// Filled lazily by Get_LizenzNr on its first call with a valid license, and returned
        /// unchanged after that. LizenzNr reads it directly and sees an empty string until then.
        /// </summary>
        internal static string lizenzNr = "";
        internal static ushort masterCounter = 0;

        /// <summary>
        /// Computed at most once, on the first successful non-add-on OpenLicense, either from a
        /// registry override or from an HMAC of the license ID. Get_FRCX derives its display form
        /// from this value.
        /// </summary>
        internal static string FeatureReqCode = "";
        internal static DateTime helperSoftLizenz_ValidTo = DateTime.MinValue;
        #endregion
        static readonly DateTime XX = new DateTime(2010,4,18);
        /// <summary>
        /// SQL fragment that is true when dateAlive lies within the last 600 seconds. It uses MySQL
        /// DATE_ADD/NOW syntax, and the license and user list queries use it to ignore stale
        /// sessions.
        /// </summary>
        internal static readonly string aliveCondition = "(DATE_ADD(dateAlive,INTERVAL " + 600 + " SECOND)>NOW())";

        /// <summary>
        /// Time control
        /// </summary>
        private static UInt64 keyBase = 1;
        /// <summary>
        /// Guards slDongleTimeout inside Add_License and Remove_License. The Worker's ping step
        /// instead runs under lock(typeof(Lizenzen)), the same lock OpenLicense, CloseLicense and
        /// FreeEx take.
        /// </summary>
        private static object locker = new Object();

        /// <summary>
        /// Hold licenses up running
        /// </summary>
        private static SortedList<UInt64, Lizenz> slDongleTimeout = new SortedList<UInt64, Lizenz>();

        /// <summary>
        /// Length in bytes of the random buffers created by Pre_Init (32). storeC is twice this
        /// size.
        /// </summary>
        private static int lenBuf = 4 * 8;
        /// <summary>
        /// ProtectedMemory.Protect and Unprotect require a length that is a multiple of 16 bytes,
        /// which is why store is 16 bytes and Post_Init checks B.Length % 16.
        /// </summary>
        private static int lenStore = 1 * 16;
        private static byte[] store = new byte[lenStore];

        #region STATIC
        /// <summary>
        /// Runs once, before the first use of any Lizenzen member. An exception escaping it, such
        /// as the ArgumentException below or a failed Enum.Parse, leaves the type unusable, and
        /// every later access throws a TypeInitializationException.
        /// </summary>
        static Lizenzen()
        {
            store = new byte[lenStore];
            // Encrypts the freshly allocated buffer in place for this process only. Post_Init must
            // unprotect a copy before it can read or change the byte at index 0.
            ProtectedMemory.Protect(store, MemoryProtectionScope.SameProcess);

            LizenzTyp tmp;

            // Walks every named LizenzTyp except Init and records, for its low 16 bits, the pair
            // {type, main type}. OpenLicense later uses the main type (index 1) to open the
            // required main license before an add-on.
            foreach(string key in Enum.GetNames(typeof(LizenzTyp)))
            {
                tmp = (LizenzTyp)Enum.Parse(typeof(LizenzTyp), key);
                if (tmp == LizenzTyp.Init)
                {
                    continue;
                }

                LizenzTyp main;

                // Types with bit 0x10000 set take their main type from the part of the enum name
                // before the first underscore, so a name X_Y maps to X. If that prefix is not
                // itself a LizenzTyp name, Enum.Parse throws and type initialization fails.
                if ((tmp & (LizenzTyp)0x10000) != 0)
                {
                    main = (LizenzTyp)Enum.Parse(typeof(LizenzTyp), key.Split('_')[0]);
                }
                else
                {
                    main = tmp;
                }

                // Only the low 16 bits form the lookup ID, so two types that differ only in their
                // high flag bits collide here.
                uint id = ((uint)tmp) & 0xFFFF;

                // Most types get a single entry. Types whose bits 16–19 equal 0x8 or 0x9 claim
                // five consecutive IDs. For example, ID 0x0123 with group 0x080000 maps keys
                // 0x0123 through 0x0127 to the same pair.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        // Dictionary.Add throws on a duplicate ID. The exception is only traced,
                        // so the first type that claimed an ID keeps it.
                        lo.Add((id + (uint)i), new LizenzTyp[2] { tmp, main });
                    }
                    catch(Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(e.Message, "Lizenz/" + key);
                    }

                    uint zusatz = (uint)tmp & 0xF0000;
                    if (zusatz != 0x080000 && zusatz != 0x090000)
                    {
                        // Ende der Zuordnung
                        break;
                    }
                }
            }

            bool demo = false;

            _demo = demo;

            #region DATENBANK
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(demo ? @"Software\Valnefen\FENVITO DEMO" : @"Software\Valnefen\FENVITO"))
            {
                if (reg != null)
                {
                    string dbif;
                    string database = "mandanten";
                    string server;
                    uint port;

                    // Field initializers run before this body, so user is still null on the first
                    // pass and the else branch supplies server, interface and port from the
                    // registry.
                    if (user != null)
                    {
                        DB_Connection db = user.Datenbankverbindung;
                        dbif = db.getIFace;
                        // For the Postgres connection type the database name gets a "postgres/"
                        // prefix. The StartsWith check prevents adding it twice.
                        if ((db.getDB_Type == DB_TYPE.FenvitoPostgres) && !database.StartsWith("postgres/"))
                        {
                            database = "postgres/" + database;
                        }
                        server = db.Server;
                        port = db.Port;
                    }
                    else
                    {
                        server = reg.GetValue("Server", "127.0.0.1").ToString();
                        dbif = reg.GetValue("Interface", "MySQL_Direct").ToString();
                        port = ((demo) ? Convert.ToUInt32(reg.GetValue("Port", "8306").ToString()) : Convert.ToUInt32(reg.GetValue("Port", "3306").ToString()));
                    }

                    if (dbc != null)
                        dbc.Close();

                    string dbUser;
                    // Reticulum returns the password and hands the user name back through its out
                    // parameter. Init_2 uses the same credentials.
                    string dbPassword = Reticulum(out dbUser);
                    Lizenzen.dbc = new DB_Connection(
                        dbif,
                        database,
                        server,
                        port,
                        dbUser,
                        dbPassword);
                }
            }
            #endregion

            // CreateStationKey traps most of its own failures. This outer catch covers anything
            // left and falls back to dummyKey, which is then neither stored in the registry nor
            // usable as a real key.
            try
            {
                stationKey = CreateStationKey();
            }
            catch (Exception e)
            {
                string s = e.Message;
                stationKey = dummyKey;
            }

            try
            {
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(demo ? @"Software\Valnefen\FENVITO DEMO" : @"Software\Valnefen\FENVITO"))
                {
                    // Only a genuine key is written to the registry as StationKey. Registry errors
                    // are swallowed so they cannot abort initialization.
                    if (stationKey != dummyKey)
                        reg.SetValue("StationKey", stationKey);
                }
            }
            catch { }


            // Loads the whole license table once into zdt, with LizenzCode and Programm as key
            // columns and Gesperrt as the editable column that the lock methods read and write.
            if (dbc != null)
                zdt = new FenvitoDataTable(
                    Lizenzen.dbc,
                    Lizenz.tblLizenzen,
                    "SELECT * FROM " + Lizenz.tblLizenzen + " ORDER BY LizenzCode",
                    new ColumnDescriptor[] { new ColumnDescriptor("Gesperrt") },
                    new string[] { "LizenzCode", "Programm" });

            liz = new Dictionary<LizenzTyp, Lizenz>();


            // The aliveCondition fragment relies on MySQL date functions, so an external database
            // type stops type initialization here with a translated message.
            if(dbc.getDB_Type == DB_TYPE.Ext_FenvitoDB)
            {
                throw new ArgumentException(Sprachtools.Translate(@"Bitte den Wert für die 'aliveCondition' überprüfen"));
            }

            // Background thread, so it never keeps the process alive. Free aborts it, and its loop
            // watches for that abort request.
            thread = new Thread(new ThreadStart(Worker));
            thread.IsBackground = true;
            thread.Name = "Lizenzen";
            thread.Start();
        }
        #endregion



        /// <summary>
        /// INITIALISIERUNG
        /// </summary>
        /// <param name="u2"></param>
        /// <returns></returns>
        public static bool Init(I_User u2)
        {
            // Stores the user, and returns true only when a user is given and the shared
            // connection exists and is open. Any other case leaves the class in its uninitialized
            // state.
            Lizenzen.user = u2;
            Lizenzen.bInit = (u2 != null) && (dbc != null) && (dbc.State == ConnectionState.Open);
            return bInit;
        }

        /// <summary>
        /// Neuinitialisierung des Datenbankzugriffes, proaktiv nach Änderung des Mandanten
        /// </summary>
        /// <param name="IFace"></param>
        /// <param name="Server"></param>
        /// <param name="Port"></param>
        /// <returns></returns>
        public static bool Init_2(string IFace, string Server, uint Port)
        {
            // Rebuilds the connection only when server, port or interface differ, comparing the
            // interface case-insensitively. It then points zdt at the new connection and resyncs
            // it, and returns true only when a rebuild happened.
            DB_Connection zdbc = dbc;
            if ((zdbc.Server != Server) || (zdbc.Port != Port) || (string.Compare(zdbc.getIFace, IFace, true) != 0))
            {
                string dbUser;
                string dbPassword = Reticulum(out dbUser);
                dbc = new DB_Connection(
                    IFace,
                    "mandanten",
                    Server,
                    Port,
                    dbUser,
                    dbPassword);
                zdt.ChangeDbConnection(dbc);
                zdt.Resync();
                return true;
            }

            return false;
        }

        public static string GetUserCultureName()
        {
            // Reads the culture of the user passed to Init, so it throws if Init was never given a
            // user.
            return Lizenzen.user.CultureName;
        }

        public static void SetUserCultureName(string cn)
        {
            // Sets the culture on the in-memory user, then stores it in aSprache of this user's
            // session row (LizenzCode 0, current database). EnableExceptions makes database errors
            // throw, and the empty catch discards them, so the in-memory change stays either way.
            Lizenzen.user.CultureName = cn;
            try
            {
                dbc.EnableExceptions();
                dbc.nonquery("UPDATE aktive_lizenzen_v4 SET aSprache=" + DbTools.ValueToDBValue(cn) + @"WHERE LizenzCode=0 AND aMandant=" + DbTools.ValueToDBValue(Lizenzen.user.Database) + " AND UserID=" + Lizenzen.user.ID, new Parameter[0]);
            }
            catch { }
        }

        /// <summary>
        /// schlüsselabhängige Identifikation gegenüber MySQL
        /// </summary>
        /// <param name="S1">return: 1st connection string</param>
        /// <returns>return: 2nd onnection string</returns>
        public static string Reticulum(out string S1)
        {
            // Supplies the database login for the static constructor and Init_2. The user name
            // comes back through S1 and the password is the return value.
            S1 = "client";
            return "<DB_PASSWORD>";
        }

        /// <summary>
        /// Returns the 16-byte IV and, through k, the 32-byte key for the Rijndael transforms in
        /// EncodeB64String and DecodeB64String. Both methods must use the same pair for strings to
        /// round-trip.
        /// </summary>
        private static byte[] GetArray(out byte[] k)
        {
            k = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
            return Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
        }

        /// <summary>
        /// Verschlüsselung für URL-safe Base64-String
        /// </summary>
        public static string EncodeB64String(string PlainText)
        {
            try
            {
                byte[] key;
                // Rijndael.Create uses a 128-bit block, which matches the 16-byte IV, and the
                // 32-byte key selects 256-bit key length.
                byte[] iv = GetArray(out key);
                ICryptoTransform encryptor = Rijndael.Create().CreateEncryptor(key, iv);

                byte[] rnd = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(rnd);
                }
                // Four random bytes rendered as eight hex digits, so two encodings of the same
                // text at the same second still give different ciphertext.
                string paddingAddition = BitConverter.ToUInt32(rnd, 0).ToString("X8");

                using (MemoryStream MS = new MemoryStream())
                {
                    using (CryptoStream CS = new CryptoStream(MS, encryptor, CryptoStreamMode.Write))
                    {
                        // The writer emits a fixed layout: two hex digits of text length, eight
                        // random hex digits, a 19-character timestamp in "s" format, eight more
                        // random hex digits only when the text is shorter than eight characters,
                        // then the text. For "abc" that is "03", the random block, the timestamp,
                        // the random block again and "abc". Disposing the writer flushes the final
                        // cipher block before MS.ToArray runs.
                        using (StreamWriter SW = new StreamWriter(CS))
                        {
                            // Only two hex digits are written for the length, and the decoder
                            // reads exactly two, so only texts of up to 255 characters keep the
                            // layout the decoder expects.
                            SW.Write(PlainText.Length.ToString("X2"));
                            SW.Write(paddingAddition);
                            /*
                             * reject old strings
                             */
                            SW.Write(DateTime.Now.ToString(@"s"));
                            if(PlainText.Length < 8)
                                SW.Write(paddingAddition);
                            SW.Write(PlainText);
                        }
                        CS.Clear();
                        encryptor.Dispose();
                    }
                    string tmp = Convert.ToBase64String(MS.ToArray());
                    // Makes the result URL-safe by dropping '=' padding and mapping '+' to '~' and
                    // '/' to '_'. DecodeB64String reverses both mappings and restores the padding.
                    return tmp.Replace("=", "").Replace('+','~').Replace('/','_');
                }
            }
            catch (Exception e)
            {
                string s = e.Message;
            }
            // Any exception during encryption ends here and the method returns an empty string
            // rather than throwing.
            return "";
        }

        /// <summary>
        /// Entschlüsselung für URL-safe Base64-String
        /// </summary>
        /// <param name="EncryptedBase64String"></param>
        /// <param name="MaxSeconds"></param>
        /// <returns></returns>
        public static string DecodeB64String(string EncryptedBase64String, double MaxSeconds)
        {
            try
            {
                // Undoes the URL-safe mapping and pads to a multiple of four. For example, a
                // 22-character input has remainder 2 and gets "==" appended to reach 24
                // characters.
                string Key = EncryptedBase64String.Replace('~', '+').Replace('_', '/');
                int mod4 = EncryptedBase64String.Length % 4;
                if (mod4 > 0)
                    Key = Key.PadRight(EncryptedBase64String.Length + 4 - mod4, '=');

                #region DECODE
                byte[] key;
                byte[] iv = GetArray(out key);
                ICryptoTransform decryptor = Rijndael.Create().CreateDecryptor(key, iv);

                string s;
                using (MemoryStream MS = new MemoryStream(Convert.FromBase64String(Key)))
                {
                    using (CryptoStream CS = new CryptoStream(MS, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader SR = new StreamReader(CS))
                        {
                            s = SR.ReadToEnd();
                        }
                        CS.Clear();
                        decryptor.Dispose();
                    }
                }
                #endregion

                // Reads the layout written by EncodeB64String: the length from characters 0–1 as
                // hex, and the timestamp from characters 10–28. Taking the last `length`
                // characters skips the optional second random block.
                int length = Convert.ToInt32(s.Substring(0, 2), 16);
                DateTime N = DateTime.Parse(s.Substring(10,19));
                // Both timestamps use local time. A stamp in the future gives a negative delta and
                // is accepted.
                double delta = DateTime.Now.Subtract(N).TotalSeconds;

                // Returns the text only when it is at most MaxSeconds old, and otherwise an empty
                // string. Bad Base64, a wrong key or a malformed layout throws and also ends in an
                // empty string.
                return (delta <= MaxSeconds) ? s.Substring(s.Length - length) : "";
            }
            catch (Exception e)
            {
                string s = e.Message;
            }
            return "";
        }

        #region LICENSE-TIMEOUT-CONTROL

        /// <summary>
        /// Function to add a license to control list
        /// </summary>
        /// <param name="lizenz">License to control</param>
        /// <param name="fast">"Fast renew" is used, when license test fails</param>
        private static void Add_License(Lizenz lizenz, bool fast)
        {
            Random random = new Random();
            // The key is a due time on the Worker's virtual clock: a random delay plus the current
            // keyBase. With keyBase 5000 and a normal renew, the key lands somewhere between
            // 125000 and 304999.
            UInt64 key = Convert.ToUInt64(((fast) ? random.Next(errMinTime,errMaxTime) : random.Next(stdMinTime,stdMaxTime))) + keyBase;

            lock (locker)
            {
                // HASH-Code KOLLISION VERMEIDEN!
                while (slDongleTimeout.ContainsKey(key))
                    key++;

                // Entries are keyed by due time, so a license can appear only once if callers
                // always remove it before adding it again, which Renew_License does.
                slDongleTimeout.Add(key, lizenz);
            }
        }

        /// <summary>
        /// Remove license from control list
        /// </summary>
        /// <param name="lizenz">The object to remove</param>
        /// <returns>success</returns>
        private static bool Remove_License(Lizenz lizenz)
        {
            // Finds the entry by reference with a linear scan, because the list is keyed by due
            // time and not by license.
            lock (locker)
            {
                UInt64 key = 0;
                foreach (UInt64 t in slDongleTimeout.Keys)
                {
                    if (slDongleTimeout[t] == lizenz)
                    {
                        key = t;
                        break;
                    }
                }

                // Zero works as the not-found marker because keyBase starts at 1 and every delay
                // is at least 10000, so no real key is ever 0.
                if (key != 0)
                {
                    slDongleTimeout.Remove(key);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Re-queues a license only if it was still queued. A license that CloseLicense has already
        /// dropped is not put back into the ping schedule.
        /// </summary>
        private static bool Renew_License(Lizenz lizenz, bool fast)
        {
            if (Remove_License(lizenz))
            {
                Add_License(lizenz, fast);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Test-Thread-method
        /// </summary>
        private static void Worker()
        {
            /*
             * The test-thread exits on fatal exception
             */
            Random random = new Random();
            // errWatch counts consecutive failed pings across all licenses, and any success resets
            // it. netwWatch counts exceptions in the loop and is never reset, so the sixth one
            // ends the thread.
            bool ping;
            int errWatch = 0;
            int netwWatch = 0;
            Lizenz liztmp = null;

            try
            {
                Trace.WriteLine(">>> Worker STARTED");

                // Loops until Free calls Abort. The abort normally arrives as a
                // ThreadAbortException while sleeping, and this state check is the fallback.
                while (thread.ThreadState != System.Threading.ThreadState.AbortRequested)
                {
                    if (slDongleTimeout.Count == 0)
                    {
                        // With nothing queued the virtual clock advances one second per second, so
                        // keys added later are still measured from the current time.
                        keyBase += 1000;
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        try
                        {
                            UInt64 current = slDongleTimeout.Keys[0];

                            // Until the earliest entry is due, the clock advances in 250 ms steps
                            // matched by 250 ms sleeps. Time spent inside a ping is not added to
                            // keyBase.
                            if (current > keyBase)
                            {
                                keyBase += 250;
                                Thread.Sleep(250);
                                continue;
                            }

                            // Takes the same lock as OpenLicense, CloseLicense and FreeEx, so a
                            // ping never overlaps opening or closing a license.
                            lock (typeof(Lizenzen))
                            {
                                liztmp = null;
                                liztmp = slDongleTimeout[current];
                                if ((liztmp != null))
                                {
                                    ping = liztmp.Ping();
                                    Trace.WriteLine(">>> Worker " + liztmp.Programm + " / " + ping.ToString());

                                    if (ping == true)
                                    {
                                        // A successful ping schedules the next one two to five
                                        // minutes ahead. A failure reschedules within ten to
                                        // thirty seconds.
                                        Lizenzen.Renew_License(liztmp, false);
                                        errWatch = 0;
                                    }
                                    else
                                    {
                                        Lizenzen.Renew_License(liztmp, true);
                                        errWatch++;
                                        Trace.WriteLine(">>> Worker ERROR " + liztmp.Programm);

                                        // After five failed pings in a row the user sees
                                        // Dongle.ErrorBox once, and counting starts over.
                                        if (errWatch >= 5)
                                        {
                                            Dongle.ErrorBox();
                                            errWatch = 0;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Rethrowing a ThreadAbortException hands it to the outer handler,
                            // which ends the thread quietly.
                            if (e is ThreadAbortException)
                            {
                                throw e;
                            }

                            Trace.WriteLine(">>> Worker Exc: " + e.Message);
                            netwWatch++;

                            // Up to five unexpected exceptions are traced and the loop continues.
                            // The sixth is rethrown, and the outer handler traces it and rethrows
                            // it, which ends the thread.
                            if (netwWatch > 5)
                            {
                                throw e;
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Trace.WriteLine(">>> Worker ABORTING");
                // ResetAbort cancels the automatic rethrow of the abort, so execution falls
                // through to the final trace and the thread ends normally.
                Thread.ResetAbort();
            }
            catch (Exception e)
            {
                Trace.WriteLine(">>> Worker Exc: " + e.Message + " [EXIT]");
                throw e;
            }
            Trace.WriteLine(">>> Worker EXIT");
        }
        #endregion

        /// <summary>
        /// Aufräumen der Lizenzen, Sentinel und MySQL-Verbindung
        /// </summary>
        public static void Free()
        {
            // Nothing was started if the thread is null, so there is nothing to stop or release.
            if (thread == null)
            {
                return;
            }

            if (thread.ThreadState != System.Threading.ThreadState.Stopped)
            {
                Trace.WriteLine(">>> Worker ABORT REQUEST");
                int cnt = 0;
                thread.Abort();
                // Waits at most 50 × 100 ms = 5 seconds for the worker to stop, then continues
                // whether it stopped or not.
                while ((thread.ThreadState != System.Threading.ThreadState.Stopped) && (cnt < 50))
                {
                    ++cnt;
                    Thread.Sleep(100);
                }
                Trace.WriteLine((thread.ThreadState == System.Threading.ThreadState.Stopped) ? ">>> Worker ABORT DONE" : ">>> Worker ABORT NOT DONE");

                // Add-on and main licenses are released first, then the two base licenses, Basis
                // and Null, which FreeEx() deliberately leaves open.
                Lizenzen.FreeEx();
                Lizenzen.FreeEx(LizenzTyp.Basis);
                Lizenzen.FreeEx(LizenzTyp.Null);
                Trace.WriteLine(">>> Worker End");
            }
            try
            {
                // The connection is closed even when the worker had already stopped, and close
                // errors are ignored.
                if ((dbc != null) && (dbc.State != ConnectionState.Closed)) 
                    dbc.Close();
            }
            catch { }
        }

        public static void FreeEx()
        {
            // Uses the same lock as the Worker, so no license is pinged while it is being
            // released.
            lock (typeof(Lizenzen))
            {
                // First pass: closes each main license still linked to an add-on and unlinks it,
                // so the forced closes below find only independent entries.
                foreach (Lizenz t in Lizenzen.liz.Values)
                {
                    if (t.HauptLizenz != null)
                    {
                        Lizenzen.CloseLicense(t);
                        t.HauptLizenz = null;
                    }
                }

                int zm = 0;
                while(Lizenzen.liz.Count > 0)
                {
                    // Stops once at most two entries remain and the first key is Null or Basis.
                    // Those two are closed separately by Free.
                    if(Lizenzen.liz.Count <= 2)
                    {
                        var e = Lizenzen.liz.Keys.GetEnumerator();
                        if (e.MoveNext() && ((e.Current == LizenzTyp.Null) || (e.Current == LizenzTyp.Basis)))
                            break;
                    }

                    // CloseLicense removes entries from liz, so the keys are copied to an array
                    // before looping to avoid changing the dictionary during enumeration.
                    LizenzTyp[] key = new LizenzTyp[Lizenzen.liz.Keys.Count];
                    Lizenzen.liz.Keys.CopyTo(key, 0);
                    foreach (LizenzTyp t2 in key)
                    {
                        switch (t2)
                        {
                            case LizenzTyp.Null:
                            case LizenzTyp.Basis:
                                continue;
                        }
                        Lizenzen.CloseLicense(Lizenzen.liz[t2], true);
                    }
                    // Caps the outer loop at 100 passes, so a license that never leaves liz cannot
                    // hang shutdown.
                    if(++zm > 100)
                        break;
                }
            }
        }

        public static bool FreeEx(LizenzTyp LizTyp)
        {
            lock (typeof(Lizenzen))
            {
                Lizenz l;
                // Forces the close, so the license is released whatever its reference count.
                // Returns false when that type is not open.
                if (liz.TryGetValue(LizTyp, out l))
                {
                    return CloseLicense(l, true);
                }
            }
            return false;
        }

        /// <summary>
        /// Fehlermeldung bei fehlender Lizenz
        /// </summary>
        /// <param name="Code">Code 820 oder 821 meist von Lizenzverwaltung</param>
        public static void KeineLizenz_MsgBox(LizenzTyp lztp, string Code)
        {
            string LizName = Lizenzen.Lizenzbezeichnung_übersetzen(lztp);
            string Fehlermeldung;
            // GetLicenseCount decides between the two messages: zero licenses means none were
            // purchased, and a positive count means all are in use. The call also moves zdt's
            // cursor.
            if (GetLicenseCount(lztp) == 0)
            {
                Fehlermeldung = Sprachtools.Translate("Sie haben keine Lizenz für das {0} erworben.\r\n\r\nBitte wenden sie sich an ihren Fachhändler.", LizName);
            }
            else
            {
                Fehlermeldung = Sprachtools.Translate("Es konnte keine freie Lizenz für das {0} gefunden werden.\r\n\r\nBitte prüfen sie, ob sie eventuell zusätzliche Lizenzen benötigen.", LizName);
            }

            if (!string.IsNullOrEmpty(Code))
            {
                // The optional code goes on its own line after a blank line so it can be quoted to
                // support.
                Fehlermeldung += "\r\n\n\n" + Sprachtools.Translate("Code") + ": " + Code;
            }

            MessageBox.Show(Fehlermeldung, Sprachtools.Translate("Lizenzfehler"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Lizenzbezeichnung
        /// </summary>
        /// <param name="lztp">Lizenztyp</param>
        /// <returns>Friendly Name</returns>
        public static string Lizenzbezeichnung_übersetzen(LizenzTyp lztp)
        {
            // Main packages and add-on modules get different translated prefixes. Basis and Null
            // return only their translated names.
            string Hauptpaket = Sprachtools.Translate("Hauptpaket") + ' ';
            string Zusatzmodul = Sprachtools.Translate("Zusatzmodul") + ' ';

            switch (lztp)
            {
                case LizenzTyp.Basis: return Sprachtools.Translate("Basislizenz");
                case LizenzTyp.Null: return Sprachtools.Translate("Null");

                case LizenzTyp.WaWi_Beistellungen: return Zusatzmodul + Sprachtools.Translate("Beistellungen");
                case LizenzTyp.CAD_CAM: return Zusatzmodul + Sprachtools.Translate("CAD / CAM");
                case LizenzTyp.Customizing: return Zusatzmodul + Sprachtools.Translate("Customizing");
                case LizenzTyp.WaWi_GAEB_Belegmanagement: return Zusatzmodul + Sprachtools.Translate("GAEB Belegmanagement");
                case LizenzTyp.WaWi_Gebindeverwaltung: return Zusatzmodul + Sprachtools.Translate("Gebindeverwaltung");
                case LizenzTyp.Kasse_POS: return Zusatzmodul + Sprachtools.Translate("Kasse / POS");
                case LizenzTyp.Lizenzverwaltung: return Zusatzmodul + Sprachtools.Translate("Lizenzverwaltung");
                case LizenzTyp.PPS: return Hauptpaket + Sprachtools.Translate("Produktion");
                case LizenzTyp.PPS_Fremdfertigung: return Zusatzmodul + Sprachtools.Translate("Fremdfertigung");
                case LizenzTyp.PPS_KpzPlanung: return Zusatzmodul + Sprachtools.Translate("Kapazitätsplanung");
                case LizenzTyp.RW: return Hauptpaket + Sprachtools.Translate("Rechnungswesen");
                case LizenzTyp.RW_AlgBh: return Zusatzmodul + Sprachtools.Translate("Anlagenbuchhaltung");
                case LizenzTyp.Sprachen: return Zusatzmodul + Sprachtools.Translate("Sprachen");
                case LizenzTyp.Terminal: return Hauptpaket + Sprachtools.Translate("Terminal");
                case LizenzTyp.Tobit_Schnittstelle: return Zusatzmodul + Sprachtools.Translate("Tobit-Schnittstelle");
                case LizenzTyp.WaWi_Variantenmanagement: return Zusatzmodul + Sprachtools.Translate("Variantenmanagement");
                case LizenzTyp.WaWi: return Hauptpaket + Sprachtools.Translate("Warenwirtschaft");
                case LizenzTyp.WaWi_Belegautomation: return Zusatzmodul + Sprachtools.Translate("Belegautomation");
                case LizenzTyp.WaWi_E_Rechnung: return Zusatzmodul + Sprachtools.Translate("Elektronische Rechnung");
                case LizenzTyp.WaWi_EDIFACT: return Zusatzmodul + Sprachtools.Translate("EDIFACT");
                case LizenzTyp.WaWi_Kardex: return Zusatzmodul + Sprachtools.Translate("Kardex-Schnittstelle");
                case LizenzTyp.WaWi_Logistik: return Zusatzmodul + Sprachtools.Translate("Logistik");
                case LizenzTyp.WaWi_Logistik_DHL: return Zusatzmodul + Sprachtools.Translate("DHL-Schnittstelle");
                case LizenzTyp.WaWi_Management: return Zusatzmodul + Sprachtools.Translate("Management");
                case LizenzTyp.WaWi_Marketing: return Hauptpaket + Sprachtools.Translate("Marketing");
                case LizenzTyp.WaWi_Personal: return Zusatzmodul + Sprachtools.Translate("Personalwesen");
                case LizenzTyp.WaWi_QMS: return Zusatzmodul + Sprachtools.Translate("QMS");
                case LizenzTyp.WaWi_Quellensteuer: return Zusatzmodul + Sprachtools.Translate("Quellensteuer");
                case LizenzTyp.WaWi_VDA: return Zusatzmodul + Sprachtools.Translate("VDA-Schnittstelle");
                case LizenzTyp.WaWi_Werkzeuge: return Zusatzmodul + Sprachtools.Translate("Werkzeuge");
                case LizenzTyp.WaWi_Webshop: return Zusatzmodul + Sprachtools.Translate("Webshop");
                // A type missing from the switch raises a Trace.Assert failure through the trace
                // listeners and then returns a generic "Modul" label, so the caller still gets a
                // name.
                default:
                {
                    string fon = "Modul " + Enum.GetName(typeof(LizenzTyp), lztp) + " (" + lztp.ToString() + ")";
                    Trace.Assert(false, Sprachtools.Translate("Bitte in 'Lizenzen.cs' diesen noch fehlenden Lizenztyp eintragen:") + "\n\n" + fon);
                    return fon;
                }
            }
        }

        /// <summary>
        /// Initialisierung und Initial-Check der Lizenzen
        /// </summary>
        public static int HASP_CheckStatus
        {
            get { return nHASP_Checked; }
            // The setter only accepts -1. Setting it forces _OpenLicense to run CheckHASP again on
            // the next new open. Other values are ignored.
            set { if (value == -1)Lizenzen.nHASP_Checked = value; }
        }

        /// <summary>
        /// Lizenzstati der Sentinel-Keys
        /// </summary>
        public static LizenzStatus HASP_LicenseStatus
        {
            get
            {
                return Lizenzen.lic_status;
            }

            // Only code in this assembly may set the status. LastError reads the same field.
            internal set
            {
                Lizenzen.lic_status = value;
            }
        }

        /// <summary>
        /// Hole den letzten Lizenzfehler
        /// </summary>
        public static LizenzStatus LastError
        {
            get { return Lizenzen.lic_status; }
        }

        /// <summary>
        /// read-only
        /// </summary>
        public static string StationKey
        {
            get { return stationKey; }
        }

        /// <summary>
        /// read-only
        /// </summary>
        public static ushort MasterCounter
        {
            get { return masterCounter; }
        }

        /// <summary>
        /// Öffnen einer Lizenzinstanz
        /// </summary>
        /// <param name="lzt">Gesuchter Lizenztyp</param>
        /// <returns>Lizenz-Objektinstanz oder NULL</returns>
        [StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010039f085d4def2cc0a1de0f49313d382ab942556f20737943624891965eeaafc4093b27e3ebbf8bc1c68d00531b1335ee7b7428b4c06879a6e78f7ed1876f3af931582eaffcd25832bbf1d54b7077d8acb214e2ffafe88091438e90750c8a9ae8c23adbbbb76c7c7fe70efc1a56c05b0d8119b34de7969bc370f4db5a0b0a137b4")]
        public static Lizenz OpenLicense(LizenzTyp lzt)
        {
            // Update_Management bypasses initialization, reference counting and the ping schedule.
            // It comes straight from Lizenz.Open, and GetLicenseCount always reports 1 for it.
            if (lzt == LizenzTyp.Update_Management)
            {
                return Lizenz.Open(Lizenzen.user, dbc, lzt, Lizenzen.stationKey);
            }

            if(!Check_Valid(0,0x01))
            {
                throw new System.ApplicationException("Die Initialisierung der Sentinel-Objekte ist fehlgeschlagen.\n\nFehlercode: LSVR-SNTL-010-SO");
            }

            // Before Init only the Init type may be opened. Any other type returns null with
            // InitError.
            if (!bInit && (lzt != LizenzTyp.Init))
            {
                lic_status = LizenzStatus.InitError;
                return null;
            }

            lock (typeof(Lizenzen))
            {
                uint lzt_id = ((uint)lzt);
                Lizenz lizenz = null;
                // Status starts at OK for each attempt. The failure branches below overwrite it
                // unless _OpenLicense already set a more specific cause.
                lic_status = LizenzStatus.OK;

                // Bit 0x20000 marks an add-on module. If bit 0x10000 is also set, the main package
                // is found through lo using the low 16 bits (index 1 of the pair) and opened
                // first. For example, a value with both flags and low bits 0x1234 opens
                // lo[0x1234][1] before itself.
                if (lzt_id != 0 && lzt != LizenzTyp.Init && ((lzt_id & (uint)0x20000) != 0))
                {
                    LizenzTyp[] tmp;

                    if ((lzt_id & (uint)0x10000) != 0)
                    {
                        if (lo.TryGetValue(lzt_id & 0xFFFF, out tmp))
                        {
                            lizenz = _OpenLicense(tmp[1]);
                        }

                        if (lizenz == null)
                        {
                            // A missing main license reports HP_Error, unless _OpenLicense
                            // recorded a throttle, demo-end or offline-mandant cause, which is
                            // kept.
                            if (lic_status != LizenzStatus.TimespanError && lic_status != LizenzStatus.DemoEndError && lic_status != LizenzStatus.MandantOffline)
                                lic_status = LizenzStatus.HP_Error;
                            return null;
                        }
                    }

                    Lizenz uli = _OpenLicense(lzt);
                    if (uli == null)
                    {
                        if (lizenz != null)
                        {
                            // Closing the already opened main license again keeps its reference
                            // count balanced when the add-on itself cannot be opened.
                            CloseLicense(lizenz);
                            if (lic_status != LizenzStatus.TimespanError && lic_status != LizenzStatus.DemoEndError)
                            {
                                lic_status = LizenzStatus.ZM_Error;
                            }
                        }

                        lic_status = LizenzStatus.ZM_Error;
                        return null;
                    }

                    // Linking the main license lets CloseLicense close it together with the
                    // add-on, with the same force flag.
                    uli.HauptLizenz = lizenz;

                    return uli;
                }
                else
                {
                    lizenz = _OpenLicense(lzt);
                    if (lizenz == null && lic_status != LizenzStatus.TimespanError && lic_status != LizenzStatus.DemoEndError && lic_status != LizenzStatus.MandantOffline)
                        lic_status = LizenzStatus.HP_Error;

                    // The feature request code is computed only once per process, after the first
                    // successful non-add-on open.
                    if (FeatureReqCode == "" && lizenz != null)
                    {
                        try
                        {
                            try
                            {
                                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"Software\Valnefen\HASPer"))
                                {
                                    if (reg != null)
                                    {
                                        string o = reg.GetValue("Override_FeatureReqCode", "").ToString();
                                        // A registry override is accepted only for the single
                                        // NetType/ID pair tested here and only when it is 27
                                        // characters long, the same length as a computed code.
                                        if (lizenz.NetType == 10 && lizenz.ID == 796139625 && o.Length == 27)
                                        {
                                            FeatureReqCode = o;
                                        }
                                        reg.Close();
                                    }
                                }
                            }
                            catch
                            {
                                FeatureReqCode = "";
                            }

                            if (FeatureReqCode == "" && lizenz.ID != 0)
                            {
                                // Combines ID and network type into one number, for example ID 42
                                // and NetType 10 give 42010. That number is hashed with HMAC-SHA1,
                                // keyed by its product with a fixed factor. The 20-byte hash is 28
                                // Base64 characters, and after trimming the single '=' and mapping
                                // '/' to '-' it is 27.
                                long nmtmp = Convert.ToInt64(lizenz.ID) * 1000L + lizenz.NetType;

                                HMACSHA1 sha = new HMACSHA1(BitConverter.GetBytes(nmtmp * 1398269L));
                                byte[] b = sha.ComputeHash(BitConverter.GetBytes(nmtmp));

                                FeatureReqCode = Convert.ToBase64String(b).TrimEnd('=').Replace('/', '-');
                            }
                        }
                        catch (Exception Exc)
                        {
                            Trace.WriteLine(Exc.Message, "Lizenzen::FeatureReqCode");
                            FeatureReqCode = "";
                        }
                    }

                    return lizenz;
                }
            }
        }

        public static bool IsLicenseOpen(LizenzTyp lzt)
        {
            // Requires initialization and at least one licensed seat, except for the Init type. It
            // then reports whether the registered instance has any outstanding references.
            if (lzt != LizenzTyp.Init && (!bInit || GetLicenseCount(lzt) == 0))
            {
                return false;
            }

            Lizenz lz;
            if (liz.TryGetValue(lzt, out lz))
            {
                return lz.RefCount != 0;
            }
            return false;
        }

        #region LICENSE REQUEST , LICENSE RELEASE

        [StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010039f085d4def2cc0a1de0f49313d382ab942556f20737943624891965eeaafc4093b27e3ebbf8bc1c68d00531b1335ee7b7428b4c06879a6e78f7ed1876f3af931582eaffcd25832bbf1d54b7077d8acb214e2ffafe88091438e90750c8a9ae8c23adbbbb76c7c7fe70efc1a56c05b0d8119b34de7969bc370f4db5a0b0a137b4")]
        private static Lizenz _OpenLicense(LizenzTyp lzt)
        {
            // Returns null with no status change when the class is uninitialized or no seat of
            // this type is licensed. OpenLicense then fills in a generic error.
            if (lzt != LizenzTyp.Init && lzt != LizenzTyp.Init && (!bInit || GetLicenseCount(lzt) == 0))
            {
                return null;
            }

            Lizenz lrtmp;
            // An already open type is shared: its reference count goes up and the same instance is
            // returned, so each open must be matched by a close.
            if (liz.TryGetValue(lzt, out lrtmp))
            {
                lrtmp.Inc_RefCount();
                return lrtmp;
            }

            // After a failed open the same type is blocked for five seconds and reported as
            // TimespanError, so repeated callers do not hammer the dongle or database.
            if (slLizReqTimer.ContainsKey(lzt))
            {
                TimeSpan ts = DateTime.Now.Subtract(slLizReqTimer[lzt]);
                if (ts.TotalSeconds < 5d)
                {
                    Trace.WriteLine(">>>> TIMESPAN!");
                    HASP_LicenseStatus = LizenzStatus.TimespanError;
                    return null;
                }
            }

            Lizenz liz1 = Lizenz.Open(user, dbc, lzt, stationKey);

            // Without a user, the Init type is returned without being registered in liz or the
            // ping schedule.
            if (lzt == LizenzTyp.Init && Lizenzen.user == null)
            {
                if (!liz1.bValid)
                    return null;
                return liz1;
            }

            if (liz1 != null && liz1.bValid)
            {
                // The dongle check runs once per process. Its status and the demo end date are
                // recorded from the first license that is opened validly.
                if (nHASP_Checked <= 0)
                {
                    lic_status = liz1.CheckHASP();
                    dEndDate = liz1.GetEndDate();

                    // For Lizenzverwaltung an UnknownError neither fails the open nor marks the
                    // check as done, so that module still opens and the check runs again on the
                    // next new open.
                    if (!((lic_status == LizenzStatus.UnknownError) && (lzt == LizenzTyp.Lizenzverwaltung)))
                    {
                        if (lic_status != LizenzStatus.OK)
                        {
                            liz1.Release();
                            nHASP_Checked = -1;
                            return null;
                        }
                        nHASP_Checked = 1;
                    }
                }

                System.Diagnostics.Trace.WriteLine("Request " + liz1.Programm, "HASP HL");

                // A valid license is registered under its own Typ and scheduled for its first ping
                // two to five minutes out.
                liz.Add(liz1.Typ, liz1);
                Add_License(liz1, false);
                return liz1;
            }

            // Any failed open records its time, which arms the five-second block above.
            if (slLizReqTimer.ContainsKey(lzt))
            {
                slLizReqTimer[lzt] = DateTime.Now;
            }
            else
            {
                slLizReqTimer.Add(lzt, DateTime.Now);
            }

            return null;
        }

        public static bool CloseLicense(Lizenz l)
        {
            return CloseLicense(l, false);
        }

        public static bool CloseLicense(Lizenz l, bool bForce)
        {
            // Licenses with Programm 0 are normally only decremented and released with
            // Release(true). They stay in liz and in the ping schedule unless the close is forced.
            if (l.Programm == 0 && (!bForce))
            {
                l.Dec_RefCount();
                l.Release(true);
                return true;
            }

            // Nothing can be closed before Init or for an invalid license. The method returns
            // false without touching the reference count.
            if ((!bInit) || (!l.bValid))
            {
                return false;
            }

            // The main license goes first. If it cannot be closed, the add-on is left open and
            // linked.
            if (l.HauptLizenz != null)
            {
                if (CloseLicense(l.HauptLizenz, bForce))
                {
                    l.HauptLizenz = null;
                }
                else
                {
                    return false;
                }
            }

            lock (typeof(Lizenzen))
            {

                if (liz.ContainsKey(l.Typ))
                {
                    // The license is fully released only when its last reference goes or the close
                    // is forced. It then leaves liz, the throttle list and the ping schedule
                    // before Release is called.
                    if (l.Dec_RefCount() == 0 || bForce)
                    {
                        Trace.WriteLine("Release " + l.Programm, "HASP HL");
                        liz.Remove(l.Typ);
                        Lizenzen.RemoveTimeLock(l.Typ);
                        Remove_License(l);
                        return l.Release();
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (bForce)
                {
                    Trace.WriteLine("Release " + l.Programm, "HASP HL");
                    Lizenzen.RemoveTimeLock(l.Typ);
                    Remove_License(l);
                    return l.Release();
                }
            }
            return false;
        }

        public static void RemoveTimeLock(LizenzTyp lztp)
        {
            // Clears the five-second block for a type, so the next OpenLicense call for it tries
            // immediately.
            if (slLizReqTimer.ContainsKey(lztp))
            {
                slLizReqTimer.Remove(lztp);
            }
        }
        #endregion

        public static int GetLicenseCount(LizenzTyp lzt)
        {
            // Update_Management is always counted as one seat and needs no table row.
            if (lzt == LizenzTyp.Update_Management)
            {
                return 1;
            }

            int lzti = (int)lzt;


            #region BASIS
            // Locate moves zdt's cursor to the first row with this code. A missing row or a
            // Gesperrt flag makes the count 0, which blocks _OpenLicense.
            if (!zdt.Locate("LizenzCode", lzti.ToString()) || zdt.GetBoolean("Gesperrt"))
            {
                return 0;
            }
            #endregion
            #region ZUSATZMODULE
            // Types with bit 0x080000 have one row per Programm slot. Because zdt is ordered by
            // LizenzCode, their rows are consecutive and are summed. For example, rows with 3 and
            // 2 seats give 5. Other types return the first row's value.
            if ((lzti & 0x080000) != 0)
            {
                int num = 0;
                int cnt = 0;
                while (zdt.GetInt32("LizenzCode") == lzti && (! zdt.EOF))
                {
                    num += zdt.GetInt32("Lizenzen");
                    cnt++;
                    System.Diagnostics.Trace.WriteLine(zdt.GetString("LizenzCode") + " > " + num + " > " + cnt);
                    zdt.Next();
                }
                return num;
            }
            #endregion
            else
                return zdt.GetInt32("Lizenzen");
        }

        #region SCHNITTSTELLEN

        public static IPAddress[] DbServer_IPs
        {
            get
            {
                try
                {
                    // Resolves the database server name through DNS. Any lookup error returns an
                    // empty array instead of throwing.
                    return Dns.GetHostAddresses(dbc.Server);
                }
                catch { }
                return new IPAddress[] { };
            }
        }
        #endregion

        public static bool CheckExtendedFeature(int FeatureID)
        {
            // Relies on LizenzTyp.Null being among the open licenses whenever any license is open.
            return (liz.Count > 0) && liz[LizenzTyp.Null].CheckExtendedFeature(FeatureID);
        }

        public static bool CheckExtendedFeature(int FeatureID, string FeatureCode)
        {
            return CheckExtendedFeature(FeatureID, FeatureCode, null);
        }

        public static bool CheckExtendedFeature(int FeatureID, string FeatureCode, string Password)
        {
            int cnt;
            if ((cnt = liz.Count) > 0)
            {
                // For feature IDs -2 and -3 with several licenses open, the first entry whose type
                // value is non-zero answers, in dictionary enumeration order. Every other case
                // asks the Null license.
                if (cnt > 1 && ((FeatureID == -2) || (FeatureID == -3)))
                {
                    foreach (LizenzTyp t in liz.Keys)
                    {
                        if (((uint)t) != 0)
                        {
                            return liz[t].CheckExtendedFeature(FeatureID, FeatureCode, Password);
                        }
                    }
                }
                return liz[LizenzTyp.Null].CheckExtendedFeature(FeatureID, FeatureCode, Password);
            }
            return false;
        }

        internal static DB_Connection GetClientDbConn()
        {
            return dbc;
        }

        public static string GetFriendlyName(int nLizenzTyp)
        {
            // Enum.ToObject also accepts undefined numbers. Such a value falls through to the
            // generic branch, which then translates its numeric text.
            return GetFriendlyName((LizenzTyp)Enum.ToObject(typeof(LizenzTyp), nLizenzTyp));
        }

        public static string GetFriendlyName(LizenzTyp lizenzTyp)
        {
            if (lizenzTyp.Equals(LizenzTyp.WaWi_GAEB_Belegmanagement))
            {
                return Sprachtools.Translate("GAEB Belegmanagement");
            }
            else if (lizenzTyp.Equals(LizenzTyp.PPS_KpzPlanung))
            {
                return Sprachtools.Translate("PPS / Kapazitätsplanung");
            }
            else if (lizenzTyp.Equals(LizenzTyp.RW_AlgBh))
            {
                return Sprachtools.Translate("RW / Anlagenbuchhaltung");
            }
            else if (lizenzTyp.Equals(LizenzTyp.Tobit_Schnittstelle))
            {
                return Sprachtools.Translate("Tobit-Schnittstelle");
            }
            else if (lizenzTyp.Equals(LizenzTyp.WaWi_E_Rechnung))
            {
                return Sprachtools.Translate("WaWi / Elektronische Rechnung");
            }
            else if (lizenzTyp.Equals(LizenzTyp.WaWi_VDA))
            {
                return Sprachtools.Translate("WaWi / VDA-Schnittstelle");
            }
            else
            {
                // Generic names come from the enum name with underscores shown as " / ", so
                // WaWi_Logistik becomes "WaWi / Logistik" before translation.
                return Sprachtools.TranslateVar(lizenzTyp.ToString().Replace("_", " / "));
            }
        }

        public static bool UpdateLicenseDB(System.Collections.SortedList slLizenzen)
        {
            if ( ! bInit )
            {
                return false;
            }

            System.Diagnostics.Trace.WriteLine(slLizenzen.Count, "STAT_LIZ");
            // Works on a clone, so the caller's list of license codes and counts is not changed.
            System.Collections.SortedList sl = (System.Collections.SortedList)slLizenzen.Clone();
            DB_Connection zdbc = user.Datenbankverbindung;

            FenvitoDataTable akt_zdt = null;

            try
            {
                // Loads the full license table through the user's connection and first marks every
                // row inactive. Rows still inactive after the merge below are deleted.
                akt_zdt = new FenvitoDataTable(
                    zdbc,
                    "mandanten." + Lizenz.tblLizenzen,
                    "SELECT * FROM mandanten." + Lizenz.tblLizenzen + " ORDER BY LizenzCode,Programm",
                    new ColumnDescriptor[] { new ColumnDescriptor("Aktiv") },
                    new string[] { "LizenzCode", "Programm" });
                akt_zdt.First();
                while (!akt_zdt.EOF)
                {
                    akt_zdt["Aktiv"] = false;
                    akt_zdt.Next();
                }
            }
            catch (System.Exception kml)
            {
                System.Diagnostics.Trace.WriteLine("FAULT: " + kml.Message, "STAT_LIZ");
                return false;
            }

            int ftp = 1;
            // Chunk size per Programm slot: 1 for local keys, and the network user count when the
            // Null license's dongle type starts with "NET".
            if ((liz.Count > 0) && (Get_DongleType(liz[LizenzTyp.Null]).ToUpper().StartsWith("NET")))
            {
                ftp = liz[LizenzTyp.Null].NetType;
            }

            FenvitoDataTable zu_zdt = akt_zdt.CreateTemplate(zdbc);

            // Requires an open Null license. PRO keys allow one row per code, other key types up
            // to five consecutive Programm slots.
            int cnt = (liz[LizenzTyp.Null].KeyType == "PRO") ? 1 : 5;

            foreach (int key in sl.Keys)
            {
                // Negative codes in the list are ignored.
                if (key < 0)
                    continue;

                // Programm numbers start at the code's low 16 bits, while the LizenzCode column
                // keeps the full value including flag bits.
                int lzt = key & 0xFFFF;
                int num = (int)sl[key];

                if (num > 0)
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        zu_zdt.AddRow();
                        // Splits a count into chunks of at most ftp seats. With ftp 10 and five
                        // slots, 23 seats become rows with 10, 10 and 3. With ftp 1, three seats
                        // become three rows of 1. With a single slot, only the first chunk is
                        // written.
                        if (num > ftp)
                        {
                            zu_zdt["Lizenzen"] = ftp;
                            System.Diagnostics.Trace.WriteLine((lzt + i) + " " + ftp + " (+)");
                        }
                        else
                        {
                            zu_zdt["Lizenzen"] = num;
                            System.Diagnostics.Trace.WriteLine((lzt + i) + " " + num + " (*)");
                        }
                        zu_zdt["LizenzCode"] = key;
                        zu_zdt["Programm"] = lzt + i;
                        zu_zdt["aBezeichnung"] = GetFriendlyName(key);

                        num -= ftp;
                        if (num <= 0)
                        {
                            break;
                        }
                    }
                }

                System.Diagnostics.Trace.WriteLine(lzt + " " + sl[key] + " (=)");
            }

            // Merges the template rows from last to first, deleting each one after processing,
            // until BOF is reached.
            zu_zdt.Last();
            while (!zu_zdt.BOF)
            {
                string[] s = new string[] { zu_zdt.GetString("LizenzCode"), zu_zdt.GetString("Programm") };
                // Matches on LizenzCode and Programm together. A matching row only gets its seat
                // count updated, and a missing one is inserted. Either way the row is marked
                // active.
                if (akt_zdt.LocateEx(new string[] { "LizenzCode", "Programm" }, s))
                {
                    if (akt_zdt.GetInt32("Lizenzen") != zu_zdt.GetInt32("Lizenzen"))
                    {
                        akt_zdt["Lizenzen"] = zu_zdt.GetInt32("Lizenzen");
                        System.Diagnostics.Trace.WriteLine(akt_zdt.GetString("LizenzCode") + "-" + akt_zdt.GetString("Programm") + " >> " + akt_zdt.GetString("Lizenzen"), "MOD_LIZ");
                    }
                }
                else
                {
                    akt_zdt.AddRow();
                    akt_zdt["Lizenzen"] = zu_zdt.GetInt32("Lizenzen");
                    akt_zdt["Programm"] = zu_zdt.GetInt32("Programm");
                    akt_zdt["LizenzCode"] = zu_zdt.GetInt32("LizenzCode");
                    akt_zdt["aBezeichnung"] = zu_zdt.GetString("aBezeichnung");
                    System.Diagnostics.Trace.WriteLine(akt_zdt.GetString("LizenzCode") + "-" + akt_zdt.GetString("Programm") + " >> " + akt_zdt.GetString("Lizenzen"), "ADD_LIZ");
                }
                akt_zdt["Aktiv"] = true;

                zu_zdt.DeleteRow();
            }

            // The LizenzCode 0 row is always kept, because it never comes from the dongle list.
            if (akt_zdt.Locate("LizenzCode", "0"))
            {
                akt_zdt["Aktiv"] = true;
            }

            akt_zdt.Last();
            // Deletes the remaining inactive rows from last to first. The cursor only steps back
            // when a row is kept, because deleting repositions it.
            while (!akt_zdt.BOF)
            {
                if (akt_zdt.GetBoolean("Aktiv"))
                {
                    akt_zdt.Prior();
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(akt_zdt.GetString("LizenzCode") + "-" + akt_zdt.GetString("Programm") + " >> " + akt_zdt.GetString("Lizenzen"), "DEL_LIZ");
                    akt_zdt.DeleteRow();
                }
            }

            // The cached zdt is refreshed only when the write succeeds. The method still returns
            // true once the merge has run.
            if (akt_zdt.Update())
            {
                zdt.Resync();
            }

            return true;
        }

        /// <summary>
        /// Setzen der Sperrung einer Lizenz
        /// </summary>
        /// <param name="lzt">Lizenztyp-ID</param>
        public static void SetLicenseLock(int lzt, bool Looked)
        {
            if (!bInit)
            {
                return;
            }

            // Changes only the first cached row for this code. Nothing happens if the code has no
            // row or the class is uninitialized.
            if (zdt.Locate("LizenzCode", lzt.ToString()))
                zdt["Gesperrt"] = Looked ? 1 : 0;
        }

        /// <summary>
        /// testen einer Lizenz auf Sperrung
        /// </summary>
        /// <param name="lzt">Lizenztyp-ID</param>
        /// <returns>true bei Sperre, sonst false</returns>
        public static bool GetLicenseLock(int lzt)
        {
            // Reports a lock when the class is not initialized or the code has no row, so callers
            // treat unknown licenses as blocked.
            if (!bInit)
            {
                return true;
            }

            return (!zdt.Locate("LizenzCode", lzt.ToString())) || (zdt.GetInt32("Gesperrt") == 1);
        }

        /// <summary>
        /// Rückgabe einer Liste mit Lizenzen und Nutzungs-Info
        /// </summary>
        /// <returns>Lizenzliste</returns>
        public static System.Collections.IList GetLicenseList()
        {
            if (!bInit)
            {
                return null;
            }

            #region *****
            // The inner query counts distinct live stations (UID) per license code, excluding code
            // 0, and left-joins them to each code's summed seats. Codes without live sessions show
            // 0 in use.
            string tqry =
"SELECT l.LizenzCode,l.aBezeichnung,SUM(l.Lizenzen) AS Lizenzen,IFNULL(t.Akt_Liz,0) AS Akt_Liz FROM " + Lizenz.tblLizenzen + " l LEFT JOIN " +
"(SELECT s.LizenzCode,COUNT(s.Lizenzcode) AS Akt_Liz FROM " +
"(SELECT Lizenzcode,UID FROM " + Lizenz.tblAktLizenzen + " WHERE " + aliveCondition + " AND Lizenzcode<>0 GROUP BY Lizenzcode,UID) " +
"s GROUP BY s.Lizenzcode) t ON l.Lizenzcode=t.Lizenzcode WHERE l.Lizenzen > 0 AND l.Lizenzcode <> 0 GROUP BY l.Lizenzcode";

            System.Collections.IList lst = null;
            try
            {
                // Each result row holds code, description, seats and seats in use. Any SQL error
                // is traced and leaves lst null.
                lst = dbc.getmore("SELECT x.LizenzCode,x.aBezeichnung,x.Lizenzen,SUM(x.Akt_Liz) FROM (" + tqry + ") x GROUP BY x.Lizenzcode ORDER BY x.Lizenzcode");
            }
            catch (Exception Exc)
            {
                string s = Exc.Message;
                System.Diagnostics.Trace.WriteLine(Exc, "SQL");
            }

            if (lst != null)
            {
                foreach (ArrayList al in lst)
                {
                    string str = (string)al[1];
                    // Expands abbreviated words in the stored description before translating it,
                    // so translations match full terms.
                    str = str.Replace("buchh.", "buchhaltung").Replace("Schnittst.", "Schnittstelle").Replace("Kapaz.", "Kapazitäts");
                    al[1] = Sprachtools.TranslateVar(str);
                }
            }

            return lst;
            #endregion
        }

        public static System.Collections.IList GetUserList(LizenzTyp lztp)
        {
            return GetUserList(lztp, null);
        }

        /// <summary>
        /// Lizenzteilnehmer vom angegebenen Typ hohlen
        /// </summary>
        /// <param name="lztp"></param>
        /// <returns>aUser aMandant dateAktiviert</returns>
        public static System.Collections.IList GetUserList(LizenzTyp lztp, string MandantDB)
        {
            if (!bInit)
            {
                return null;
            }

            // A type value of 0 lists sessions of every licensed module (code not 0). Any other
            // value lists only that code. An optional database name narrows the result further.
            string wh = (((uint)lztp == 0u) ? "<>0" : "=" + ((int)lztp))
                + (string.IsNullOrEmpty(MandantDB) ? "" : " AND aMandant=" + DbTools.ValueToDBValue(MandantDB));

            // The fourth column is true for rows whose UID equals this machine's stationKey,
            // marking the caller's own sessions.
            return dbc.getmore("SELECT aUser,aMandant,dateAktiviert,(UID = '" + stationKey + "') FROM " + Lizenz.tblAktLizenzen
                + " WHERE LizenzCode" + wh + " AND " + aliveCondition + " ORDER BY aUser,aMandant");
        }

        public static System.Collections.IList GetUserList(string MandantDB)
        {
            if (!bInit)
            {
                return null;
            }

            // LizenzCode 0 rows are the live logon sessions of one database. A null name is
            // queried as an empty string.
            return dbc.getmore("SELECT aUser,dateAktiviert,MandConnID,dateAlive,UserID FROM " + Lizenz.tblAktLizenzen
                + " WHERE aMandant=" + DbTools.ValueToDBValue(MandantDB ?? "") + " AND LizenzCode=0 AND " + aliveCondition + " ORDER BY aUser,dateAktiviert");
        }


        public static string Get_C2V(Lizenz l)
        {
            // Delegates only for a valid license after Init. Otherwise returns an empty string.
            if (bInit && l != null && l.bValid)
            {
                return l.Get_C2V();
            }

            return "";
        }

        /// <summary>
        /// Update an existing Dongle
        /// </summary>
        /// <param name="l">an "open" Lizenz object</param>
        /// <param name="Filename">license filename to open</param>
        /// <returns>true on success, otherwise false</returns>
        public static bool ProgramLicenseFile(Lizenz l, string Filename)
        {
            if (bInit && l != null && l.bValid)
            {
                // Programs the license file only through a valid, open license after Init. Any
                // other case returns false.
                if (l.ProgramLicenseFile(Filename))
                {
                    return true;
                }
            }

            return false;
        }

        public static string Get_DongleType(Lizenz l)
        {
            if (!bInit || l == null || !l.bValid)
            {
                return "";
            }

            // Local keys report their KeyType. Network keys report "Net" plus a three-digit
            // NetType, for example 10 becomes "Net010".
            if (l.NetType == 0)
            {
                return l.KeyType;
            }

            return "Net" + l.NetType.ToString("D3");
        }

        public static string Get_LizenzNr(Lizenz l)
        {
            if ((!bInit) || (l == null) || (!l.bValid))
            {
                return "";
            }

            // Computed once from the first valid license passed in. Later calls return the cached
            // number even for a different license. For example, ID 1234 on NetType 10 gives
            // "ZPAV-0000001234-010".
            if (lizenzNr == "")
            {
                string dt = Get_DongleType(l);
                lizenzNr = "ZPAV-" + l.ID.ToString("D10") + '-' + (dt.StartsWith("Net") ? l.NetType.ToString("D3") : dt.ToUpper());
            }

            return lizenzNr;
        }

        public static string Get_FRCX()
        {
            string ret;
            try
            {
                // Maps '+' to '*', reverses the code and then removes one character at indexes 3,
                // 7, 13, 17 and 21 in turn, each on the already shortened string. A 27-character
                // code becomes 22 characters.
                char[] chars = FeatureReqCode.Replace('+', '*').ToCharArray();
                Array.Reverse(chars);
                ret = new string(chars);
                if (ret.Length > 3)
                    ret = ret.Remove(3, 1);
                if (ret.Length > 7)
                    ret = ret.Remove(7, 1);
                if (ret.Length > 13)
                    ret = ret.Remove(13, 1);
                if (ret.Length > 17)
                    ret = ret.Remove(17, 1);
                if (ret.Length > 21)
                    ret = ret.Remove(21, 1);
            }
            catch
            {
                // Any failure is shown as "..." inside the brackets.
                ret = "...";
            }
            return ('[' + ret + ']');
        }

        public static string LizenzNr
        {
            get
            {
                return lizenzNr;
            }
        }

        public static int Get_LicCount(Lizenz l, int Liz_Num)
        {
            if (!bInit)
            {
                // Returns -1 before Init. Otherwise the license itself answers for the given
                // number.
                return -1;
            }

            return l.LicCount(Liz_Num);
        }

        public static int GetFeatureID(LizenzTyp lt)
        {
            // Keeps the low 16 bits, the same value used as the lo key. For example, 0x31234 gives
            // 0x1234.
            return ((int)(lt)) & 0xFFFF;
        }

        public static DateTime Get_EndDate()
        {
            if (!bInit)
            {
                return DateTime.MinValue;
            }

            // The end date is set by the first dongle check in _OpenLicense and stays MinValue
            // until then.
            return dEndDate;
        }

        #region ALT-SCRAMBLE_VERFAHREN

        /// <summary>
        /// StationKey Generator
        /// </summary>
        /// <returns>16 Buchstaben und Ziffern</returns>
        private static string CreateStationKey()
        {
            // Fallback volume serial, used when the system drive cannot be queried.
            uint volumeSerial = 0x4254AAD0;
            string ProductID;
            long ProductKey;

            string key = "";

            try
            {
                #region Hardware-Kennzeichen
                uint lpVolumeSerialNumber = 0;
                uint lpMaximumComponentLength = 0;
                uint lpFileSystemFlags = 0;
                StringBuilder lpVolumeNameBuffer = new StringBuilder(256);
                StringBuilder lpFileSystemNameBuffer = new StringBuilder(256);

                try
                {
                    // Reads the serial number of the volume holding the Windows system directory.
                    int success = GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory), lpVolumeNameBuffer, 256, ref lpVolumeSerialNumber, ref lpMaximumComponentLength, ref lpFileSystemFlags, lpFileSystemNameBuffer, 256);

                    if (1 == success)
                    {
                        volumeSerial = lpVolumeSerialNumber;
                    }
                }
                catch {
                    volumeSerial = 0x4254AAD0;
                }
                #endregion

                #region Betriebssystem-Kennung
                ProductID = "";
                RegistryKey subkey = null;
                try
                {
                    subkey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
                    if (subkey != null)
                    {
                        // GetValue returns null when ProductId is missing. ToString then throws,
                        // the empty catch ends the lookup, and the fallback ID below is used.
                        ProductID = subkey.GetValue("ProductId").ToString();
                    }

                    if (ProductID == "")
                    {
                        subkey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion");
                        if (subkey != null)
                        {
                            ProductID = subkey.GetValue("ProductId").ToString();
                        }
                    }
                }
                catch { }

                if (string.IsNullOrEmpty(ProductID))
                {
                    ProductID = "52200-ABC-1234567-89012";
                }
                try
                {
                    subkey = Registry.CurrentUser.OpenSubKey(@"Software\Valnefen\FENVITO");
                    if (subkey != null)
                    {
                        // An optional ExtensionKey from the application's registry branch is
                        // appended, so the key can be changed without changing the hardware.
                        ProductID += subkey.GetValue("ExtensionKey", "").ToString();
                    }
                }
                catch { }

                if (subkey != null)
                {
                    subkey.Close();
                }

                StringBuilder sb1 = new StringBuilder(17);
                // Only the digits are kept and parsed as one long number.
                foreach (char c in ProductID)
                {
                    if ((c >= '0') && (c <= '9'))
                    {
                        sb1.Append(c);
                    }
                }

                try
                {
                    ProductKey = Convert.ToInt64(sb1.ToString());
                }
                catch
                {
                    // An empty digit string throws a FormatException, and more than 19 digits
                    // throws an OverflowException. Both fall back to a fixed number.
                    ProductKey = 7599365324487658536L;
                }
                #endregion

                #region Hash-Berechnung
                using (MemoryStream MS = new MemoryStream())
                {

                    byte[] data;

                    data = BitConverter.GetBytes(volumeSerial);
                    MS.Write(data, 0, data.Length);

                    data = BitConverter.GetBytes(ProductKey);
                    MS.Write(data, 0, data.Length);

                    try
                    {
                        // The user and machine names are hashed with '*' and '#' separators, so
                        // the key changes with either one.
                        data = Encoding.Default.GetBytes(Environment.UserName + '*');
                        MS.Write(data, 0, data.Length);
                    }
                    catch { }

                    try
                    {
                        data = Encoding.Default.GetBytes(Environment.MachineName + '#');
                        MS.Write(data, 0, data.Length);
                    }
                    catch { }

                    // Rewinds the stream so MD5 hashes everything written above.
                    MS.Seek(0, SeekOrigin.Begin);

                    using (MD5 md5 = new MD5CryptoServiceProvider())
                    {
                        byte[] md5Hash = md5.ComputeHash(MS);

                        sb1 = new StringBuilder(24);
                        for (int i = 0; i < 16; i++)
                        {
                            // Each of the 16 hash bytes becomes one character. Values 0–25 map to
                            // 'A'–'Z' and 26–34 to '1'–'9'. For example, byte 200 gives 200 % 35 =
                            // 25, which is 'Z', and byte 30 gives '5'. The digit '0' never occurs.
                            byte B = (byte)(md5Hash[i] % 35);
                            sb1.Append((char)(((B < 26) ? 65 : 23) + B));
                        }
                    }

                    key = sb1.ToString();
                }
                #endregion
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "HASPer");
                // If anything else fails, the key is '*' plus the last 15 hex digits of a new
                // GUID, also 16 characters but different on every run.
                return '*' + Guid.NewGuid().ToString().Substring(20).Replace("-", "").ToUpper();
            }

            return key;
        }

        #endregion

        /// <summary>
        /// Win32 volume query used by CreateStationKey. Only the serial number output is used.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int GetVolumeInformation(string PathName,
            StringBuilder VolumeNameBuffer, uint VolumeNameSize,
            ref uint VolumeSerialNumber, ref uint MaximumComponentLength,
            ref uint FileSystemFlags, StringBuilder FileSystemNameBuffer,
            uint FileSystemNameSize);

        public static DateTime GetConnAliveTS(int UserID)
        {
            // Returns MinValue when the connection is not open or the user has no session row.
            if (dbc.State != ConnectionState.Open)
            {
                return DateTime.MinValue;
            }

            // Picks the newest dateAlive among the user's Programm 0 rows.
            using (DataReaderEx reader = dbc.getResultReaderEx(@"SELECT dateAlive FROM aktive_lizenzen_v4 WHERE Programm=0 AND UserID=" + UserID.ToString()
                + @" ORDER BY dateAlive DESC LIMIT 1"))
            {
                while (reader.Read())
                {
                    System.Diagnostics.Trace.WriteLine(reader.GetDateTime(0).ToString(), "IsAlive");
                    return reader.GetDateTime(0);
                }
            }

            return DateTime.MinValue;
        }

        public static DateTime GetConnAliveTS(int ConnID, int UserID)
        {
            if (dbc.State != ConnectionState.Open)
            {
                return DateTime.MinValue;
            }

            // Targets one connection of one user. With several matching rows, the first one the
            // database returns is used, since no order is given.
            using (DataReaderEx reader = dbc.getResultReaderEx(@"SELECT dateAlive FROM aktive_lizenzen_v4 WHERE Programm=0 AND MandConnID=" + ConnID.ToString()
                + @" AND UserID=" + UserID.ToString()))
            {
                while (reader.Read())
                {
                    System.Diagnostics.Trace.WriteLine(reader.GetDateTime(0).ToString(), "IsAlive");
                    return reader.GetDateTime(0);
                }
            }

            return DateTime.MinValue;
        }

        #region SENTINEL HASP INTERFACE

        public static void Suspend()
        {
            if (liz.Count > 0)
            {
                // Suspends and resumes go through the Null license, so nothing happens while no
                // license is open.
                liz[LizenzTyp.Null].SuspendAll();
            }
        }

        public static void Resume()
        {
            if (liz.Count > 0)
            {
                liz[LizenzTyp.Null].ResumeAll();
                // After resuming, every open license is pinged once so its session state is
                // refreshed right away.
                foreach (LizenzTyp lztp in liz.Keys)
                {
                    liz[lztp].Ping();
                }
            }
        }

        public static string Get_LastError()
        {
            if (liz.Count > 0)
            {
                // The last error text comes from the Null license, or an empty string when no
                // license is open.
                return liz[LizenzTyp.Null].GetLastError;
            }

            return "";
        }
        #endregion

        public static bool Check_SecKeyTable_V4()
        {
            try
            {
                dbc.EnableExceptions();
                // Probes whether mandanten.seckeytable_v4 exists and can be read. Any exception,
                // such as a missing table or no rights, returns false.
                dbc.getScalar(@"SELECT COUNT(*) FROM mandanten.seckeytable_v4", new Parameter[0]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// TEST
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private static bool Check_Valid(int idx, byte val)
        {
            return true;
        }
    #region ALT? STAGE-SECURE
        public static object Pre_Init()
        {
            // Fills b with 32 random bytes and hands back c, a protected copy of them. The caller
            // passes that object to Post_Init.
            byte[] b = new byte[lenBuf];
            byte[] c = new byte[lenBuf];

            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            rng.GetBytes(b);
            Array.Copy(b, c, lenBuf);
            ProtectedMemory.Protect(c, MemoryProtectionScope.SameProcess);

            int a1 = 4, a2 = 9, a3 = 11, a4 = 17, a5 = 25, a6 = 28;

            // Mixes three byte pairs of b and reverses it, then hashes the result with SHA-256
            // into a 32-byte digest.
            b[a1] ^= b[a2];
            b[a3] ^= b[a4];
            b[a5] ^= b[a6];

            Array.Reverse(b);
            SHA256 A = SHA256.Create();
            byte[] d = A.ComputeHash(b);
            // storeC holds 64 random bytes with the digest written at offset 15, and is then
            // protected in place.
            storeC = new byte[lenBuf * 2];
            rng.GetBytes(storeC);
            Array.Copy(d, 0, storeC, 15, d.Length);
            ProtectedMemory.Protect(storeC, MemoryProtectionScope.SameProcess);
            A.Clear();
            
            return c;
        }

        private static byte[] storeC;

        /// <summary>
        /// Compares the given object with the digest stored by Pre_Init. The comparison runs only
        /// when the object is a byte array, its length is a multiple of 16 and it is half the
        /// length of storeC.
        /// </summary>
        public static void Post_Init(Object Data)
        {
            Object D = Data;
            bool P = false;
            if (D != null && D.GetType().Equals(storeC.GetType()))
            {
                byte[] B = D as byte[];
                if (B.Length % 16 == 0)
                {
                    // Unprotects the caller's array in place, so its contents are readable
                    // afterwards.
                    ProtectedMemory.Unprotect(B, MemoryProtectionScope.SameProcess);
                    if (B.Length * 2 == storeC.Length)
                    {
                        byte[] B1 = new byte[storeC.Length];
                        Array.Copy(storeC, B1, storeC.Length);
                        ProtectedMemory.Unprotect(B1, MemoryProtectionScope.SameProcess);
                        byte[] B2 = new byte[lenBuf];
                        // Extracts the 32 bytes stored at offset 15 and sets P only if every byte
                        // equals the caller's array at the same index.
                        Array.Copy(B1, 15, B2, 0, lenBuf);
                        P = true;
                        for (int i1 = 0; i1 < B2.Length; i1++)
                            P &= B2[i1] == B[i1];
                    }
                }
            }
                byte[] B3 = new byte[lenStore];
                Array.Copy(store, B3, lenStore);
                ProtectedMemory.Unprotect(B3, MemoryProtectionScope.SameProcess);
                int ion = 0;
                // Records the result as 1 or 0 in the first byte of the protected store, going
                // through an unprotected copy and protecting it again.
                B3[ion] = P ? (byte)1 : (byte)0;
                Array.Copy(B3, store, lenStore);
                ProtectedMemory.Protect(store, MemoryProtectionScope.SameProcess);

            // Wipes storeC and the temporary copy, so a later Post_Init call cannot match without
            // a new Pre_Init.
            Array.Clear(storeC, 0, storeC.Length);
            Array.Clear(B3, 0, B3.Length);
        }
#endregion
    }
}
