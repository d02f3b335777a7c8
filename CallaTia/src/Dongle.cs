/*
 * Static facade over HASP_SL dongle objects. The static constructor passes the result of
 * HASP_SL.Pre_Init through Init into HASP_SL.Post_Init, and the __ methods then forward to an
 * IDongle instance. Most getters tolerate a null dongle and return a neutral value (false, 0, ""
 * or -1). The others call straight through and need a non-null dongle. __Get_C2V and
 * __ProgramLicenseFile open their own session with feature 0 and log out in a finally block.
 */
using System;
using System.Windows.Forms;
namespace CallaTia
{
	public static class Dongle
	{
		/// <summary>
		/// Shared by all callers: __GetLastStatus writes both fields, and __GetLastError() and
		/// __GetLastWarning read them.
		/// </summary>
		private static int error;
		private static int warning;
		static Dongle()
		{
			Dongle.error = 0;
			Dongle.warning = 0;
			HASP_SL.Post_Init(Dongle.Init(HASP_SL.Pre_Init()));
		}
		private static object Init(object daten)
		{
			// Ignores its argument and always returns a new empty byte array, which becomes the
			// input of Post_Init.
			return new byte[0];
		}
		internal static IDongle __Login(uint FeatureID)
		{
			// Returns null when the login for FeatureID fails, so callers must check the result
			// before using it.
			IDongle iDongle = new HASP_SL(4, 0);
			if (iDongle == null || !iDongle.Login(FeatureID))
			{
				return null;
			}
			return iDongle;
		}
		internal static bool __Logout(IDongle dongle)
		{
			return dongle != null && dongle.Logout();
		}
		internal static bool __IsValid(IDongle dongle)
		{
			return dongle != null && dongle.IsValid();
		}
		internal static uint __ID(IDongle dongle)
		{
			if (dongle != null)
			{
				return dongle.GetKeyID();
			}
			return 0u;
		}
		internal static string __KeyType(IDongle dongle)
		{
			if (dongle != null)
			{
				return dongle.GetKeyType();
			}
			return "";
		}
		internal static int __NetType(IDongle dongle)
		{
			if (dongle != null)
			{
				return dongle.GetNetType();
			}
			// -1 is the value for no dongle, both here and in __LicCount.
			return -1;
		}
		internal static int __LicCount(IDongle dongle, uint FeatureID)
		{
			if (dongle != null)
			{
				return dongle.Get_LicCount(FeatureID);
			}
			return -1;
		}
		internal static string __Owner(IDongle dongle)
		{
			if (dongle != null)
			{
				return dongle.GetOwner();
			}
			return "";
		}
		internal static ushort __MasterCounter(IDongle dongle)
		{
			// Unlike the getters above, a null dongle here throws NullReferenceException, as do
			// __Ping, __SetIdleTime and the later pass-through methods.
			return dongle.GetUpdateCounter();
		}
		internal static int __GetLastStatus(IDongle dongle)
		{
			// Resets both error and warning to 0 and always returns 0.
			int result = 0;
			int num = 0;
			int num2 = 0;
			Dongle.error = num;
			Dongle.warning = num2;
			return result;
		}
		internal static int __GetLastError()
		{
			return Dongle.error;
		}
		internal static int __GetLastWarning()
		{
			return Dongle.warning;
		}
		internal static bool __Ping(IDongle dongle)
		{
			return dongle.Ping();
		}
		internal static bool __SetIdleTime(IDongle dongle, ushort IdleTime)
		{
			return dongle.SetIdleTime(IdleTime);
		}
		internal static void __SetNetDateTime(IDongle dongle, DateTime NetDateTime)
		{
			dongle.SetNetDateTime(NetDateTime);
		}
		internal static LizenzStatus __CheckHASP(IDongle dongle)
		{
			// The integer from CheckLicense is cast directly. A value matching no LizenzStatus
			// member passes through, and LicenseStatusHelper maps it to "UK".
			return (LizenzStatus)dongle.CheckLicense();
		}
		internal static string __Get_C2V()
		{
			IDongle dongle = null;
			string result;
			try
			{
				// If the login fails, dongle is null and Get_C2V throws NullReferenceException.
				// The finally block then skips the logout.
				dongle = Dongle.__Login(0u);
				result = dongle.Get_C2V();
			}
			finally
			{
				if (dongle != null)
				{
					Dongle.__Logout(dongle);
				}
			}
			return result;
		}
		internal static bool __ProgramLicenseFile(string Filename)
		{
			IDongle dongle = null;
			bool result;
			try
			{
				dongle = Dongle.__Login(0u);
				// True only if programming succeeds and the following check reports OK. The &&
				// skips the check when programming fails.
				result = (dongle.ProgramLicenseFile(dongle, Filename) && Dongle.__CheckHASP(dongle) == LizenzStatus.OK);
			}
			finally
			{
				if (dongle != null)
				{
					Dongle.__Logout(dongle);
				}
			}
			return result;
		}
		internal static string __KeyServer(IDongle dongle)
		{
			return dongle.GetKeyServer();
		}
		internal static DateTime __GetEndDate(IDongle dongle)
		{
			// Always reports no end date, whatever the dongle.
			return DateTime.MaxValue;
		}
		internal static string __GetLastError(IDongle dongle)
		{
			return dongle.GetLastError();
		}
		internal static void __ResetInit(IDongle dongle)
		{
			dongle.ResetInit();
		}
		internal static bool __CheckExtendedFeature(IDongle dongle, string FeatureReqCode, int FeatureID, string DataString)
		{
			return dongle.CheckExtendedFeature(dongle, FeatureReqCode, FeatureID, DataString);
		}
		public static void ErrorBox()
		{
			// Never returns normally: every call throws an ApplicationException with the message
			// "DONGLE".
			throw new ApplicationException("DONGLE");
		}
	}
}
