/*
 * Native layout for extended error details: a numeric group, a 32-character key and a
 * 512-character message, each stored inline with its terminator.
 */
using System.Runtime.InteropServices;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	internal struct RFC_ERROR_INFO_EX
	{
		[MarshalAs(UnmanagedType.I4)]	public uint		group;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=33)]	public string	key;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=512+1)]	public string	message;
	}
}
