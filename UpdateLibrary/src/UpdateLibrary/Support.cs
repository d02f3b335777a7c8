/*
 * Runs numbered update stages that belong to a given program version. The constructor finds
 * private instance methods whose names end in six digits taken from the version and places each in
 * the slot given by the digit before them. Aktiv and GetDescription report which slots are filled,
 * and DoAction invokes the method of a slot with no arguments. Stage methods use the
 * Datenbankverbindung field, so it must be set before DoAction is called.
 */
using System;
using System.Windows.Forms;

using System.Reflection;

using DatabaseLibrary;

namespace UpdateLibrary
{
    public class Support
    {
        private long version;
        private MethodInfo[] miArray;

        public DB_Connection Datenbankverbindung;

        public Support(long Version)
        {
            version = Version;
            miArray = new MethodInfo[7];

            // alle Methoden der Klasse herausholen
            Type type = typeof(Support);
            MethodInfo[] mi = type.GetMethods(BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Instance);

            // Example: Version 2000000 divided by 100 is 20000, formatted as "020000".
            string verStr = (version / 100).ToString("D6");

            int nr;
            string name;
            foreach (MethodInfo m in mi)
            {
                name = m.Name;
                if (name.EndsWith(verStr))
                {
                    // For "Stufe_4_020000" the character eight from the end is '4', giving slot 4;
                    // Convert.ToInt32 yields the character code, from which '0' is subtracted.
                    nr = Convert.ToInt32(name[name.Length - 8]) - '0';
                    if (nr >= 0 && nr <= 7)
                        miArray[nr] = m;
                }
                // StrechFix
                if( name.EndsWith("_4_020000") && !verStr.StartsWith("0201"))			// für Postbuch deaktiviert
					miArray[4] = m;
            }



        }

        /// <summary>
        /// Standard-Einträge der Tabelle Bereiche anlegen (wenn diese noch leer ist)
        /// </summary>
        /// <returns></returns>
        private bool Stufe_4_020000()
        {
            // When the largest BereicheID is 0, sets row 0 to lft 1, rgt 4 and adds row 1 with lft
            // 2, rgt 3, so row 1 lies inside row 0 as a nested set.
            DB_Connection DB = Datenbankverbindung;

            try
            {
                DB.EnableExceptions();
                string tmax = DB.gettext("SELECT MAX(BereicheID) FROM bereiche");
                if (tmax == "0")
                {
                    DB.BeginTransaction();
                    DB.EnableExceptions();
                    DB.nonquery("UPDATE bereiche SET lft=1, rgt=4 WHERE BereicheID=0");
                    DB.EnableExceptions();
                    DB.nonquery("INSERT INTO Bereiche(BereicheID, aBez, typID, lft, rgt, root) VALUES (1, 'Unternehmen', 1, 2, 3, 0)");
                    DB.Commit();
                }
            }
            catch (Exception ex)
            {
                // A failure is written to the trace and the transaction is rolled back, yet the
                // method still returns true, so DoAction counts the stage as done.
                System.Diagnostics.Trace.WriteLine(ex.Message, "Stufe_4_020000");
                DB.Rollback();
            }
            return true;
        }



        /// <summary>
        /// Returns a text only for stages that have a method in their slot, otherwise null.
        /// </summary>
        public string GetDescription(int Stufe)
        {
            switch (Stufe)
            {
                case 0: if (miArray[0] != null) return "DLL_0"; break;
                case 1: if (miArray[1] != null) return "DLL_1"; break;
                case 2: if (miArray[2] != null) return "DLL_2"; break;
                case 3: if (miArray[3] != null) return "DLL_3"; break;
                case 4: if (miArray[4] != null) return "DLL_4 Update 'Bereiche' für Postbuch"; break;
                case 5: if (miArray[5] != null) return "DLL_5"; break;
                case 6: if (miArray[6] != null) return "DLL_6"; break;
            }

            return null;
        }

        public bool Aktiv(int Stufe)
        {
            return miArray[Stufe] != null;
        }

        /// <summary>
        /// A stage with no method counts as success. If a stage throws, a message box asks the
        /// user; choosing OK lets the update continue as if the stage succeeded.
        /// </summary>
        public bool DoAction(int Stufe)
        {
            bool ok;

            if (Stufe >= 0 && Stufe <= 7 && miArray[Stufe] != null)
            {
                try
                {
                    ok = (bool)miArray[Stufe].Invoke(this, null);
                }
                catch (Exception ex)
                {
                    ok = (MessageBox.Show(ex.Message, "Exception Stage " + Stufe, MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK);
                }
            }
            else
                return true;            // nicht existierende Methode ist ok

            return ok;
        }

        /// <summary>
        /// Each of these stage methods shows its stage number in a message box and returns true.
        /// </summary>
        private bool Stufe_0(bool bCheck)
        {
            MessageBox.Show("Stufe 0");
            return true;
        }

        private bool Stufe_1(bool bCheck)
        {
            MessageBox.Show("Stufe 1");
            return true;
        }

        private bool Stufe_2(bool bCheck)
        {
            MessageBox.Show("Stufe 2");
            return true;
        }

        private bool Stufe_3(bool bCheck)
        {
            MessageBox.Show("Stufe 3");
            return true;
        }

        private bool Stufe_4(bool bCheck)
        {
            MessageBox.Show("Stufe 4");
            return true;
        }

		private bool Stufe_5(bool bCheck)
        {
            MessageBox.Show("Stufe 5");
            return true;
        }

        private bool Stufe_6(bool bCheck)
        {
            MessageBox.Show("Stufe 6");
            return true;
        }
    }
}
