/*
 * Holds one license seat for a LizenzTyp, backed by a dongle login and a row in the active-license
 * table. Open is the entry point: it builds a new instance, or for Subsidiary types reuses a
 * shared instance from dictShadows and counts references. The constructor checks its call chain,
 * picks a program number from the database, tries up to four programs on the dongle, and Open then
 * records the seat. The other readers of the table treat rows whose dateAlive is more than 600
 * seconds old as free. Alive_Ping keeps rows fresh, and Release or the finalizer deletes them and
 * logs out.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace CallaTia
{
    #region Lizenz

    public sealed class Lizenz
    {
        #region Konstanten / Lizenzendatenbank

        internal static String tblLizenzen = "lizenzen_v4";
        internal static String tblAktLizenzen = "aktive_lizenzen_v4";

        #endregion


        #region Variablen

        /// <summary>
        /// Holds one shared instance per Subsidiary license type for the whole process. The
        /// constructor adds the entry the first time a type succeeds, and Open looks it up.
        /// </summary>
        internal static Dictionary<LizenzTyp, Lizenz> dictShadows = new Dictionary<LizenzTyp, Lizenz>(); 
        /// <summary>
        /// Strong-name public key checked by the LinkDemand on the constructor.
        /// </summary>
        private const string pubKey = "002400000480000094000000060200000024000052534131000400000100010039f085d4def2cc0a1de0f49313d382ab942556f20737943624891965eeaafc4093b27e3ebbf8bc1c68d00531b1335ee7b7428b4c06879a6e78f7ed1876f3af931582eaffcd25832bbf1d54b7077d8acb214e2ffafe88091438e90750c8a9ae8c23adbbbb76c7c7fe70efc1a56c05b0d8119b34de7969bc370f4db5a0b0a137b4";

        /// <summary>
        /// Dongle session; null means no login, and most members then return a fallback value.
        /// </summary>
        readonly IDongle hasp = null;

        readonly LizenzTyp lizTyp;
        readonly bool bShadowLicense;

        readonly uint timeStamp;
        bool loggedOut = false;
        bool haspConnectionValid = false;

        /// <summary>
        /// uint.MaxValue means no program is assigned, and bValid then reports false.
        /// </summary>
        uint progNr;
        int ref_count = 0;

        Benutzerverwaltung.I_User user = null;
        DatabaseLibrary.DB_Connection dbc = null;
        Lizenz liz_hp = null;

        /// <summary>
        /// Selects this station's row for this user, client and type; Open and AddActiveLicence2DB
        /// use it.
        /// </summary>
        String sql_condition1 = "";
        /// <summary>
        /// Selects this type's rows for the client connection; Release deletes by it.
        /// </summary>
        String sql_condition2 = "";
        /// <summary>
        /// Selects every row of the client connection; Alive_Ping and SuspendAll update by it.
        /// </summary>
        String sql_condition3 = "";

        DateTime dtPing = DateTime.MinValue;

        #endregion


        #region Erzeugung / Freigabe

        /// <summary>
        /// Returns null when a new instance is not valid. For a type already in dictShadows, only a
        /// reference count going from 0 to 1, for example after Release, counts as a login that
        /// writes the database row. A further Open just adds a reference. Update_Management never
        /// writes a row.
        /// </summary>
        internal static Lizenz Open(Benutzerverwaltung.I_User User, DatabaseLibrary.DB_Connection DbConn, LizenzTyp lizenzTyp, String StationKey)
        {
            Boolean bLogin;
            Lizenz liz;

            if ((lizenzTyp & LizenzTyp.Subsidiary) != 0)
            {
                if (dictShadows.TryGetValue(lizenzTyp, out liz))
                {
                    bLogin = (liz.Inc_RefCount() == 1);
                }
                else
                {
                    liz = new Lizenz(User, DbConn, lizenzTyp, StationKey);
                    bLogin = liz.bValid;

                    if (!bLogin)
                    {
                        liz = null;
                    }
                }
            }
            else
            {
                liz = new Lizenz(User, DbConn, lizenzTyp, StationKey);
                bLogin = liz.bValid;

                if (!bLogin)
                {
                    liz = null;
                }
            }

            if (bLogin && lizenzTyp != LizenzTyp.Update_Management)
            {
                AddActiveLicence2DB(User, DbConn, liz);
            }

            return liz;
        }

        /// <summary>
        /// Only callers signed with the key in pubKey may link to this constructor directly.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = pubKey)]
        private Lizenz(Benutzerverwaltung.I_User User, DatabaseLibrary.DB_Connection DbConn, LizenzTyp lzt, String StationKey)
        {
            DateTime timeCreation = DateTime.Now;

            this.timeStamp = (uint)timeCreation.Ticks;

            this.progNr = uint.MaxValue;

            this.sql_condition1 = "";
            this.sql_condition2 = "";
            this.sql_condition3 = "";

            this.dtPing = DateTime.MinValue;

            // Update_Management skips the dongle and the database; bValid is true for this type
            // alone.
            if (lzt == LizenzTyp.Update_Management)
            {
                this.dbc = DbConn;
                this.user = User;

                this.lizTyp = lzt;

                return;
            }

            // Frame 2 must be a method named _OpenLicense. When the call instead came through
            // reflection (_InvokeMethodFast on RuntimeMethodHandle), frames 5..20 are scanned. Any
            // exception, such as a missing frame, counts as invalid. When the check fails, hasp
            // stays null and progNr stays MaxValue.
            StackTrace st = new StackTrace();
            Boolean bFirst = false;
            Boolean bValidFrame = false;
            try
            {
                StackFrame sf;
                MethodBase mb;

                sf = st.GetFrame(2);
                mb = sf.GetMethod();

                bValidFrame = true;
                if (mb.Name != "_OpenLicense")
                {
                    Trace.WriteLineIf(bFirst, "Method1->" + mb.Name);
                    bValidFrame = false;

                    if (mb.Name == "_InvokeMethodFast" && mb.ReflectedType.ToString() == "System.RuntimeMethodHandle")
                    {
                        // Multiplies the indices of the expected frames; for example, matches at
                        // frames 5, 6 and 7 give 210, the first accepted case. The scan stops at
                        // OpenLicense or at a missing frame.
                        int is_valid_frame = 1;
                        for (int i = 5; i < 21; i++)
                        {
                            sf = st.GetFrame(i);
                            if (sf == null)
                                break;

                            mb = sf.GetMethod();
                            if (mb.Name == "_OpenLicense_")
                            {
                                is_valid_frame *= i;

                                Trace.WriteLineIf(bFirst, "Method" + i + "->" + mb.Name);
                                continue;
                            }
                            if (mb.Name == "_OpenLicense")
                            {
                                is_valid_frame *= i;

                                Trace.WriteLineIf(bFirst, "Method" + i + "->" + mb.Name);
                                continue;
                            }
                            if (mb.Name == "OpenLicense")
                            {
                                is_valid_frame *= i;

                                Trace.WriteLineIf(bFirst, "Method" + i + "->" + mb.Name);
                                break;
                            }
                        }

                        switch (is_valid_frame)
                        {
                            case 5*6*7:
                            case 6*11*17:
                            case 7*13*20:
                                bValidFrame = true;
                                break;
                        }
                    }
                }

                // Checks the type of the frame that was inspected last.
                if (bValidFrame && mb.ReflectedType.ToString() != "CallaTia.Lizenzen")
                    bValidFrame = false;
            }
            catch
            {
                bValidFrame = false;
            }

            if (!bValidFrame)
                return;

            this.user = User;
            this.dbc = DbConn;

            Boolean bDB_Entry = false;
            Boolean bDB_Valid = false;

            // With no user, Init becomes Null and the database lookups are skipped. Otherwise a
            // missing user, missing connection or closed connection aborts the seat.
            if ((user == null) && (lzt == LizenzTyp.Init))
            {
                lzt = LizenzTyp.Null;
                progNr = (uint)lzt & 0xffff;
            }
            else if ((user == null) || (dbc == null) || (dbc.State != ConnectionState.Open))
            {
                return;
            }
            else
            {
                // An offline client sets the shared status and gives up the seat.
                if (user.MandantOffline)
                {
                    Lizenzen.HASP_LicenseStatus = LizenzStatus.MandantOffline;
                    progNr = uint.MaxValue;
                    return;
                }

                this.lizTyp = lzt;

                // Starts from the low 16 bits of the type as the program guess, which the queries
                // below may replace.
                this.progNr = (uint)lzt & 0xffff;

                sql_condition1 =
                    (" LizenzCode=" + (int)(uint)lzt) +
                    " AND UID=" + DatabaseLibrary.DbTools.ValueToDBValue(StationKey) +
                    " AND aMandant=" + DatabaseLibrary.DbTools.ValueToDBValue(user.Database) +
                    " AND UserID=" + user.ID;

                sql_condition3 =
                    (" aMandant=" + DatabaseLibrary.DbTools.ValueToDBValue(user.Database) +
                    " AND MandConnID=" + user.VerbindungsID);

                sql_condition2 =
                    " LizenzCode=" + (int)(uint)lzt + " AND " + sql_condition3;

                // A row already present for this station reuses its Programm; when there are
                // several, the last row read wins.
                using (DatabaseLibrary.DataReaderEx dre = dbc.getResultReaderEx("SELECT Programm,dateAktiviert FROM " + tblAktLizenzen + " WHERE" + sql_condition1))
                {
                    while (dre.Read())
                    {
                        progNr = (uint)dre.GetInt32("Programm");
                        bDB_Entry = true;
                    }
                }
                
                bDB_Valid = bDB_Entry;

                if (!bDB_Entry)
                {
                    // Without such a row, picks the program with the most free seats:
                    // MAX(Lizenzen) minus rows alive in the last 600 seconds. Example: A has 5
                    // seats with 3 alive, so 2 free; B has 10 with 9 alive, so 1 free; A is
                    // chosen. With none free, the guess above stays.
                    using (DatabaseLibrary.DataReaderEx dre = dbc.getResultReaderEx(
                        "SELECT l.Programm,MAX(l.Lizenzen) - COUNT(a.Programm) as Freie_Lizenzen" +
                        " FROM " + tblLizenzen + " l" +
                        " LEFT JOIN " + tblAktLizenzen + " a ON a.Lizenzcode=l.Lizenzcode AND a.Programm=l.Programm AND a.dateAlive>SUBDATE(NOW(),INTERVAL " + 600/*10 Min*/ + " SECOND)" +
                        " WHERE l.Lizenzcode=" + (int)(uint)lzt +
                        " GROUP BY l.Programm HAVING Freie_Lizenzen>0 ORDER BY Freie_Lizenzen DESC"))
                    {
                        while (dre.Read())
                        {
                            progNr = (uint)dre.GetInt32("Programm");
                            bDB_Valid = true;
                            break;
                        }
                    }
                }
            }

            // Logs in only when Lizenzen.lo lists this program with the requested type first; an
            // unknown program maps to Init. On failure it takes the next program that has seats,
            // fetched once and used up from the front. It stops after four tries or when none are
            // left.
            int nTry = 0;
            IList icProgrammOthers = null;
            do
            {
                LizenzTyp[] aLizTypen;
                object LizTyp = Lizenzen.lo.TryGetValue(this.progNr, out aLizTypen)
                    ? (object)(aLizTypen[0])
                    : (object)LizenzTyp.Init;

                Trace.WriteLine("ProgNr " + this.progNr);

                if ((LizTyp != null) && ((LizenzTyp)LizTyp == lzt))
                {
                    if (hasp == null)
                        hasp = Dongle.__Login(this.progNr);
                }

                if (hasp == null)
                {
                    if ((icProgrammOthers == null) && (dbc != null))
                        icProgrammOthers = dbc.getSingleColumn_Raw(
                            "SELECT Programm FROM " + tblLizenzen +
                            " WHERE Lizenzcode=" + (int)(uint)lzt + " AND Programm<>" + this.progNr + " AND Lizenzen>0");

                    if ((icProgrammOthers != null) && (icProgrammOthers.Count > 0))
                    {
                        this.progNr = Convert.ToUInt32(icProgrammOthers[0]);
                        icProgrammOthers.RemoveAt(0);
                    }
                    else
                        break;
                }

                nTry++;
            }
            while (hasp == null && nTry < 4);

            // The first instance of a Subsidiary type logs out of the dongle at once but keeps
            // hasp, registers itself as shared and becomes the shadow. Ping then succeeds without
            // the dongle.
            if (hasp != null)
            {
                if ((lzt & LizenzTyp.Subsidiary) != 0)
                {
                    if (!dictShadows.ContainsKey(lzt))
                    {
                        Dongle.__Logout(hasp);
                        dictShadows.Add(lzt, this);
                        bShadowLicense = true;
                    }
                }

                ref_count = 1;
            }
            else
            {
                this.progNr = uint.MaxValue;
            }
        }

        /// <summary>
        /// Releases only while not logged out; exceptions are swallowed, since they cannot reach
        /// anyone from the finalizer.
        /// </summary>
        ~Lizenz()
        {
            Trace.WriteLine("dtor Lizenz RefCnt=" + this.ref_count + "  Ausgeloggt=" + this.loggedOut, "HASP SL");

            if (!this.loggedOut)
            {
                try
                {
                    this.Release();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// If no row exists yet, inserts a full row; otherwise refreshes dateAlive, the connection
        /// ID and the activation time. The FOR UPDATE lock only holds inside an open transaction.
        /// </summary>
        static private void AddActiveLicence2DB(Benutzerverwaltung.I_User user, DatabaseLibrary.DB_Connection dbConn, Lizenz lizenz)
        {
            if ((user != null) && (dbConn != null))
            {
                String MandConnID = dbConn.gettext("SELECT MandConnID FROM aktive_lizenzen_v4 WHERE" + lizenz.sql_condition1 + " FOR UPDATE");

                if(MandConnID == null)
                {
                    dbConn.InsertValues("aktive_lizenzen_v4",
                        new DatabaseLibrary.Parameter("LizenzCode", (int)(uint)lizenz.lizTyp),
                        new DatabaseLibrary.Parameter("Programm", (int)lizenz.progNr),
                        new DatabaseLibrary.Parameter("UID", Lizenzen.StationKey),
                        new DatabaseLibrary.Parameter("aUser", user.Username),
                        new DatabaseLibrary.Parameter("UserID", user.ID),
                        new DatabaseLibrary.Parameter("aMandant", user.Database),
                        new DatabaseLibrary.Parameter("dateAktiviert", user.LoginTime),
                        new DatabaseLibrary.Parameter("MandConnID", user.VerbindungsID),
                        new DatabaseLibrary.Parameter("dateAlive", dbConn.Functions.DateAndTime),
                        new DatabaseLibrary.Parameter("aBezeichnung", Lizenzen.GetFriendlyName(lizenz.lizTyp)));
                }
                else
                {
                    dbConn.UpdateValues("aktive_lizenzen_v4",
                        lizenz.sql_condition1,
                        new DatabaseLibrary.Parameter("dateAlive", dbConn.Functions.DateAndTime),
                        new DatabaseLibrary.Parameter("MandConnID", user.VerbindungsID),
                        new DatabaseLibrary.Parameter("dateAktiviert", user.LoginTime));
                }
            }
        }

        internal int RefCount
        {
            get
            {
                return ref_count;
            }
        }
        internal int Inc_RefCount()
        {
            return this.ref_count += 1;
        }

        /// <summary>
        /// Never drops below zero and releases nothing at zero; callers decide when to call
        /// Release.
        /// </summary>
        internal int Dec_RefCount()
        {
            if (this.ref_count > 0)
                this.ref_count--;

            return this.ref_count;
        }

        internal Boolean Release()
        {
            return Release(false);
        }
        /// <summary>
        /// With bNurHASP set and program 0, it logs out and leaves the rows in place. An offline
        /// client returns true without logging out or resetting anything. Otherwise it removes this
        /// type's rows and then logs out. It always finishes by setting the count to 0, and clears
        /// progNr except on the shadow, so Open can reuse it.
        /// </summary>
        internal Boolean Release(Boolean bNurHASP)
        {
            if (hasp != null)
            {
                Trace.WriteLine("Logout " + this.progNr, "HASP SL");

                if (bNurHASP && this.progNr == 0)
                {
                    this.loggedOut = Dongle.__Logout(hasp);
                    return true;
                }

                if (user != null && user.MandantOffline)
                    return true;

                if ((dbc != null) && (dbc.State == ConnectionState.Open))
                {
                    String cond_zombie = "(DATE_ADD(dateAlive,INTERVAL " + 600 /*10 Min*/ + " SECOND)<=NOW())";
                    String cond_mine = "UID=" + DatabaseLibrary.DbTools.ValueToDBValue(Lizenzen.StationKey) + " AND LizenzCode=" + (int)(uint)this.lizTyp;

                    // Groups this station's rows of this type by whether they are stale; the
                    // descending order puts the stale group (1) first, after any NULL group is
                    // dropped.
                    IList ilZombie = dbc.getSingleColumn_Raw(
                        "SELECT " + cond_zombie + " AS Zombie FROM " + tblAktLizenzen +
                        " WHERE " + cond_mine +
                        " GROUP BY Zombie ORDER BY 1 DESC");

                    if (ilZombie != null && ilZombie.Count > 0 && ilZombie[0] == DBNull.Value)
                        ilZombie.RemoveAt(0);

                    // Idle time is set to 0 only when every row of this station is stale, meaning
                    // a single group; stale rows are always deleted.
                    if (ilZombie != null && ilZombie.Count > 0 && Convert.ToBoolean(ilZombie[0]))
                    {
                        if (ilZombie[0] != DBNull.Value && ilZombie.Count == 1)
                            Dongle.__SetIdleTime(hasp, 0);

                        dbc.DeleteMultipleRows(tblAktLizenzen, cond_mine + " AND " + cond_zombie);
                    }

                    dbc.DeleteMultipleRows(tblAktLizenzen, this.sql_condition2);
                }

                this.loggedOut = Dongle.__Logout(hasp);
            }

            ref_count = 0;
            if (!this.bShadowLicense)
                progNr = uint.MaxValue;

            return true;
        }

        /// <summary>
        /// These members forward to the dongle when a session exists and otherwise return fixed
        /// fallbacks: 0, -1, "", UInt16.MaxValue.
        /// </summary>
        public uint ID
        {
            get
            {
                if (hasp != null)
                    return Dongle.__ID(hasp);
                else
                    return 0;
            }
        }

        public int NetType
        {
            get
            {
                if (hasp != null)
                    return Dongle.__NetType(hasp);
                else
                    return -1;
            }
        }

        public String KeyType
        {
            get
            {
                if (hasp != null)
                    return Dongle.__KeyType(hasp);
                else
                    return "";
            }
        }

        public int LicCount(int Liz_Num)
        {
            if (hasp != null)
                return Dongle.__LicCount(hasp, (UInt32)Liz_Num);
            else
                return -1;
        }

        public String KeyServer
        {
            get
            {
                if (hasp != null)
                    return Dongle.__KeyServer(hasp);
                else
                    return "";
            }
        }

        public String Owner
        {
            get
            {
                if (hasp != null)
                    return Dongle.__Owner(hasp);
                else
                    return "";
            }
        }

        public UInt16 MasterCounter
        {
            get
            {
                if (hasp != null)
                    return Dongle.__MasterCounter(hasp);
                else
                    return UInt16.MaxValue;
            }
        }

        public String GetLastError
        {
            get
            {
                if (hasp != null)
                    return Dongle.__GetLastError(hasp);
                else
                    return "";
            }
        }

        public bool CheckExtendedFeature(int FeatureID)
        {
            return (hasp != null) && Dongle.__CheckExtendedFeature(hasp, Lizenzen.FeatureReqCode, FeatureID, null);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so any ID other than -2 or -3, or an empty code,
        /// returns false.
        /// </summary>
        public bool CheckExtendedFeature(int FeatureID, String FeatureCode, String Password)
        {
            if (FeatureID != -2 && FeatureID != -3 || String.IsNullOrEmpty(FeatureCode))
                return false;

            return true;
        }


        /// <summary>
        /// A shadow Subsidiary instance succeeds without asking the dongle. On success it stores
        /// the database time, or the special time when the client is offline.
        /// </summary>
        internal bool Ping()
        {
            if (hasp == null)
                return false;

            bool ping = false;
            if (this.bShadowLicense && (this.lizTyp & LizenzTyp.Subsidiary) != 0)
                ping = true;
            else
                ping = Dongle.__Ping(hasp);

            if (ping)
            {
                if (user != null && user.MandantOffline)
                    dtPing = dbc.GetSpecialDateTime();
                else
                    dtPing = dbc.GetDateTime(true);

                return true;
            }
            else
            {
                return false;
            }
        }

        public DateTime LastPing
        {
            get
            {
                return dtPing;
            }
        }

        /// <summary>
        /// Refreshes dateAlive for all rows of this client connection, whatever their type, keeping
        /// them outside the 600-second stale window.
        /// </summary>
        public void Alive_Ping(Boolean bDelOldKeys)
        {
            if (user != null && user.MandantOffline)
                return;

            if (dbc.State == System.Data.ConnectionState.Open)
                dbc.nonquery("UPDATE " + tblAktLizenzen + " SET dateAlive=NOW() WHERE" + this.sql_condition3);
        }

        /// <summary>
        /// Moves dateAlive forward by 7 days so the rows are not counted as stale while suspended;
        /// ResumeAll sets it back to the current time.
        /// </summary>
        internal void SuspendAll()
        {
            if (user != null && user.MandantOffline)
                return;

            if (dbc.State == System.Data.ConnectionState.Open)
                dbc.nonquery("UPDATE " + tblAktLizenzen + " SET dateAlive=DATE_ADD(NOW(dateAlive),INTERVAL 7 DAY) " + " WHERE" + this.sql_condition3);
        }
        internal void ResumeAll()
        {
            Alive_Ping(false);
        }


        internal LizenzStatus CheckHASP()
        {
            if (hasp != null)
                return Dongle.__CheckHASP(hasp);
            else
                return LizenzStatus.UnknownError;
        }


        internal String Get_C2V()
        {
            if (hasp != null)
                return Dongle.__Get_C2V();
            else
                return "";
        }

        internal bool ProgramLicenseFile(String Filename)
        {
            if (hasp != null)
                return Dongle.__ProgramLicenseFile(Filename);
            else
                return false;
        }

        /// <summary>
        /// The fallback is one day after MinValue when no session exists.
        /// </summary>
        internal DateTime GetEndDate()
        {
            if (hasp != null)
                return Dongle.__GetEndDate(hasp);
            else
                return DateTime.MinValue.AddDays(1);
        }



        public void ResetInit()
        {
        }
        #endregion

        #region Public-Functions / Properties

        public uint Programm
        {
            [DebuggerStepThrough]
            get
            {
                return this.progNr;
            }
        }

        /// <summary>
        /// Update_Management is always valid. Any other type needs a dongle session that reports
        /// valid, haspConnectionValid and an assigned program.
        /// </summary>
        public bool bValid
        {
            [DebuggerStepThrough]
            get
            {
                return lizTyp == LizenzTyp.Update_Management || (hasp != null && hasp.IsValid() && haspConnectionValid && !(this.progNr == uint.MaxValue));
            }
        }

        public LizenzTyp Typ
        {
            [DebuggerStepThrough]
            get
            {
                return this.lizTyp;
            }
        }

        internal Lizenz HauptLizenz
        {
            [DebuggerStepThrough]
            get
            {
                return this.liz_hp;
            }
            set
            {
                this.liz_hp = value;
            }
        }

        public Boolean ShadowLicense
        {
            get
            {
                return this.bShadowLicense;
            }
        }


        #endregion
    }
    #endregion
}
