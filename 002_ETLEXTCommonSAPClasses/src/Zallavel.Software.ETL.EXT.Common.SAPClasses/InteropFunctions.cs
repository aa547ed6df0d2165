/*
 * Declares P/Invoke entry points into librfc32.dll, plus two kernel32 helpers, and delegate
 * signatures for callbacks, so the assembly's other classes can open RFC connections, call remote
 * functions, work with internal tables and convert packed decimals. Connections are plain Int32
 * handles that flow from RfcOpenEx into the call, attribute, code page and close functions.
 * Internal tables are IntPtr handles used by the It* functions. Every import marshals strings as
 * ANSI and is marked SuppressUnmanagedCodeSecurity, which skips the per-call stack walk for
 * unmanaged code permission.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    /// <summary>
    /// Holds only static extern declarations and nested delegate types, with no instance state.
    /// </summary>
    internal class InteropFunctions
    {
        #region RFC (librfc32.dll) Functions
        /// <summary>
        /// The error struct is passed by ref so the native side can write error details back into
        /// the caller's RFC_ERROR_INFO_EX.
        /// </summary>
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcOpenEx(String conn_param, ref RFC_ERROR_INFO_EX error_info);
        /// <summary>
        /// The exporting array is marshaled In only, so native writes to it are not copied back.
        /// The importing, changing and tables arrays are In, Out, so values the native side fills
        /// in reach the managed arrays after the call. The exception name comes back as a raw
        /// pointer, not a managed string.
        /// </summary>
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcCallReceiveEx(Int32 handle, [MarshalAs(UnmanagedType.LPStr)] String function, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStruct)] RFC_PARAMETER[] exporting, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStruct)] RFC_PARAMETER[] importing, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStruct)] RFC_PARAMETER[] changing, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStruct)] RFC_TABLE[] tables, out IntPtr exception);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcGetAttributes(Int32 handle, ref RFC_ATTRIBUTES rfc_attributes);
        /// <summary>
        /// The StringBuilder must be given enough capacity before the call, because the marshaler
        /// copies back no more than that capacity.
        /// </summary>
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcCallReceiveExt(Int32 handle, Int32 paramSpace, String function, StringBuilder exception);
        /// <summary>
        /// The EntryPoint is set explicitly but matches the method name, so renaming the C# method
        /// would not change which export is bound.
        /// </summary>
        [DllImport("librfc32.dll", EntryPoint = "RfcSetCodePage", CharSet = CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal extern static Int32 RfcSetCodePage(Int32 handle, String codepage);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern void RfcFreeString(IntPtr rfcstring);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern IntPtr ItGetLine(IntPtr itab, Int32 line);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcClose(Int32 hRfc);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 ItFree(IntPtr itab);
        /// <summary>
        /// Returns the character count of the null-terminated ANSI string at the pointer, not
        /// counting the terminator. This can size a copy from pointers such as the exception out
        /// value above.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 lstrlen(IntPtr str);
        /// <summary>
        /// The decimals value is passed by ref so the native side can update it. The bcd argument
        /// is a caller-allocated buffer of out_len bytes.
        /// </summary>
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcConvertCharToBcd(String decInText, Int32 in_len, ref Int32 decimals, IntPtr bcd, Int32 out_len);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcIndirectCallEx(Int32 handle, [MarshalAs(UnmanagedType.LPStr)] String function, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStruct)] RFC_PARAMETER[] exporting, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStruct)] RFC_TABLE[] tables, IntPtr tid);
        /// <summary>
        /// Fills length bytes at destination with the fill byte. For example, length 8 with fill 0
        /// zeroes an 8-byte buffer, such as one for a BCD field before conversion.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern void RtlFillMemory(IntPtr destination, Int32 length, Byte fill);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 ItLeng(IntPtr itab);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcAllocParamSpace(Int32 p1, Int32 p2, Int32 p3);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern IntPtr ItCreate(String name, Int32 leng, Int32 occu, Int32 memo);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 ItFill(IntPtr itab);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcFreeParamSpace(Int32 paramSpace);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern IntPtr RfcAllocString(Int32 len);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcLastErrorEx(ref RFC_ERROR_INFO_EX error_info);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern Int32 RfcConvertBcdToChar(IntPtr bcd, Int32 in_len, Int32 decimals, StringBuilder decInText, Int32 out_len);
        [DllImport("librfc32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern IntPtr ItAppLine(IntPtr itab);
        #endregion

        #region RFC defs
        /// <summary>
        /// These delegates define callback signatures. Any instance handed to native code must stay
        /// referenced on the managed side while native code may call it, or the garbage collector
        /// can reclaim it.
        /// </summary>
        public delegate int RFC_ONCALL(int hRfc);
        public delegate int RFC_ON_CHECK_TID(string tid);
        public delegate int RFC_ON_COMMIT(string tid);
        public delegate int RFC_ON_CONFIRM_TID(string tid);
        public delegate void RFC_ON_ROLLBACK(string tid);
        #endregion
    }
}
