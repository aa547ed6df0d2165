/*
 * Gives the native memory layout for connection attributes passed through interop. Every field is
 * an inline fixed-size character buffer, sized as the text length plus one for the terminating
 * null. The struct uses the default sequential layout and ANSI character set, so field order and
 * the SizeConst values fix each byte position. Changing either moves every later field.
 */
using System.Runtime.InteropServices;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	internal struct RFC_ATTRIBUTES
	{
		/// <summary>
		/// 64 characters plus terminator give a 65-character buffer.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=64+1)]	internal string dest;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=100+1)]	internal string own_host;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=100+1)]	internal string partner_host;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=2+1)]		internal string systnr;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=8+1)]		internal string sysid;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=3+1)]		internal string client;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=12+1)]	internal string user;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=1+1)]		internal string language;
		/// <summary>
		/// 0+1 reserves a single-character slot; trace, rfc_role, own_type, partner_type and
		/// password_state use the same size.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=0+1)]		internal string trace;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=2+1)]		internal string ISO_language;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=4+1)]		internal string own_codepage;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=4+1)]		internal string partner_codepage;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=0+1)]		internal string rfc_role;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=0+1)]		internal string own_type;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=4+1)]		internal string own_rel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=0+1)]		internal string partner_type;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=4+1)]		internal string partner_rel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=4+1)]		internal string kernel_rel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=8+1)]		internal string CPIC_convid;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=0+1)]		internal string password_state;	
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=4+1)]		internal string own_codepage_pcs;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=1+1)]		internal string pcs;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=4+1)]		internal string real_partner_codepage;
		/// <summary>
		/// 41 is written directly: 40 characters plus the terminator.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=41)]		internal string progname;
		/// <summary>
		/// A trailing 161-character block that ends the layout.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=160+1)]	internal string  reserved;
	}
}
