/*
 * COM interface imported by GUID whose single dispatch call returns a channel's path marshalled as
 * a BSTR string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	[Guid("036D1488-387B-11D4-86E1-00E0987270B9")]
	[ComImport]
	public interface IFdtChannel
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetChannelPath();
	}
}
