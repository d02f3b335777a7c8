/*
 * Defines license status codes, soft-license states and the bit layout of LizenzTyp. A LizenzTyp
 * packs an eHauptpaket main package into the top byte, an eZusatzmodul add-on into bits 20–23,
 * fLizenzTyp flags into bits 16–19 and a number into the low 16 bits. Each part is read back by
 * AND-ing the value with the matching Mask.
 */
using System;

namespace CallaTia {
    /// <summary>
    /// Diese Fehlercodes führen zu unterschiedlichen Ausgaben in den Client-Programmen,
    /// die automatisch auf eine angemeldete Lizenzierung reagieren.
    /// Zu diesem Zweck kann der Anwender aber auch explizit eine Abfrage starten, die
    /// noch einmal differenzierte Hinweise und Gründe für die Deaktivierung liefert.
    /// </summary>
    public enum LizenzStatus {
        /// <summary>
        /// OK is 0, so a LizenzStatus field that was never set reads as OK. The codes run without
        /// gaps from 0 to 11.
        /// </summary>
        OK = 0,
        InitError = 1,
        TimespanError = 2,
        HP_Error = 3,
        ZM_Error = 4,
        ReadError = 5,
        VersionError = 6,
        LicenseError = 7,
        DemoEndError = 8,
        MandantOffline = 9,
        ExpiredError = 10,
        UnknownError = 11
    }

    public enum SoftLizenzStatus {
        /// <summary>
        /// The default value 0 is Ungültig, and Frei is the only negative member.
        /// </summary>
        Frei = -1,
        Ungültig = 0,
        Gültig = 1,
        TempGültig = 2,
        BlockiertVorBenutzungsstart = 3
    }

    /// <summary>
    /// Benutzerkennungen haben den Aufbau Hauptpaket + (Zusatzmodul) + Prozesschritte
    /// </summary>
    public enum eHauptpaket : uint {
        Null    = 0x00000000,
        WaWi    = 0x01000000,
        ReWe    = 0x02000000,
        PPS     = 0x03000000,
        Terminal = 0x04000000,
        CRM = 0x05000000,
        /// <summary>
        /// Mask 0xFF000000 selects the top byte, where the main package sits.
        /// </summary>
        Mask    = 0xFF000000
    }
    public enum eZusatzmodul : uint {
        /// <summary>
        /// 16 &lt;&lt; 16 equals 0x00100000, the lowest bit under Mask.
        /// </summary>
        Logistik = 16 << 16,      // 1 0000
        Mask    = 0x00F00000        // F F0000
    }
    [Flags()]
    public enum fLizenzTyp : uint {
        ZPKT = 1 << 16,                  //x1xxxx
        GRPL = 2 << 16,                  //x2xxxx
        /// <summary>
        /// This value equals ZPKT | GRPL, so with [Flags] a value that has both bits set prints as
        /// GRPL_ZPKT.
        /// </summary>
        GRPL_ZPKT  = 3 << 16,            //x3xxxx
        COUNTER = 4 << 16,               //x4xxxx
        GROWING = 8 << 16,               //x8xxxx
        /// <summary>
        /// Mask evaluates to 0x000F0000, which is bits 16–19, just below the add-on bits.
        /// </summary>
        Mask = ZPKT | GRPL | COUNTER | GROWING  //xFxxxx    //Muss die höchsten Bit abdecken
    }
	public static class LicenseType {
        /// <summary>
        /// Three names are patched for display. Tobit_Schnittstelle becomes "Tobit-Schnittstelle",
        /// WaWi_E_Rechnung becomes "WaWi_E-Rechnung" and WaWi_GAEB_Belegmanagement becomes
        /// "WaWi_GAEB Belegmanagement". Every other value returns its plain enum name with its
        /// underscores kept.
        /// </summary>
        public static String ToString(LizenzTyp lt) {
            if (lt == LizenzTyp.Tobit_Schnittstelle) {
                return lt.ToString().Replace('_', '-');
            } else if(lt == LizenzTyp.WaWi_E_Rechnung) {
                return lt.ToString().Replace("E_", "E-");
            } else if (lt == LizenzTyp.WaWi_GAEB_Belegmanagement) {
                return lt.ToString().Replace("B_", "B ");
            }
            return lt.ToString();
        }
	}
    public enum LizenzTyp : uint {
        /// <summary>
        /// All 32 bits are set, so AND-ing Init with any Mask returns the whole mask.
        /// </summary>
        Init     = 0xFFFFFFFF,
        Null     = 0x00000000,
        //Pakete beginnen in den höchsten Bits
        //sind aufzuteilen in Haupt- + Zusatzpaket (max.4Bit)
        Basis    = (uint)fLizenzTyp.GROWING | 1,
        /// <summary>
        /// 0x01000000 | 0x00080000 | 10 gives 0x0108000A, which splits into the WaWi package, the
        /// GROWING flag and the number 10.
        /// </summary>
        WaWi     = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GROWING | 10,
        WaWi_Marketing= (uint)eHauptpaket.CRM |
                   (uint)fLizenzTyp.GROWING | 20,

