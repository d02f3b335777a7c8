namespace CallaTia {
    /// <summary>
    /// Nur Endgeräte (=Client) müssen die Spezialisierung IClientLicenseSupport umsetzen
    /// Server benötigen dazu nicht, da bereits der Kontakt mit dem LicenseServer erfolgreich sein mußte.
    /// </summary>
    public interface ILicenseSupport {
        /// <summary>
        /// This is the license server that a client connects to.
        /// </summary>
        string KeyServer {
            get;
        }
    }
}
