/*
 * Exposes one read-only flag telling whether the Mandant is offline.
 */
using System;

namespace CallaTia.Benutzerverwaltung {
    public interface I_Mandant {
        Boolean MandantOffline { get; }
    }
}
