/*
 * Orders objects by ordinal comparison of their ToString text, with null sorting before any
 * non-null value and two nulls equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using WindowsControlLibrary;

namespace UpdateLibrary
{
	[Serializable]
	public class StringIComparer : IComparer
	{
		public int Compare(Object obj1, Object obj2)
		{
			if(obj2 == null)
			{
				if(obj1 != null)
					return 1;
				else
					return 0;
			}
			else if(obj1 == null)
				return -1;
			
			// Ordinal compares character codes, so "B" sorts before "a".
			return string.CompareOrdinal(obj1.ToString(), obj2.ToString());
		}
	}
}
