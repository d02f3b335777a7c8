/*
 * Maps each LizenzStatus to a two-letter code, with OK yielding an empty string.
 */
namespace CallaTia
{
	public class LicenseStatusHelper
	{
		public static string GetStatusCode(LizenzStatus ls)
		{
			switch (ls)
			{
			case LizenzStatus.OK:
				return "";
			case LizenzStatus.InitError:
				return "IT";
			case LizenzStatus.TimespanError:
				return "TS";
			case LizenzStatus.HP_Error:
				return "HP";
			case LizenzStatus.ZM_Error:
				return "ZM";
			case LizenzStatus.ReadError:
				return "RD";
			case LizenzStatus.VersionError:
				return "VS";
			case LizenzStatus.LicenseError:
				return "LC";
			case LizenzStatus.DemoEndError:
				return "DE";
			case LizenzStatus.MandantOffline:
				return "OF";
			case LizenzStatus.ExpiredError:
				return "EX";
			// Any other value yields "UK", for example an integer cast from the dongle that
			// matches no named member.
			default:
				return "UK";
			}
		}
	}
}
