/*
 * Native descriptor for one RFC parameter: the name as an ANSI string pointer with its length, a
 * type code, a byte length and the address of the value buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	internal struct RFC_PARAMETER
	{

		//RFC_PARAMETER
		internal RFC_PARAMETER(string name, int type, int leng, IntPtr addr)
		{
			this.name = name;
			// A null name throws here.
			this.nlen = name.Length;
			this.type = type;
			this.leng = leng;
			this.addr = addr;
		}

		[MarshalAs(UnmanagedType.LPStr)] internal string name;
		internal int nlen;
		internal int type;
		internal int leng;
		internal IntPtr addr;
	}
}