        RW       = (uint)eHauptpaket.ReWe |
                   (uint)fLizenzTyp.GROWING | 100,
        PPS      = (uint)eHauptpaket.PPS |
                   (uint)fLizenzTyp.GROWING | 200,
        /// <summary>
        /// Two flag bits combine here: 0x03000000 | 0x00080000 | 0x00010000 | 210 gives 0x030900D2.
        /// </summary>
        PPS_KpzPlanung =(uint)eHauptpaket.PPS |
                   (uint)fLizenzTyp.GROWING | (uint)fLizenzTyp.ZPKT | 210,

        Terminal = (uint)eHauptpaket.Terminal |
                   (uint)fLizenzTyp.GROWING | 1000,

        Kasse_POS =(uint)eHauptpaket.Terminal |
                   (uint)fLizenzTyp.GROWING | 1010,

        WaWi_Personal = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30000,
        WaWi_Management = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30001,
        WaWi_QMS = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30002,
        WaWi_Logistik = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30003,
        WaWi_Kardex = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30004,
        WaWi_E_Rechnung = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30005,
        WaWi_Werkzeuge = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30006,
        WaWi_Variantenmanagement = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30007,
        WaWi_Belegautomation = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30008,
        WaWi_GAEB_Belegmanagement=(uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30009,
        WaWi_Quellensteuer = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30010,
        WaWi_VDA = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30011,
        WaWi_Beistellungen = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30012,
        WaWi_Gebindeverwaltung = (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30013,
        WaWi_EDIFACT =(uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30014,

        /// <summary>
        /// This value also sets the Logistik add-on bit: 0x01000000 | 0x00100000 | 0x00030000 |
        /// 30015 (0x753F) gives 0x0113753F.
        /// </summary>
        WaWi_Logistik_DHL= (uint)eHauptpaket.WaWi |
                   (uint)eZusatzmodul.Logistik |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30015,
        RW_AlgBh = (uint)eHauptpaket.ReWe |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30114,
        PPS_Fremdfertigung = (uint)eHauptpaket.PPS |
                   (uint)fLizenzTyp.GRPL_ZPKT | 30215,

        WaWi_Webshop= (uint)eHauptpaket.WaWi |
                   (uint)fLizenzTyp.GRPL_ZPKT | 40001,


        /// <summary>
        /// These types carry no main-package byte, so AND-ing them with eHauptpaket.Mask gives
        /// Null.
        /// </summary>
        Lizenzverwaltung = (uint)fLizenzTyp.GRPL | 40002,
        Tobit_Schnittstelle = (uint)fLizenzTyp.GRPL | 40003,
        CAD_CAM = (uint)fLizenzTyp.GRPL | 40004,
        Customizing= (uint)fLizenzTyp.GRPL | 40005,

        Sprachen = (uint)fLizenzTyp.GRPL |
                   (uint)fLizenzTyp.COUNTER | 60000,

        /// <summary>
        /// 65535 fills the low 16 bits and sets no flag or package bit. Subsidiary below is a mask,
        /// but as a member it is still listed by Enum.GetValues.
        /// </summary>
        Update_Management = 65535,

        /// <summary>
        /// Mask of the additional-module bits.
        /// </summary>
        Subsidiary = (uint)eZusatzmodul.Mask,
    }
}
