/*
 * Keeps a fixed list, filled once by the static constructor, of the license types Kasse_POS and
 * Terminal. Check reports whether a given type is in it.
 */
using System;
using System.Collections.Generic;
namespace CallaTia
{
	public class MultiLicense
	{
		private static List<LizenzTyp> list;
		static MultiLicense()
		{
			MultiLicense.list = new List<LizenzTyp>();
			MultiLicense.list.Add(LizenzTyp.Kasse_POS);
			MultiLicense.list.Add(LizenzTyp.Terminal);
		}
		public static bool Check(LizenzTyp Typ)
		{
			return MultiLicense.list.Contains(Typ);
		}
	}
}
