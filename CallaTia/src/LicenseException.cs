/*
 * Each constructor hands the license type and the optional code, which may be null, to
 * Lizenzen.KeineLizenz_MsgBox; no message is passed on to ApplicationException.
 */
using System;

namespace CallaTia {
	public class LicenseException : ApplicationException {
		public LicenseException(LizenzTyp lzt) : this(lzt, null) {	}

		public LicenseException(LizenzTyp lzt, string Code) {
			Lizenzen.KeineLizenz_MsgBox(lzt, Code);
		}

	    public LicenseException(LizenzTyp[] lzt) : this(lzt, null) {}

        public LicenseException(LizenzTyp[] lzt, string Code) {
            // Only lzt[0] is reported, so the array needs at least one element.
            Lizenzen.KeineLizenz_MsgBox(lzt[0], Code);
        }
	}
}
