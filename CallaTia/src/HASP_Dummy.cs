/*
 * Holds one read-only flag, valid, which every instance sets to true.
 */
namespace CallaTia
{
	internal sealed class HASP_Dummy
	{
		public readonly bool valid = true;
		public HASP_Dummy()
		{
		}
	}
}
