/*
 * Extends I_Mandant with a logged-in user's name, ID, database connection, connection ID and login
 * time. Every member is read-only except CultureName.
 */
using System;

using DatabaseLibrary;

namespace CallaTia.Benutzerverwaltung {
    public interface I_User : I_Mandant {
        String Username { get; }
        Int32 ID { get; }
        DB_Connection Datenbankverbindung { get; }
        String Database { get; }
        Int32 VerbindungsID { get; }
        System.DateTime LoginTime { get; }
        String CultureName { get; set; }
	}
}
