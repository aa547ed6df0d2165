/*
 * Native descriptor for one RFC table: an ANSI name with its length, a type code, a row length and
 * the handle of the table.
 */
using System;
using System.Runtime.InteropServices;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	internal struct RFC_TABLE
	{
		internal RFC_TABLE(string name, int type, int leng, IntPtr handle)
		{
			this.name = name;
			// A null name is allowed and gives nlen 0.
			if(this.name!=null)
				nlen = name.Length;
			else
				nlen = 0;
			this.type = type;
			this.leng = leng;
			ithandle = handle;
			// itmode and newitab always start at 0.
			itmode = 0;
			newitab = 0;
		}

		[MarshalAs(UnmanagedType.LPStr)] internal string name;
		internal int nlen;
		internal int type;
		internal int leng;
		internal IntPtr ithandle;
		internal int itmode;
		internal int newitab;
	}
}
