/*
 * Declares idle-time intervals and the contract a dongle wrapper implements for login and logout,
 * license counts, key information and license-file programming.
 */
using System;

namespace CallaTia {
	public enum IdleTime :int { 
		Clean   = 0,
		Logout  = 1,
		Ping    = 5,	//Wäre eigentlich 1 Min
		Login   = 8,    //Login-Vorversuch [5s] + Login [1s|2s] + Initialisierung
		Alive   = 330,
		Timeout = 600	//10 Minnuten
	}
	public interface IDongle {
        bool Ping();
        bool IsValid();
        /// <summary>
        /// The parameter is UInt16, so an IdleTime member must be cast. All of its values, from 0
        /// to 600, fit that range.
        /// </summary>
        bool SetIdleTime(UInt16 IdleTime);
        bool ProgramLicenseFile(Object hasp, String Filename);
        bool CheckExtendedFeature(Object hasp, String FeatureReqCode, Int32 FeatureID, String DataString);
        void SetNetDateTime(DateTime NetDateTime);
        void ResetInit();

        UInt32 GetKeyID();
        Int32 GetNetType();
        Int32 Get_LicCount(UInt32 FeatureID);
        UInt16 GetUpdateCounter();
        String GetKeyServer();
        String GetLastError();
        String GetKeyType();
        String GetOwner();

        String Get_C2V();

        Boolean Login(UInt32 FeatureID);
        Boolean Logout();

        Int32 CheckLicense();
	}
}
