// Stand-in for the Sentinel HASP SL dongle, a licence device that cannot be had here.
// It always refuses: no login succeeds, so every check that needs a dongle licence stays closed.
using System;

namespace CallaTia
{
	internal sealed class HASP_SL : IDongle
	{
		public HASP_SL(int Version, int Options)
		{
		}

		public static object Pre_Init()
		{
			return null;
		}

		public static void Post_Init(object Data)
		{
		}

		public bool Login(uint FeatureID) { return false; }
		public bool Logout() { return false; }
		public bool Ping() { return false; }
		public bool IsValid() { return false; }
		public bool SetIdleTime(ushort IdleTime) { return false; }
		public bool ProgramLicenseFile(object hasp, string Filename) { return false; }
		public bool CheckExtendedFeature(object hasp, string FeatureReqCode, int FeatureID, string DataString) { return false; }
		public void SetNetDateTime(DateTime NetDateTime) { }
		public void ResetInit() { }
		public uint GetKeyID() { return 0; }
		public int GetNetType() { return -1; }
		public int Get_LicCount(uint FeatureID) { return 0; }
		public ushort GetUpdateCounter() { return 0; }
		public string GetKeyServer() { return ""; }
		public string GetLastError() { return "HASP: kein Schlüssel"; }
		public string GetKeyType() { return ""; }
		public string GetOwner() { return ""; }
		public string Get_C2V() { return ""; }
		public int CheckLicense() { return (int)LizenzStatus.HP_Error; }
	}
}
